/*
 * Turns server error codes into Korean sentences for the screen, with one fixed hint about which
 * ID to enter.
 */
namespace ValteDor;
/// <summary>서버 오류코드 → 화면에 보여줄 한국어 문장. ID/비밀번호는 절대 넣지 않아요.</summary>
public static class KoreanMessages
{
    /// <summary>
    /// This hint is not part of the code map, so For never returns it.
    /// </summary>
    public const string IdHint = "게임 아이디(로그인용) — 캐릭터 이름(닉네임)이 아닙니다.";
    /// <summary>
    /// Lookup is exact and case-sensitive; any code missing from the map, such as NO_GAME or
    /// UPDATE_FAILED from the updater, falls back to the BAD_RESPONSE sentence.
    /// </summary>
    public static string For(string code) => Map.TryGetValue(code, out var m) ? m : Map["BAD_RESPONSE"];
    private static readonly Dictionary<string, string> Map = new(StringComparer.Ordinal)
    {
        ["BAD_GOOGLE_TOKEN"] = "구글 로그인 정보를 확인하지 못했습니다. 다시 로그인해 주세요.",
        ["SIGNUP_EXISTS"] = "이 구글 계정으로 이미 신청한 아이디가 있습니다.",
        ["INVALID_ID_FORMAT"] = "아이디는 영문 소문자·숫자 4~16자로 정해 주세요.",
        ["ID_TAKEN"] = "이미 있는 아이디입니다. 다른 아이디로 정해 주세요.",
        ["INVALID_PASSWORD"] = "비밀번호는 8~64자로 정해 주세요.",
        ["BAD_CREDENTIALS"] = "아이디 또는 비밀번호가 틀렸습니다.",
        ["NOT_APPROVED"] = "아직 승인 대기 중입니다. 사장님 승인 뒤에 들어올 수 있습니다.",
        ["SUSPENDED"] = "정지된 계정입니다. 사장님께 문의해 주세요.",
        ["LOCKED"] = "여러 번 틀려서 잠시 잠겼습니다. 15분 뒤에 다시 시도해 주세요.",
        ["TOO_MANY_REQUESTS"] = "요청이 너무 많습니다. 잠시 뒤에 다시 시도해 주세요.",
        ["NOT_ADMIN"] = "사장님 계정이 아닙니다.",
        ["ACCOUNT_NOT_FOUND"] = "없는 아이디입니다.",
        ["BAD_STATE"] = "지금 상태에서는 할 수 없습니다.",
        ["BAD_REQUEST"] = "요청이 잘못되었습니다.",
        ["NETWORK"] = "서버에 연결하지 못했습니다. 인터넷과 서버 주소를 확인해 주세요.",
        ["BAD_RESPONSE"] = "서버 응답이 이상합니다. 잠시 뒤에 다시 시도해 주세요.",
        ["INSECURE_URL"] = "서버 주소는 https:// 로 시작해야 합니다. 설정을 확인해 주세요.",
    };
}
