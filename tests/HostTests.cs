/*
 * Exercises the host pieces around the dispatcher: the WebSocket host over a real loopback socket,
 * the tray behaviour of the main window, the server time provider with stubbed HTTP answers, ELK
 * log shipping through the Serilog bootstrap, and the update check outside an installed app. HTTP
 * calls go to StubHandler instances, so no network service is needed. The logging tests read back
 * the request bodies the handler kept.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using EvvoFen.Host;
using EvvoFen.Logging;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Serilog.Events;
using Xunit;

namespace EvvoFen.Tests;

public class HostTests
{
    [Fact]
    public async Task WebSocketHost_AnswersClientsThroughTheDispatcher()
    {
        // Binding to port 0 lets the OS pick a free port. The listener is stopped right away so
        // the host can bind the same number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var host = new WebSocketHost(TestSupport.Dispatcher(), port);
        host.Start();

        // Each round trip opens its own connection. The root path reaches the JSON service
        // protocol, while another path goes to the invoice route, where a bad authorization value
        // gives the ESIGN login error.
        var printAnswer = await RoundTrip(port, "/", "{\"AppCode\":\"IHD\",\"SvcName\":\"printFileHtml\"}");
        var authAnswer = await RoundTrip(port, "/nowhere", "{\"authorization\":\"bad\"}");

        Assert.Equal("printFileHtml", (string?)printAnswer["svcName"]);
        Assert.Equal("Chức năng in file html chưa được hỗ trợ.", (string?)printAnswer["description"]);
        Assert.Equal("ESIGN", (string?)authAnswer["svcName"]);
        Assert.Equal("Thông tin đăng nhập không chính xác", (string?)authAnswer["description"]);
    }

    /// <summary>
    /// Connects, sends one text message and gathers frames until the end of the first message. It
    /// then closes normally and parses the collected UTF-8 text as JSON.
    /// </summary>
    private static async Task<JObject> RoundTrip(int port, string path, string message)
    {
        using var client = new ClientWebSocket();
        // One 20-second token bounds every step of the exchange, so a host that never answers
        // fails the test instead of hanging it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        await client.ConnectAsync(new Uri($"ws://127.0.0.1:{port}{path}"), timeout.Token);
        await client.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, timeout.Token);
        var buffer = new byte[65536];
        var received = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await client.ReceiveAsync(new ArraySegment<byte>(buffer), timeout.Token);
            received.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "", timeout.Token);
        return JObject.Parse(Encoding.UTF8.GetString(received.ToArray()));
    }

    [Fact]
    public void MainForm_CloseHidesToTray_AndTrayMenuShowsItAgain()
    {
        using var form = new MainForm();
        form.Show();
        Assert.Equal("Công cụ ký số BRARIRA-Sign", form.Text);
        // The window's client area must match its single picture box image exactly.
        Assert.Equal(form.Controls.OfType<PictureBox>().Single().Image.Size, form.ClientSize);

        // Closing hides the form to the tray instead of disposing it.
        form.Close();
        // The tray icon is private, so it is read by reflection from the _tray field; renaming
        // that field breaks this test.
        var tray = (NotifyIcon)typeof(MainForm).GetField("_tray", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;
        Assert.False(form.Visible);
        Assert.False(form.IsDisposed);
        Assert.True(tray.Visible);

        // Choosing the open item in the tray menu shows the form again and hides the tray icon.
        tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "Mở chương trình").PerformClick();
        Assert.True(form.Visible);
        Assert.False(tray.Visible);
    }

    [Fact]
    public void ServerTimeProvider_GivesTheLocalTimeOfTheServersUtc()
    {
        using var provider = new ServerTimeProvider("http://127.0.0.1/api/v1/time/utc",
            new HttpClient(StubHandler.Json("{\"utc\":\"2026-05-13T07:14:47.3647278+00:00\",\"vn\":\"2026-05-13T14:14:47.3647278+07:00\"}")));

        var resolved = provider.Resolve(DateTime.MinValue, null);

        // The expected value is the utc field turned into local time. The resolved time drops its
        // sub-second ticks before the comparison, so 07:14:47.3647278 UTC is matched as 07:14:47
        // UTC in local time.
        Assert.Equal(TimeZoneInfo.ConvertTimeFromUtc(new DateTime(2026, 5, 13, 7, 14, 47, DateTimeKind.Utc), TimeZoneInfo.Local),
            resolved.AddTicks(-(resolved.Ticks % TimeSpan.TicksPerSecond)));
    }

    [Theory]
    [InlineData(500, "{\"utc\":\"2026-05-13T07:14:47+00:00\"}")]
    [InlineData(200, "not json")]
    public void ServerTimeProvider_FallsBackOnErrors(int status, string body)
    {
        // A 500 status, or a 200 whose body is not JSON, makes Resolve return the fallback
        // unchanged.
        var fallback = new DateTime(2026, 1, 2, 3, 4, 5);
        using var provider = new ServerTimeProvider("http://127.0.0.1/api/v1/time/utc",
            new HttpClient(new StubHandler(_ => new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(body) })));

        Assert.Equal(fallback, provider.Resolve(fallback, null));
    }

    [Fact]
    public void Logging_ShipsElkDocumentsInBatches_AndDisposeSendsTheRest()
    {
        var handler = StubHandler.Json("{\"errors\":false}");
        // A batch size of 2 with an hour-long timer means only the size threshold and Dispose can
        // send during the test.
        var shipper = new ElkLogShipper(new ElkLogOptions { Url = "http://127.0.0.1/logs/_bulk", BatchSize = 2, FlushInterval = TimeSpan.FromHours(1) }, handler);
        using (var factory = LoggingBootstrap.Build(shipper, LogEventLevel.Information))
        {
            var log = factory.CreateLogger("app");
            // Debug is below the Information minimum, so this event never reaches the sink.
            log.LogDebug("below the minimum level");
            log.LogInformation("[app][{ReasonCode}] v={Version}", "APP_START", "1.2.3");
            log.LogWarning(new InvalidOperationException("boom"), "[Sign][{ReasonCode}]", "SIGN_ENGINE_ERROR");
            // The second shipped event reaches the batch size and starts a background flush. The
            // loop polls up to 100 times at 50 ms for that first body.
            for (var i = 0; i < 100 && handler.Bodies.Count == 0; i++) Thread.Sleep(50);
            Assert.Single(handler.Bodies);
            // This third event stays queued, one short of a batch, until Dispose flushes it.
            log.LogInformation("[Cert][{ReasonCode}]", "CERT_NOT_FOUND");
        }
        // The test disposes the shipper itself, after the factory, and that final flush makes the
        // second body.
        shipper.Dispose();

        Assert.Equal(2, handler.Bodies.Count);
        // Each body is NDJSON with an index action line before each document. After dropping empty
        // lines, the odd positions are the documents.
        var docs = handler.Bodies.SelectMany(b => b.Split('\n').Where(l => l.Length > 0))
            .Where((_, i) => i % 2 == 1).Select(JObject.Parse).ToList();
        Assert.Equal(new[] { "APP_START", "SIGN_ENGINE_ERROR", "CERT_NOT_FOUND" }, docs.Select(d => (string?)d["ReasonCode"]));
        // The rendered message quotes string values, while the ReasonCode field above holds the
        // bare value.
        Assert.Equal("[app][\"APP_START\"] v=\"1.2.3\"", (string?)docs[0]["message"]);
        Assert.Equal("Information", (string?)docs[0]["level"]);
        Assert.Equal(Environment.MachineName, (string?)docs[0]["machine"]);
        Assert.False(string.IsNullOrEmpty((string?)docs[0]["version"]));
        Assert.False(string.IsNullOrEmpty((string?)docs[0]["@timestamp"]));
        Assert.Contains("boom", (string?)docs[1]["exception"]);
    }

    [Fact]
    public void Logging_UnreachableEndpointNeverThrows()
    {
        // Every post throws, and each event fills a batch of one. The test passes if logging and
        // disposal complete without an exception.
        var shipper = new ElkLogShipper(new ElkLogOptions { Url = "http://127.0.0.1/logs/_bulk", BatchSize = 1 },
            new StubHandler(_ => throw new HttpRequestException("down")));
        using (var factory = LoggingBootstrap.Build(shipper, LogEventLevel.Information))
            factory.CreateLogger("app").LogInformation("[app][{ReasonCode}]", "APP_START");
        shipper.Dispose();
    }

    [Fact]
    public async Task UpdateService_ReturnsQuietlyOutsideAnInstall()
    {
        // Velopack is initialised first, as the host does at start.
        Velopack.VelopackApp.Build().Run(); // as Program.Main does first
        var logger = new ListLogger();
        // Outside an installed app the check logs nothing, and there is no installed version.
        await UpdateService.CheckInBackgroundAsync(logger);
        Assert.Empty(logger.Entries);
        Assert.Null(UpdateService.GetInstalledVersion());
    }

    /// <summary>
    /// Logger that keeps each formatted message, so the test can check that nothing was logged.
    /// </summary>
    private sealed class ListLogger : ILogger
    {
        public readonly List<string> Entries = new();
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            => Entries.Add(formatter(state, exception));
    }
}
