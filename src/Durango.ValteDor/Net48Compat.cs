#if NETFRAMEWORK
// net48 전용: .NET WinForms SDK 가 주고 net48 에는 없는 것들(Mono 에서 도는 net48 빌드용).
using System.Diagnostics;
using System.Reflection;

namespace ValteDor;

/// <summary>.NET 템플릿의 ApplicationConfiguration 과 같은 시작 설정.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

internal static class Net48Compat
{
    /// <summary>net48 TextBox 에는 안내 문구가 없다: 값은 받고 보여 주지 않는다.</summary>
    extension(TextBox box)
    {
        public string PlaceholderText { get => ""; set { } }
    }

    extension(Environment)
    {
        public static int ProcessId
        {
            get { using var p = Process.GetCurrentProcess(); return p.Id; }
        }

        /// <summary>Mono 에서는 프로세스 이미지가 mono 자체라, 교체할 파일인 진입 어셈블리 경로를 돌려준다.</summary>
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }
}
#endif
