using System.Runtime.InteropServices;
using EvvoFen.Logging;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Extensions.Logging;

namespace EvvoFen.Host;

/// <summary>
/// Lắp Microsoft.Extensions.Logging stack cho host: ForceTls12,
/// build ILoggerFactory với sink console (Serilog) + sink ElkSink khi có shipper.
/// </summary>
public static class LoggingBootstrap
{
    /// <summary>
    /// Bật TLS 1.2 cho ServicePointManager. Gọi trước khi khởi tạo HttpClient.
    /// </summary>
    public static void ForceTls12()
    {
        // OR-ing adds TLS 1.2 and keeps whatever protocols were already enabled.
        System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
    }

    /// <summary>
    /// Build ILoggerFactory chung cho app. Sink console (Serilog) luôn; ElkSink attach khi shipper != null.
    /// </summary>
    public static ILoggerFactory Build(ElkLogShipper? shipper, LogEventLevel min)
    {
        var serilog = new LoggerConfiguration()
            .MinimumLevel.Is(min)
            .WriteTo.Console();

        if (shipper != null)
        {
            // Outside a Velopack install, ELK events are tagged with version 0.0.0.
            var version = UpdateService.GetInstalledVersion() ?? "0.0.0";
            serilog = serilog.WriteTo.Sink(new ElkSink(shipper, new ElkLogOptions(), version,
                RuntimeInformation.OSDescription, Environment.MachineName));
        }

        // With dispose: true, disposing the factory also disposes the Serilog logger and its
        // sinks.
        return new SerilogLoggerFactory(serilog.CreateLogger(), dispose: true);
    }
}
