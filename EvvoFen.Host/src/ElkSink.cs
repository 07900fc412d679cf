/*
 * Converts each Serilog event into one flat JSON object and hands the serialized line to the
 * shipper, which batches and posts it. Fixed fields come first, then every event property, then
 * the exception text, so a later key with the same name replaces an earlier one. The version, OS
 * and machine values are fixed when the sink is built.
 */
using System.Text.Json;
using Serilog.Core;
using Serilog.Events;

namespace EvvoFen.Logging;

/// <summary>
/// Serilog sink: mỗi event thành một document (thời gian, level, message, properties như ReasonCode,
/// exception, version/OS/máy) rồi giao cho <see cref="ElkLogShipper"/>.
/// </summary>
public sealed class ElkSink : ILogEventSink
{
    private readonly ElkLogShipper _shipper;
    private readonly ElkLogOptions _options;
    private readonly string _version;
    private readonly string _osDescription;
    private readonly string _machineName;

    public ElkSink(ElkLogShipper shipper, ElkLogOptions options, string version, string osDescription, string machineName)
    {
        _shipper = shipper;
        _options = options;
        _version = version;
        _osDescription = osDescription;
        _machineName = machineName;
    }

    public void Emit(LogEvent logEvent)
    {
        var doc = new Dictionary<string, object?>
        {
            ["@timestamp"] = logEvent.Timestamp.ToString("o"),
            ["level"] = logEvent.Level.ToString(),
            ["message"] = logEvent.RenderMessage(),
            ["application"] = _options.Application,
            ["version"] = _version,
            ["os"] = _osDescription,
            ["machine"] = _machineName,
        };
        foreach (var property in logEvent.Properties)
            doc[property.Key] = property.Value is ScalarValue scalar ? scalar.Value?.ToString() : property.Value.ToString();
        if (logEvent.Exception != null)
            doc["exception"] = logEvent.Exception.ToString();
        _shipper.Enqueue(JsonSerializer.Serialize(doc));
    }
}
