using System.Diagnostics;
using EvvoFen.Protocol;

namespace EvvoFen.Host;

/// <summary>Runner production cho command startApp: chạy đường dẫn đã giải mã qua Process.Start.</summary>
public sealed class StartAppRunner : IStartAppRunner
{
    public void Start(string decodedPath) => Process.Start(decodedPath);
}
