using System.Net.Http;
using ValteDor.Core;

namespace ValteDor;

/// <summary>로그인·게임 시작 창.</summary>
public partial class MainForm : Form
{
    private readonly LauncherSettings _settings;

    // ---- 로그인 UI (Designer 파일이 만든다) ----
    private TextBox _idBox = null!;
    private TextBox _pwBox = null!;
    private CheckBox _rememberBox = null!;
    private Button _loginButton = null!;
    private Label _statusLabel = null!;
    private TextBox _folderBox = null!;
    private Button _folderButton = null!;
    private Button _revertButton = null!;
    private Button _updateButton = null!;
    private Button StartButton { get; set; } = null!;

    // ---- 업데이트 상태 ----
    private ManifestServer? _lastServer;
    private string? _updateNotice;   // 로그인 화면이 뜨면 상태에 한 번 보여줄 문구
    private string _ensuredFolder = "";
    private bool _loggedIn;
    private bool _loginBusy;

    public MainForm()
    {
        // Must run before InitializeAppearance, because the designer fills the id box, the
        // remember checkbox and the folder box from these settings.
        _settings = LauncherSettings.Load();
        InitializeAppearance();
        // Hooked to Shown rather than run here, so the update check starts only once the window is
        // on screen.
        Shown += async (_, _) => await RunStartupUpdateAsync();
    }

    private void Status(string text) => _statusLabel.Text = text;

