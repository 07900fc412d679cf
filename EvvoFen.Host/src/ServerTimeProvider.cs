/*
 * Supplies the signing timestamp from a remote UTC time API. Resolve does a blocking GET, parses
 * the "utc" field, converts it to the machine's local time and logs the outcome with the session
 * id and a masked tax code. Any failure is logged as a warning and the caller's fallback time is
 * returned instead; this includes the two-second timeout, a body with no "utc" string and an
 * unparsable date. Dispose disposes the HttpClient, whether it was passed in or created here.
 */
using System.Globalization;
using System.Text.Json;
using EvvoFen.Contracts;
using EvvoFen.Signing;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace EvvoFen.Host;

/// <summary>
/// Giờ ký: GET API giờ UTC, body
/// {"utc":"...+00:00","vn":"...+07:00"} → DateTime local.
/// Lỗi/timeout ⇒ fallback signDate lấy từ message FE.
/// </summary>
public sealed class ServerTimeProvider : ISigningTimeProvider, IDisposable
{
    private readonly string _url;
    private readonly HttpClient _http;
    private readonly ILogger _logger;

    public ServerTimeProvider(string url, HttpClient? http = null, ILogger<ServerTimeProvider>? logger = null)
    {
        _url = url;
        // The client created here allows only TLS 1.2 or 1.3 and times out after 2 seconds, which
        // bounds how long a signature waits on the API.
        _http = http ?? new HttpClient(new HttpClientHandler { SslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13 })
        {
            Timeout = TimeSpan.FromSeconds(2),
        };
        _logger = logger ?? NullLogger<ServerTimeProvider>.Instance;
    }

    public DateTime Resolve(DateTime fallback, objFile? obj)
    {
        var session = obj?.IdSession ?? "";
        var mst = LogSanitizer.MaskTail4(obj?.Taxcode); // MST che bớt khi log
        try
        {
            // This waits synchronously, blocking the calling thread for up to the timeout, because
            // Resolve has a synchronous signature.
            var body = _http.GetStringAsync(_url).GetAwaiter().GetResult();
            // Example: a utc value of 07:14:47 on a machine set to UTC+7 yields 14:14:47 with Kind
            // Local.
            var local = TimeZoneInfo.ConvertTimeFromUtc(ParseUtc(body), TimeZoneInfo.Local);
            _logger.Log(LogLevel.Information, new EventId(0, SignLogReasons.SignTimeOk),
                "[SignTime][{ReasonCode}] session={Session} mst={Mst} — lấy giờ server OK",
                SignLogReasons.SignTimeOk, session, mst);
            return local;
        }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Warning, new EventId(0, SignLogReasons.SignTimeFallback), ex,
                "[SignTime][{ReasonCode}] session={Session} mst={Mst} — call API lỗi → dùng signDate FE",
                SignLogReasons.SignTimeFallback, session, mst);
            return fallback;
        }
    }

    // {"utc":"2026-05-13T07:14:47.3647278+00:00","vn":"..."} → DateTimeOffset invariant → UtcDateTime
    internal static DateTime ParseUtc(string body)
    {
        using var json = JsonDocument.Parse(body);
        var utc = json.RootElement.GetProperty("utc").GetString()!;
        // AssumeUniversal only applies when the string carries no offset. An explicit offset is
        // honoured, so "T14:00+07:00" becomes 07:00 once UtcDateTime normalizes it.
        var dto = DateTimeOffset.Parse(utc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
        return dto.UtcDateTime;
    }

    public void Dispose() => _http.Dispose();
}
