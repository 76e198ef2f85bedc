// 스탠드인: IXMETO 런처 서버를 대신하는 작은 서버(실제 서버가 아니다).
//  - POST /account/login : accounts.json 의 계정과 맞춰 보고 credential("dc1.<id>.<secret>") 또는 {ok:false, code} 로 답한다.
//  - 그 밖의 GET         : --root 폴더 아래 같은 경로의 파일(/dl/manifest.json, /dl/<파일>, CDN 폴더). 없으면 404.
// 시작: dotnet run --project stubs/LauncherServer -- --root stubs/site --urls http://127.0.0.1:18080
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

string root = Path.GetFullPath(builder.Configuration["root"] ?? "stubs/site");
var accounts = JsonSerializer.Deserialize<List<Account>>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "accounts.json")),
    new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new List<Account>();

app.MapPost("/account/login", async (HttpRequest request) =>
{
    LoginRequest? body;
    try { body = await request.ReadFromJsonAsync<LoginRequest>(); }
    catch (Exception) { body = null; }
    if (body is null || string.IsNullOrWhiteSpace(body.LoginId) || string.IsNullOrEmpty(body.Password))
        return Results.Json(new { ok = false, code = "BAD_REQUEST" });

    var account = accounts.Find(a => a.LoginId == body.LoginId && a.Password == body.Password);
    string? code = account?.Status switch
    {
        null => "BAD_CREDENTIALS",
        "approved" => null,
        "suspended" => "SUSPENDED",
        _ => "NOT_APPROVED",
    };
    if (code is not null) return Results.Json(new { ok = false, code });
    string credential = "dc1." + RandomPart(8) + "." + RandomPart(24);
    return Results.Json(new { ok = true, credential });
});

app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(root), ServeUnknownFileTypes = true });

app.Run();

static string RandomPart(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

sealed record Account(string LoginId, string Password, string Status);

sealed record LoginRequest(string? LoginId, string? Password, string? Client);