    /// <summary>
    /// Input is checked cheaply first. Then the steps run in order: folder update, login,
    /// credential file, plugin config, game start. Any failure leaves a status message and the
    /// window open.
    /// </summary>
    private async Task DoLoginAsync()
    {
        var loginId = _idBox.Text.Trim();
        var password = _pwBox.Text; // 비밀번호는 앞뒤 공백도 의도일 수 있으니 그대로 보낸다
        var folder = _folderBox.Text.Trim();

        if (loginId.Length == 0) { Status("아이디를 입력해 주세요."); return; }
        if (password.Length == 0) { Status("비밀번호를 입력해 주세요."); return; }
        if (GameRunner.FindExe(folder) is null) { Status("게임 폴더에 Durango.exe가 없습니다. 폴더를 확인해 주세요."); return; }
        if (!LoginClient.IsSecureBase(_settings.ServerBase))
        { Status(KoreanMessages.For("INSECURE_URL")); return; }
        // Placed after the input checks, so rejected input never sets the flag. The disabled
        // button below is also what MaybeSelfUpdateAsync reads as a login in progress.
        if (_loginBusy) return; // 이중 제출 가드(창이 살아 있는 동안)
        _loginBusy = true;
        _loginButton.Enabled = false;

        try
        {
            // 로그인 시 폴더 최신화를 같이 수행한다.
            // 폴더를 새로 고른 경우에만(중복 확인 방지) 먼저 확인한다.
            if (!string.Equals(_ensuredFolder, folder, StringComparison.OrdinalIgnoreCase))
                await EnsureFolderAsync(folder);

            Status("로그인 중…");
            using var http = LoginClient.CreateHttpClient();
            var client = new LoginClient(http, _settings.ServerBase);

            var result = await client.LoginAsync(loginId, password);

            // On failure, CredentialOrCode holds an error code rather than a credential, and it is
            // mapped to a message.
            if (!result.Ok)
            {
                Status(KoreanMessages.For(result.CredentialOrCode));
                return;
            }

            // ---- 자격 파일·플러그인 config·게임 실행 ----
            var credPath = GameRunner.DefaultCredentialPath(folder);
            try
            {
                // The credential file is written before the config is changed, so the config never
                // names a file that was not written.
                CredentialWriter.WriteFile(credPath, loginId, result.CredentialOrCode);
            }
            catch
            {
                Status("자격 파일을 쓰지 못했습니다. 폴더 권한을 확인해 주세요.");
                return;
            }

            string? oldCred = null;
            try
            {
                var cfgPath = GameRunner.CfgPath(folder);
                // A missing config is treated as empty text rather than as an error.
                var cfg = File.Exists(cfgPath) ? File.ReadAllText(cfgPath) : "";
                // Read before the config is rewritten, so the previous account's credential path
                // is still known for the cleanup below.
                oldCred = CfgFile.GetValue(cfg, "Server", "CredentialFilePath");

                // 서버 주소는 업데이트와 같은 규칙으로 정한다.
                // 아직 받은 서버 정보가 없을 때만 매니페스트를 조회한다.
                if (_lastServer is null)
                {
                    try
                    {
                        using var manHttp = UpdateDownloader.CreateManifestHttpClient();
                        // Bounded by ManifestTimeout so a slow manifest server cannot hold up the
                        // login.
                        using var cts = new CancellationTokenSource(UpdateDownloader.ManifestTimeout);
                        var m = await UpdateDownloader.GetManifestAsync(manHttp, UpdatePaths.ManifestUrl(_settings.ServerBase), cts.Token);
                        if (m.Server is not null) _lastServer = m.Server;
                    }
                    catch { /* 못 받으면 기본값 */ }
                }
                // Server info may come from the startup check, a folder update or the fetch above.
                // It is null here when none of them succeeded.
                var server = LoginCfg.ResolveServer(_lastServer);
                cfg = LoginCfg.ApplyLogin(cfg, server.Address, server.HttpPort, credPath);
                // Creates the config's folder for the case where the config is written for the
                // first time.
                Directory.CreateDirectory(Path.GetDirectoryName(cfgPath)!);
                File.WriteAllText(cfgPath, cfg);
            }
            catch
            {
                Status("플러그인 설정을 고치지 못했습니다. 폴더 권한을 확인해 주세요.");
                return;
            }

            // 계정을 바꾼 뒤 남는 이전 자격 파일은 지우고, 폴더 밖이면 안내만 한다.
            // 폴더 밖 경로는 절대 지우지 않는다.
            if (!string.IsNullOrWhiteSpace(oldCred)
                && !string.Equals(oldCred, credPath, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // This check gates the delete, so a path read from the config never removes a
                    // file outside the game folder.
                    if (CredentialWriter.IsInsideFolder(folder, oldCred))
                    {
                        // 같은 파일을 다른 모양으로 적은 경로(C:/…, …/. 등)면 방금 쓴 자격 파일이니 지우지 않는다.
                        if (File.Exists(oldCred) && !string.Equals(Path.GetFullPath(oldCred), Path.GetFullPath(credPath), StringComparison.OrdinalIgnoreCase))
                            File.Delete(oldCred);
                    }
                    else
                    {
                        MessageBox.Show(
                            "이전 자격 파일(" + oldCred + ")은 게임 폴더 밖이라 자동으로 지우지 않았습니다. 직접 지워 주세요.",
                            "안내");
                    }
                }
                catch { /* 지우지 못해도 로그인·실행은 계속한다 */ }
            }

            // 로그인에 성공했으니 폴더와 기억 아이디를 저장해 둔다(비밀번호는 저장하지 않는다).
            _settings.GameFolder = folder;
            // An empty string means no remembered id. The designer checks the remember box only
            // when this is non-empty.
            _settings.RememberedId = _rememberBox.Checked ? loginId : "";
            _settings.Save();

            _pwBox.Text = ""; // 게임을 띄운 뒤 창에 비밀번호가 남지 않게 비운다

            // Set before Close so a self-update finishing later only stages the new launcher
            // instead of restarting during the game start.
            _loggedIn = true;
            // The ! relies on the FindExe check at the top having passed for the same folder.
            GameRunner.Start(GameRunner.FindExe(folder)!);
            Status("게임을 실행했습니다.");
            Close();
        }
        finally
        {
            // Runs even after Close and after every early return, so a failed attempt can be
            // retried.
            _loginButton.Enabled = true;
            _loginBusy = false;
        }
    }

    // ---- 런처 시작 시 자가 업데이트 ----

    private async Task RunStartupUpdateAsync()
    {
        // Captured once so the finally restores the text on the same button whose text was
        // changed.
        var start = StartButton; // 필드 참조를 한 번만 읽는다
        var oldText = start is null ? "" : start.Text;
        try
        {
            // 안전하지 않은 서버 주소로는 업데이트를 확인하지 않는다.
            if (!LoginClient.IsSecureBase(_settings.ServerBase))
                return;
            if (start is not null)
                start.Text = UpdateMessages.For("UPDATE_CHECKING");

            using var http = UpdateDownloader.CreateHttpClient();
            UpdateManifest manifest;
            try
            {
                manifest = await UpdateDownloader.GetManifestAsync(http, UpdatePaths.ManifestUrl(_settings.ServerBase));
                if (manifest.Server is not null) _lastServer = manifest.Server;
            }
            catch
            {
                // 오프라인·서버 꺼짐: 그대로 실행한다("실패했지만 실행은 계속").
                _updateNotice = UpdateMessages.For("UPDATE_FAILED");
                return;
            }

            // 런처 자신의 업데이트
            await MaybeSelfUpdateAsync(http, manifest);

            // 게임 폴더가 이미 정해진 경우에만 게임 파일을 최신화한다.
            var folder = _settings.GameFolder?.Trim() ?? "";
            // Game files are updated at startup only for a saved folder that holds Durango.exe.
            // Otherwise the update waits until login.
            if (GameRunner.FindExe(folder) is not null)
                await EnsureFolderAsync(folder, start);
        }
        catch
        {
            // 매니페스트를 받은 뒤의 문제 등도 런처를 막지 않는다
            _updateNotice = UpdateMessages.For("UPDATE_FAILED");
        }
        finally
        {
            if (start is not null) start.Text = oldText;
        }
    }

