using System.Diagnostics;
using EvvoFen.Protocol;

namespace EvvoFen.Host;

/// <summary>Runner production cho command startApp: chạy chương trình ở đường dẫn đã giải mã, không qua shell
/// (không mở tài liệu, URL hay protocol handler).</summary>
public sealed class StartAppRunner : IStartAppRunner
{
    /// <summary>
    /// No shell is used, so the path must be an executable, and no arguments are passed.
    /// </summary>
    public void Start(string decodedPath) => Process.Start(new ProcessStartInfo(decodedPath) { UseShellExecute = false });
}
