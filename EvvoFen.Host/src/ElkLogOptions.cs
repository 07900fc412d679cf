namespace EvvoFen.Logging;

/// <summary>
/// Cấu hình gửi log lên ELK: endpoint bulk (biến môi trường <c>EVVOFEN_ELK_URL</c>), kích thước lô, chu kỳ đẩy.
/// </summary>
public sealed class ElkLogOptions
{
    public const string UrlVariable = "EVVOFEN_ELK_URL";

    /// <summary>Elasticsearch bulk endpoint nhận NDJSON.</summary>
    public string Url { get; set; } = Environment.GetEnvironmentVariable(UrlVariable) ?? "https://elk.example/evvofen-logs/_bulk";

    /// <summary>Tên ứng dụng ghi vào mỗi document.</summary>
    public string Application { get; set; } = "EvvoFen";

    public int BatchSize { get; set; } = 50;

    public TimeSpan FlushInterval { get; set; } = TimeSpan.FromSeconds(5);
}
