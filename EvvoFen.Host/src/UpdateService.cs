using EvvoFen.Contracts;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Velopack;

namespace EvvoFen.Host;

/// <summary>
/// Auto-update qua Velopack.
/// Chạy nền khi app start: CheckForUpdatesAsync → DownloadUpdatesAsync → WaitExitThenApplyUpdates(restart)
/// → update được áp dụng khi app thoát rồi khởi động lại.
/// </summary>
/// <remarks>
/// Mọi ngoại lệ nuốt hẳn — host vẫn chạy với version hiện tại.
/// </remarks>
internal static class UpdateService
{
    private const string FeedUrl = "https://updates.example/einvoice/einvoice-sign-app/windows";

    /// <summary>Check update + download + restart-apply trong background. Fire-and-forget an toàn, mọi exception nuốt.</summary>
    public static async Task CheckInBackgroundAsync(ILogger? logger = null)
    {
        // A failure in any step is logged as a warning and swallowed. The host keeps its current
        // version.
        try
        {
            var manager = new UpdateManager(FeedUrl);
            if (!manager.IsInstalled) return; // chạy ngoài Velopack install (dev)
            var updates = await manager.CheckForUpdatesAsync();
            if (updates == null) return; // đã mới nhất
            await manager.DownloadUpdatesAsync(updates);
            // Starts the updater, which waits for this process to exit, applies the update and
            // restarts the app.
            manager.WaitExitThenApplyUpdates(updates, silent: false, restart: true, restartArgs: null);
        }
        catch (Exception ex)
        {
            (logger ?? NullLogger.Instance).Log(LogLevel.Warning, new EventId(0, SignLogReasons.AutoUpdateFailed), ex,
                "[Update][{ReasonCode}] v={Version}",
                SignLogReasons.AutoUpdateFailed, GetInstalledVersion() ?? "");
        }
    }

    /// <summary>Version đang cài qua Velopack, null nếu không chạy trong Velopack install.</summary>
    public static string? GetInstalledVersion()
    {
        try
        {
            // Any failure, including in UpdateManager construction, yields null instead of
            // throwing.
            var manager = new UpdateManager(FeedUrl);
            return manager.IsInstalled
                ? manager.CurrentVersion?.ToString()
                : null;
        }
        catch
        {
            return null;
        }
    }
}
