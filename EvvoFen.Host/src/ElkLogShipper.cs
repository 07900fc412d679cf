using System.Collections.Concurrent;
using System.Text;

namespace EvvoFen.Logging;

/// <summary>
/// Hàng đợi document log, đẩy theo lô (Elasticsearch bulk NDJSON) ở nền.
/// Không bao giờ ném lỗi vào host: lô gửi lỗi bị bỏ. Dispose gửi nốt phần còn lại.
/// </summary>
public sealed class ElkLogShipper : IDisposable
{
    private readonly ElkLogOptions _options;
    private readonly HttpClient _http;
    private readonly ConcurrentQueue<string> _queue = new();
    private readonly object _flushGate = new();
    private readonly System.Threading.Timer _timer;
    private bool _disposed;

    public ElkLogShipper(ElkLogOptions options, HttpMessageHandler? httpHandler)
    {
        _options = options;
        _http = new HttpClient(httpHandler ?? new HttpClientHandler()) { Timeout = TimeSpan.FromSeconds(5) };
        _timer = new System.Threading.Timer(_ => Flush(), null, options.FlushInterval, options.FlushInterval);
    }

    /// <summary>Nhận một document JSON (một dòng); đủ lô thì đẩy ở nền.</summary>
    public void Enqueue(string jsonDocument)
    {
        if (_disposed) return;
        _queue.Enqueue(jsonDocument);
        if (_queue.Count >= _options.BatchSize)
            ThreadPool.QueueUserWorkItem(_ => Flush());
    }

    private void Flush()
    {
        lock (_flushGate)
        {
            while (!_queue.IsEmpty)
            {
                var body = new StringBuilder();
                for (var i = 0; i < _options.BatchSize && _queue.TryDequeue(out var doc); i++)
                    body.Append("{\"index\":{}}\n").Append(doc).Append('\n');
                try
                {
                    using var content = new StringContent(body.ToString(), Encoding.UTF8, "application/x-ndjson");
                    using var response = _http.PostAsync(_options.Url, content).GetAwaiter().GetResult();
                }
                catch
                {
                    // ELK không tới được: bỏ lô này, host vẫn chạy.
                }
            }
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _timer.Dispose();
        Flush();
        _http.Dispose();
    }
}
