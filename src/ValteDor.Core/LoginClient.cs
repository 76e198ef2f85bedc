using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace ValteDor;

/// <summary>로그인 결과. 성공이면 credential, 실패면 Code(<see cref="KoreanMessages"/> 로 한국어 매핑)를 담아요.</summary>
public sealed record LoginResult(bool Ok, string CredentialOrCode)
{
    public static LoginResult Success(string credential) => new(true, credential);
    public static LoginResult Fail(string code) => new(false, code);
}

/// <summary>
/// 우리 인증 서버 POST /account/login 에 {loginId,password,client:"launcher"} 를 보내 credential("dc1....") 을 받음.
/// 실패 응답이면 그 code 를, 모양이 이상하면 BAD_RESPONSE 를 돌려줘요.
/// localhost / https:// 에만 보내고 리디렉션 응답은 거부해요.
/// </summary>
public sealed class LoginClient
{
    private readonly HttpClient _http;
    private readonly string _apiBase;
    public LoginClient(HttpClient http, string apiBase) { _http = http; _apiBase = apiBase.TrimEnd('/'); }

    /// <summary>자동 리디렉션을 막는 http 인스턴스. 시간 초과는 기본 15초.</summary>
    public static HttpClient CreateHttpClient(TimeSpan? timeout = null) =>
        new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = timeout ?? TimeSpan.FromSeconds(15) };

    /// <summary>안전 로그인 기준: https://(TLS) 또는 localhost(테스트) 만 보낼게요. 비밀번호는 암호화 밖으로 나가면 안 돼요.</summary>
    public static bool IsSecureBase(string apiBase)
    {
        // A relative or malformed string makes the Uri constructor throw, and that counts as
        // insecure.
        try
        {
            var u = new Uri(apiBase, UriKind.Absolute);
            if (u.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase)) return true;
            if (u.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase)
                && (u.Host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase) || u.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase))) return true;
            return false;
        }
        catch { return false; }
    }

    public async Task<LoginResult> LoginAsync(string loginId, string password, CancellationToken ct = default)
    {
        if (!IsSecureBase(_apiBase)) return LoginResult.Fail("INSECURE_URL"); // 비밀번호를 보내기 전에 먼저 막아요
        HttpResponseMessage r;
        // The HttpClient timeout and a cancelled ct both surface as TaskCanceledException, so both
        // map to NETWORK.
        try
        {
            r = await _http.PostAsJsonAsync(_apiBase + "/account/login",
                new { loginId, password, client = "launcher" }, ct);
        }
        catch (HttpRequestException) { return LoginResult.Fail("NETWORK"); }
        catch (TaskCanceledException) { return LoginResult.Fail("NETWORK"); } // 시간 초과
        // 리디렉션 응답은 따라가지 않고 거부해요
        if ((int)r.StatusCode is >= 300 and < 400) return LoginResult.Fail("BAD_RESPONSE");

        LoginWire? b;
        // Non-2xx bodies are still parsed, because failures carry {ok:false, code}. A body that is
        // not JSON becomes BAD_RESPONSE.
        try { b = await r.Content.ReadFromJsonAsync<LoginWire>(ct); }
        catch { return LoginResult.Fail("BAD_RESPONSE"); }
        // The server's code passes through unchanged, and KoreanMessages.For maps unknown codes to
        // the generic text.
        if (b == null || !b.Ok) return LoginResult.Fail(string.IsNullOrWhiteSpace(b?.Code) ? "BAD_RESPONSE" : b.Code!);
        // Even when ok is true, a credential without the "dc1." prefix is treated as a malformed
        // response.
        if (string.IsNullOrWhiteSpace(b.Credential) || !b.Credential.StartsWith("dc1.", StringComparison.Ordinal))
            return LoginResult.Fail("BAD_RESPONSE");
        return LoginResult.Success(b.Credential!);
    }

    /// <summary>/account/login 의 JSON 모양({ok, credential} 또는 {ok:false, code}).</summary>
    private sealed record LoginWire(
        [property: JsonPropertyName("ok")] bool Ok,
        [property: JsonPropertyName("credential")] string? Credential,
        [property: JsonPropertyName("code")] string? Code);
}
