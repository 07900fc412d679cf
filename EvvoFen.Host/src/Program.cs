/*
 * Application entry point: it runs Velopack startup handling, builds logging with a console sink
 * and ELK shipping, and starts a background update check. It then wires certificate, server-time,
 * signing and preview services into a protocol dispatcher that a local WebSocket server exposes.
 * The WinForms main form runs the message loop until the user exits from the tray menu.
 */
using EvvoFen.Contracts;
using EvvoFen.Logging;
using EvvoFen.Preview;
using EvvoFen.Protocol;
using EvvoFen.Signing;
using Microsoft.Extensions.Logging;
using Serilog.Events;
using Velopack;

namespace EvvoFen.Host;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // This runs first, so Velopack can handle its install and update hooks before any UI,
        // logging or network setup starts.
        VelopackApp.Build().Run();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // TLS 1.2 is switched on before the ELK shipper and any HttpClient are created.
        LoggingBootstrap.ForceTls12();
        var shipper = new ElkLogShipper(new ElkLogOptions(), httpHandler: null);
        var minLevel = LogEventLevel.Information;

        using var loggerFactory = LoggingBootstrap.Build(shipper, minLevel);
        var log = loggerFactory.CreateLogger("app");
        log.LogInformation("[app][{ReasonCode}] v={Version}", SignLogReasons.AppStart, UpdateService.GetInstalledVersion() ?? "");

        // The task is discarded on purpose. UpdateService catches every exception inside it, so no
        // fault goes unobserved.
        _ = UpdateService.CheckInBackgroundAsync(loggerFactory.CreateLogger("UpdateService"));

        // Wire signing vào protocol dispatcher; giờ ký lấy từ server qua ServerTimeProvider.
        var certService = new CertificateService(
            logger: loggerFactory.CreateLogger<CertificateService>());
        var imageDir = Path.Combine(AppContext.BaseDirectory, "DataFiles", "Images");
        // The EVVOFEN_TIME_API_URL environment variable overrides the time API address.
        using var timeProvider = new ServerTimeProvider(
            Environment.GetEnvironmentVariable("EVVOFEN_TIME_API_URL") ?? "https://time-api.example/api/v1/time/utc",
            logger: loggerFactory.CreateLogger<ServerTimeProvider>());
        // The same CertificateService instance goes to both the signing service and the
        // dispatcher, so its in-memory signing-certificate cache is shared between them.
        var signingService = new SigningService(certService, new ITextPdfSigner(imageDir),
            xmlSigner: null,
            logger: loggerFactory.CreateLogger<SigningService>(), timeProvider: timeProvider);

        using var previewService = new PreviewService(null);
        using var wsHost = new WebSocketHost(
            new ProtocolDispatcher(signingService, certService, previewService,
                new StartAppRunner(), new NotImplementedInvoiceIntegrationHandler(),
                loggerFactory.CreateLogger<ProtocolDispatcher>()),
            logger: loggerFactory.CreateLogger<WebSocketHost>());
        wsHost.Start();

        using var mainForm = new MainForm();
        // This blocks until Application.Exit, which MainForm calls only from its tray Exit item.
        // Clicking the window's close button just hides it to the tray.
        Application.Run(mainForm);

        shipper.Dispose();
    }
}