    /// <summary>
    /// 새 런처가 있으면 교체하고 재시작한다.
    /// 로그인 중이거나 로그인한 뒤라면 받아만 두고 다음에 켤 때 적용한다.
    /// </summary>
    private async Task MaybeSelfUpdateAsync(HttpClient http, UpdateManifest manifest)
    {
        var m = manifest.Launcher;
        if (m is null) return;
        if (!SelfUpdater.NeedsUpdate(SelfUpdater.OwnVersion(), m.Version))
        {
            SelfUpdater.CleanStale(CurrentExePath());
            return;
        }
        try
        {
            var exe = CurrentExePath();
            // A staged file that already matches size and hash is reused, so an update deferred
            // earlier is not downloaded again.
            if (!StagedMatches(SelfUpdater.StagePath(exe), m.Size, m.Sha256))
            {
                var bytes = await UpdateDownloader.DownloadWithCdnFallbackAsync(
                    http, manifest.CdnBase, _settings.ServerBase,
                    m.File, m.Size, m.Sha256);
                SelfUpdater.StageNew(exe, bytes, m.Size, m.Sha256);
            }
            // !_loginButton.Enabled covers a login in progress. _loggedIn covers the moment after
            // a successful login, while the window is closing.
            if (_loggedIn || !_loginButton.Enabled)
            {
                // 로그인 직후(창이 닫히는 중)·로그인 중이면 지금 끝내기는 위험하다: 다음에 켤 때 적용한다.
                _updateNotice = "새 런처를 받았습니다. 다음에 켤 때 적용됩니다.";
                return;
            }
            var s = StartButton;
            if (s is not null) s.Text = UpdateMessages.For("SELF_RESTART");
            // Close follows so this process exits after handing its id to the apply script.
            SelfUpdater.LaunchApplyScriptAndExit(exe, Environment.ProcessId);
            Close();
        }
        catch
        {
            // Any download or staging error drops leftovers and only sets a notice. The launcher
            // keeps running on the current version.
            SelfUpdater.CleanStale(CurrentExePath());
            _updateNotice = UpdateMessages.For("UPDATE_FAILED");
        }
    }

