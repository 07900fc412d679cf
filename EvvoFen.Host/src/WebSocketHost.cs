/*
 * Listens for WebSocket connections on the loopback address. Each incoming text message goes to
 * the dispatcher together with the connection's request path, and any non-empty reply is sent back
 * on the same socket. Socket errors and startup exceptions are logged as warnings instead of being
 * thrown, so the app keeps running even if the server fails to start.
 */
using Fleck;
using EvvoFen.Contracts;
using EvvoFen.Protocol;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace EvvoFen.Host;

/// <summary>
/// Fleck WebSocket server tại ws://127.0.0.1:7891 — nhận message từ FE và chuyển cho <see cref="ProtocolDispatcher"/>.
/// </summary>
public sealed class WebSocketHost : IDisposable
{
    public const int DefaultPort = 7891;

    private readonly ProtocolDispatcher _dispatcher;
    private readonly int _port;
    private readonly ILogger<WebSocketHost> _logger;
    private WebSocketServer? _server;

    public WebSocketHost(ProtocolDispatcher dispatcher, int port = DefaultPort, ILogger<WebSocketHost>? logger = null)
    {
        _dispatcher = dispatcher;
        _port = port;
        _logger = logger ?? NullLogger<WebSocketHost>.Instance;
    }

    internal void HandleSocketError(Exception ex)
    {
        _logger.Log(LogLevel.Warning, new EventId(0, SignLogReasons.WsError), ex, "[WebSocket][{ReasonCode}]", SignLogReasons.WsError);
    }

    public void Start()
    {
        try
        {
            _server = new WebSocketServer($"ws://127.0.0.1:{_port}");
            _server.Start(socket =>
            {
                socket.OnOpen = () => { };
                socket.OnError = HandleSocketError;
                socket.OnMessage = message =>
                {
                    // Dispatch runs inline inside the socket's message callback; a null or empty
                    // response means nothing is sent back.
                    var response = _dispatcher.Dispatch(message, socket.ConnectionInfo.Path);
                    if (!string.IsNullOrEmpty(response)) socket.Send(response);
                };
            });
        }
        catch (Exception ex)
        {
            HandleSocketError(ex);
        }
    }

    public void Stop()
    {
        // After the first call _server is null, so later calls to Stop or Dispose do nothing.
        _server?.Dispose();
        _server = null;
    }

    public void Dispose() => Stop();
}
