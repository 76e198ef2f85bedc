namespace ValteDor;

/// <summary>
/// 로그인 구성.
///
///  1. 서버 자동 선택(Server Enabled = true)을 켜요.
///  2. Server.Address/HttpPort 는 manifest.server 값(없으면 기본 서버 주소·포트)에 맞춰 갱신해요.
///  3. CredentialFilePath 를 credential 파일로 설정해요(우리 서버 로그인용).
///  4. ClusterModeOverride 가 없으면 Offline 으로 넣어요.
///
///  값만 교체하고 다른 키와 주석은 CfgFile 이 그대로 둬요.
/// </summary>
public static class LoginCfg
{
    public static ManifestServer ResolveServer(UpdateManifest? manifest)
        => ResolveServer(manifest?.Server);

    /// <summary>
    /// With no server given, this uses the defaults, for example game-server.example with port
    /// 18190.
    /// </summary>
    public static ManifestServer ResolveServer(ManifestServer? server)
        => server ?? new ManifestServer(DefaultServerAddress, DefaultServerHttpPort);

    /// <summary>로그인 구성 — 텍스트. cred/접속 주소/포트를 serverRedirect.cfg 텍스트에 반영한 새 텍스트.</summary>
    public static string ApplyLogin(string cfgText, string address, int httpPort, string credPath)
    {
        // Each SetValue returns new text and leaves its input untouched, so every step must
        // reassign t.
        string t = CfgFile.SetValue(cfgText, "Server", "Enabled", "true");
        t = CfgFile.SetValue(t, "Server", "Address", address);
        t = CfgFile.SetValue(t, "Server", "HttpPort", httpPort.ToString());
        t = CfgFile.SetValue(t, "Server", "CredentialFilePath", credPath);
        // ClusterModeOverride is written only when absent, so a mode the user chose is kept.
        // Enabled, Address, HttpPort and CredentialFilePath are always overwritten.
        if (CfgFile.GetValue(t, "Server", "ClusterModeOverride") == null)
            t = CfgFile.SetValue(t, "Server", "ClusterModeOverride", "Offline");
        return t;
    }

    public const string DefaultServerAddress = "game-server.example";
    public const int DefaultServerHttpPort = 18190;
}
