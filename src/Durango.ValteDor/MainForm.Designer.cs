using System.Drawing;

namespace ValteDor;

partial class MainForm
{
    private Panel _layer = null!;
    private Panel _loginPanel = null!;
    private PictureBox _mark = null!;
    private Image _background = null!;

    private static Image Artwork(string name)
    {
        using Stream image = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("IXMETO." + name)
            ?? throw new InvalidOperationException("Missing title artwork");
        using var loaded = Image.FromStream(image);
        return new Bitmap(loaded);
    }

    private void InitializeAppearance()
    {
        Text = "IXMETO · 웨스트랑고 로그인";
        AutoScaleMode = AutoScaleMode.Font; ClientSize = new Size(1120, 630); MinimumSize = new Size(960, 640);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("맑은 고딕", 10F);
        BackColor = Color.FromArgb(7, 25, 19);
        var title = Artwork("Title");
        var background = Artwork("Background");
        var logo = Artwork("Logo");
        BackgroundImage = title;
        BackgroundImageLayout = ImageLayout.Stretch;

        var start = new Button { Text = "화면을 터치해 주세요", Size = new Size(310, 48), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(20, 45, 34), ForeColor = Color.Ivory, TabIndex = 0 };
        start.FlatAppearance.BorderColor = Color.FromArgb(190, 191, 169);
        var layer = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(125, 0, 0, 0), Visible = false };
        var panel = new Panel { Size = new Size(430, 490), BackColor = Color.FromArgb(18, 28, 20) };
        var mark = new PictureBox { Image = logo, SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(380, 72), BackColor = Color.Transparent };
        layer.Controls.Add(panel); layer.Controls.Add(mark);
        _layer = layer; _loginPanel = panel; _mark = mark; _background = background;
        var tag = new Label { Text = "로그인", Left = 24, Top = 17, Size = new Size(110, 30), TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.FromArgb(240, 205, 50), ForeColor = Color.FromArgb(28, 27, 15) };
        var close = new Button { Text = "×", Left = 369, Top = 10, Size = new Size(40, 40), FlatStyle = FlatStyle.Flat, ForeColor = Color.Ivory }; close.FlatAppearance.BorderSize = 0;
        _idBox = new TextBox { Left = 24, Top = 85, Width = 382, Text = _settings.RememberedId, BackColor = Color.FromArgb(7, 20, 14), ForeColor = Color.Ivory, TabIndex = 1 };
        _pwBox = new TextBox { Left = 24, Top = 170, Width = 382, UseSystemPasswordChar = true, BackColor = Color.FromArgb(7, 20, 14), ForeColor = Color.Ivory, TabIndex = 2 };
        _rememberBox = new CheckBox { Text = "아이디 기억 · 비밀번호는 저장하지 않음", Left = 24, Top = 207, Width = 382, Height = 28, Checked = _settings.RememberedId.Length > 0, ForeColor = Color.FromArgb(211, 213, 199), TabIndex = 3 };
        _folderBox = new TextBox { Left = 24, Top = 268, Width = 293, Text = _settings.GameFolder, PlaceholderText = "Durango.exe가 있는 게임 폴더", TabIndex = 4 };
        _folderButton = new Button { Text = "찾기", Left = 327, Top = 265, Size = new Size(79, 33), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(44, 62, 47), ForeColor = Color.Ivory, TabIndex = 5 };
        _folderButton.Click += (_, _) => { using var dialog = new FolderBrowserDialog(); if (dialog.ShowDialog() == DialogResult.OK) { _folderBox.Text = dialog.SelectedPath; RefreshRevertButton(); } };
        _loginButton = new Button { Text = "로그인하고 게임 시작", Left = 24, Top = 316, Size = new Size(382, 43), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(240, 205, 50), ForeColor = Color.FromArgb(28, 27, 15), TabIndex = 6 };
        _loginButton.Click += async (_, _) => await DoLoginAsync();
        _statusLabel = PanelLabel("", 368, 30); _statusLabel.ForeColor = Color.FromArgb(239, 211, 157);
        _revertButton = new Button { Text = "타이틀 되돌리기", Left = 24, Top = 402, Size = new Size(190, 30), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(44, 62, 47), ForeColor = Color.Ivory, TabIndex = 7 };
        _revertButton.Click += (_, _) => DoRevert();
        _updateButton = new Button { Text = "업데이트 확인", Left = 222, Top = 402, Size = new Size(176, 30), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(44, 62, 47), ForeColor = Color.Ivory, TabIndex = 8 };
        _updateButton.Click += async (_, _) => await DoFolderUpdateAsync();
        var notice = PanelLabel("", 436, 44);
        panel.Controls.AddRange([tag, close, PanelLabel("아이디", 59, 24), _idBox, PanelLabel(KoreanMessages.IdHint, 114, 24), PanelLabel("비밀번호", 144, 24), _pwBox, _rememberBox, PanelLabel("게임 폴더", 241, 24), _folderBox, _folderButton, _loginButton, _statusLabel, _revertButton, _updateButton, notice]);
        StartButton = start;
        start.Click += (_, _) => ShowLogin();
        close.Click += (_, _) => { if (_loginButton.Enabled) { layer.Visible = false; start.Visible = true; BackgroundImage = title; AcceptButton = start; start.Focus(); } };
        Controls.Add(start); Controls.Add(layer); AcceptButton = start; Resize += (_, _) => LayoutTitle(); LayoutTitle();
        FormClosed += (_, _) => { title.Dispose(); background.Dispose(); logo.Dispose(); };
    }

    private void LayoutTitle()
    {
        StartButton.Left = (ClientSize.Width - StartButton.Width) / 2;
        StartButton.Top = ClientSize.Height - 92;
        var groupHeight = _loginPanel.Height + _mark.Height + 8;
        _mark.Left = (ClientSize.Width - _mark.Width) / 2;
        _mark.Top = Math.Max(8, (ClientSize.Height - groupHeight) / 2);
        _loginPanel.Left = (ClientSize.Width - _loginPanel.Width) / 2;
        _loginPanel.Top = _mark.Bottom + 8;
    }

    private void ShowLogin() { BackgroundImage = _background; StartButton.Visible = false; _layer.Visible = true; _layer.BringToFront(); AcceptButton = _loginButton; OnLoginShown(); _idBox.Focus(); }

    internal static Label PanelLabel(string text, int top, int height = 24) => new() { Text = text, Left = 24, Top = top, Width = 382, Height = height, ForeColor = Color.FromArgb(211, 213, 199) };
}
