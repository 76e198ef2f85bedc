/*
 * Carries an update or repair failure as a short code plus a detail text, and turns such codes
 * into Korean messages for the user. The code is kept apart from the exception Message, so the UI
 * can look up text with UpdateMessages.For while the detail is still passed to Exception as its
 * message.
 */
using System;
using System.Collections.Generic;

namespace ValteDor;

/// <summary>업데이트·수리 오류. Code 는 UI 메시지 사전의 키.</summary>
public sealed class UpdateException : Exception
{
    public string Code { get; }
    public UpdateException(string code, string detail) : base(detail) { Code = code; }
    public UpdateException(string code, string detail, Exception inner) : base(detail, inner) { Code = code; }
}

/// <summary>한국어 메시지.</summary>
public static class UpdateMessages
{
    /// <summary>
    /// The Ordinal comparer makes keys case-sensitive, so "network" does not match "NETWORK" and
    /// gets the fallback text.
    /// </summary>
    private static readonly Dictionary<string, string> Map = new(StringComparer.Ordinal)
    {
        ["UPDATE_OK"] = "최신 파일입니다.",
        ["UPDATE_APPLIED"] = "새 파일을 적용했습니다.",
        ["UPDATE_FAILED"] = "업데이트에 실패했습니다. 인터넷을 확인하고 런처를 다시 켜 주세요. (로그인은 그대로 됩니다)",
        ["NETWORK"] = "서버에 연결하지 못했습니다. 인터넷과 서버 주소를 확인해 주세요.",
        ["BAD_RESPONSE"] = "서버 응답이 이상합니다. 잠시 뒤에 다시 시도해 주세요.",
        ["INSECURE_URL"] = "서버 주소는 https:// 로 시작해야 합니다. 설정을 확인해 주세요.",
        ["HASH_MISMATCH"] = "받은 파일이 손상되어 버렸습니다. 다시 시도해 주세요.",
        ["SIZE_MISMATCH"] = "받은 파일 크기가 맞지 않아 버렸습니다. 다시 시도해 주세요.",
        ["BLOCKED_PATH"] = "허용되지 않은 설치 경로라 멈췄습니다.",
        ["NO_GAME"] = "게임 폴더에 Durango.exe가 없습니다. 폴더를 확인해 주세요.",
        ["GAME_RUNNING"] = "게임을 종료한 뒤 다시 실행하세요.",
        ["NEED_BEPINEX"] = "BepInEx를 먼저 설치하지 못했습니다. 다시 실행해 주세요.",
        ["REVERT_OK"] = "원래 타이틀로 되돌렸습니다.",
        ["REVERT_NONE"] = "되돌릴 설치 기록이 없습니다.",
        ["TAMPERED"] = "설치 후 바뀐 파일이 있어 되돌리기를 중단합니다.",
        ["BAD_BACKUP"] = "백업이 손상되어 되돌릴 수 없습니다.",
        ["SELF_RESTART"] = "새 런처를 받아 다시 시작합니다.",
        ["UPDATE_CHECKING"] = "업데이트 확인 중…",
    };

    /// <summary>
    /// A code that is not in the map, such as "TIMEOUT", returns the generic UPDATE_FAILED text
    /// instead of throwing. A null code still throws from TryGetValue.
    /// </summary>
    public static string For(string code) => Map.TryGetValue(code, out var m) ? m : Map["UPDATE_FAILED"];
}