    /// <summary>스테이징된 파일이 매니페스트와 같은지(받은 새 버전인지) 확인한다.</summary>
    private static bool StagedMatches(string stagedPath, long size, string sha256)
    {
        // Any IO error counts as no match, so the caller downloads again.
        try
        {
            if (!File.Exists(stagedPath)) return false;
            var info = new FileInfo(stagedPath);
            // Size is compared first so a file that cannot match is never hashed.
            if (info.Length != size) return false;
            return UpdateDownloader.Sha256OfFile(stagedPath).Equals(sha256, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// 게임 폴더를 최신으로 맞춘다.
    /// 실패해도 실행은 계속한다. 폴더별로 한 번만 확인하고, 폴더를 바꾸면 다시 확인한다.
    /// force=true는 건너뛰지 않는 확인이다.
    /// </summary>
    private async Task EnsureFolderAsync(string folder, Button? start = null, bool force = false)
    {
        // 안전하지 않은 주소에는 업데이트 요청도 보내지 않는다(로그인과 같은 규칙)
        if (!LoginClient.IsSecureBase(_settings.ServerBase))
            return;

        // 게임 파일 교체 구간을 폴더 단위로 직렬화한다: 수동 버튼·로그인 업데이트·
        // 되돌리기·시작 업데이트가 서로 겹치면 적용 중 파일을 읽게 된다.
        using var gate = await UpdateGate.AcquireAsync(folder);

        // Checked after taking the gate. A caller that waited behind another update of the same
        // folder finds _ensuredFolder already set and returns.
        if (!force && string.Equals(_ensuredFolder, folder, StringComparison.OrdinalIgnoreCase))
            return;

        Status("게임 파일 확인 중…");
        try
        {
            using var http = UpdateDownloader.CreateHttpClient();
            var manifest = await UpdateDownloader.GetManifestAsync(http, UpdatePaths.ManifestUrl(_settings.ServerBase));
            if (manifest.Server is not null) _lastServer = manifest.Server;

            var result = await GameUpdater.EnsureAsync(
                http, _settings.ServerBase, manifest, folder,
                isGameRunning: () => GameProcess.IsRunning(folder),
                progress: p =>
                {
                    Status(p);
                    // Progress is mirrored onto the start button because the status label is
                    // hidden on the title screen.
                    if (start is not null) start.Text = p;
                });

            if (result.AllOk)
            {
                // Only a fully successful run marks the folder done. A partial failure leaves it
                // to be checked again at login.
                _ensuredFolder = folder;
                Status(result.AnyChanged
                    ? UpdateMessages.For("UPDATE_APPLIED")
                    : UpdateMessages.For("UPDATE_OK"));
            }
            else
            {
                Status(UpdateMessages.For("UPDATE_FAILED"));
            }
        }
        catch
        {
            Status(UpdateMessages.For("UPDATE_FAILED")); // 최신화 실패는 실행을 막지 않는다
        }
        finally
        {
            // 최신화가 팩 버전을 바꿨을 수 있으니 되돌리기 버튼도 새로 본다
            RefreshRevertButton();
        }
    }

    // ---- 폴더 버튼·되돌리기 ----

    /// <summary>수동 최신화 버튼: 강제 확인, 실패해도 실행은 막지 않는다.</summary>
    private async Task DoFolderUpdateAsync()
    {
        var folder = _folderBox.Text.Trim();
        if (GameRunner.FindExe(folder) is null)
        {
            Status(UpdateMessages.For("NO_GAME"));
            return;
        }
        // Disabled for the whole forced check, so repeated clicks cannot queue more runs on the
        // gate.
        _updateButton.Enabled = false;
        try { await EnsureFolderAsync(folder, force: true); }
        finally { _updateButton.Enabled = true; }
    }

    /// <summary>타이틀 되돌리기: 확인 후 가장 최근 팩을 되돌린다.</summary>
    private async void DoRevert()
    {
        var folder = _folderBox.Text.Trim();
        if (GameRunner.FindExe(folder) is null) { Status(UpdateMessages.For("NO_GAME")); return; }
        if (MessageBox.Show("타이틀 팩을 되돌리고 원래 타이틀로 돌아갈까요?", "타이틀 되돌리기",
                MessageBoxButtons.YesNo) != DialogResult.Yes) return;

        _revertButton.Enabled = false;
        try
        {
            // Same per-folder gate as EnsureFolderAsync, so a revert never overlaps a file update.
            using var gate = await UpdateGate.AcquireAsync(folder);
            // Runs on a worker thread so file copying does not freeze the window. The status is
            // set after the await, back on the UI thread.
            var r = await Task.Run(() => PackReverter.RevertLatest(
                folder, isGameRunning: () => GameProcess.IsRunning(folder)));
            Status(UpdateMessages.For(r.Code));
        }
        finally { RefreshRevertButton(); }
    }

    /// <summary>폴더에 되돌릴 팩 백업이 있으면 버튼을 켠다(백업이 없으면 비활성).</summary>
    private void RefreshRevertButton()
    {
        // Any error while probing the folder disables the button instead of throwing from a UI
        // handler.
        try
        {
            var folder = _folderBox.Text.Trim();
            _revertButton.Enabled = GameRunner.FindExe(folder) is not null
                && PackReverter.HasBackups(folder);
        }
        catch { _revertButton.Enabled = false; }
    }

    /// <summary>로그인 창이 떴을 때: 남은 안내를 보여 주고 되돌리기 버튼 상태를 잡는다.</summary>
    private void OnLoginShown()
    {
        // The notice is shown once and then cleared, so reopening the panel does not repeat it.
        if (_updateNotice is not null)
        {
            Status(_updateNotice);
            _updateNotice = null;
        }
        RefreshRevertButton();
    }

    /// <summary>교체에 쓰는 실제 실행 파일 경로(단일 파일이면 이쪽이 맞다).</summary>
    private static string CurrentExePath()
        => Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "ValteDor.exe");
}
