// Stand-in for the Fleck WebSocket server library (not served here): listens on TCP, answers the
// HTTP upgrade handshake itself and hands the frames to System.Net.WebSockets.WebSocketProtocol.
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;

namespace Fleck
{
    public sealed class WebSocketServer : IDisposable
    {
        private const string HandshakeGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
        private readonly TcpListener _listener;

        public WebSocketServer(string location)
        {
            var uri = new Uri(location);
            _listener = new TcpListener(IPAddress.Parse(uri.Host), uri.Port);
        }

        public void Start(Action<IWebSocketConnection> config)
        {
            _listener.Start();
            _ = AcceptLoopAsync(config);
        }

        private async Task AcceptLoopAsync(Action<IWebSocketConnection> config)
        {
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch { return; } // listener stopped
                _ = Task.Run(() => ServeAsync(client, config));
            }
        }

        private static async Task ServeAsync(TcpClient client, Action<IWebSocketConnection> config)
        {
            using (client)
            {
                var stream = client.GetStream();
                string[] request;
                try { request = ReadHeaders(stream); }
                catch { return; }
                string? key = null;
                foreach (var line in request)
                    if (line.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase))
                        key = line.Substring(line.IndexOf(':') + 1).Trim();
                var requestLine = request[0].Split(' ');
                if (key == null || requestLine.Length < 2)
                {
                    var bad = Encoding.ASCII.GetBytes("HTTP/1.1 400 Bad Request\r\nContent-Length: 0\r\n\r\n");
                    stream.Write(bad, 0, bad.Length);
                    return;
                }

                string accept;
                using (var sha1 = SHA1.Create())
                    accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + HandshakeGuid)));
                // The reply carries no Sec-WebSocket-Protocol header. Fleck can negotiate a
                // subprotocol from SupportedSubProtocols, but this stub never offers one.
                var response = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\n"
                    + "Connection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
                stream.Write(response, 0, response.Length);

                using var socket = WebSocketProtocol.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(30));
                var connection = new Connection(socket, requestLine[1]);
                config(connection);
                connection.OnOpen();
                await connection.ReceiveLoopAsync().ConfigureAwait(false);
            }
        }

        // Reads the upgrade request byte by byte up to the blank line, so no frame byte is consumed.
        private static string[] ReadHeaders(Stream stream)
        {
            var bytes = new List<byte>();
            while (bytes.Count < 4 || bytes[bytes.Count - 4] != '\r' || bytes[bytes.Count - 3] != '\n'
                   || bytes[bytes.Count - 2] != '\r' || bytes[bytes.Count - 1] != '\n')
            {
                var b = stream.ReadByte();
                if (b < 0 || bytes.Count > 16384) throw new IOException("Bad handshake.");
                bytes.Add((byte)b);
            }
            return Encoding.ASCII.GetString(bytes.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        }

        public void Dispose() => _listener.Stop();

        private sealed class Connection : IWebSocketConnection, IWebSocketConnectionInfo
        {
            private readonly WebSocket _socket;
            private readonly SemaphoreSlim _sendGate = new(1, 1);

            public Connection(WebSocket socket, string path)
            {
                _socket = socket;
                Path = path;
            }

            public Action OnOpen { get; set; } = () => { };
            public Action<Exception> OnError { get; set; } = _ => { };
            public Action<string> OnMessage { get; set; } = _ => { };
            public IWebSocketConnectionInfo ConnectionInfo => this;
            public string Path { get; }

            public async Task Send(string message)
            {
                var bytes = Encoding.UTF8.GetBytes(message);
                await _sendGate.WaitAsync().ConfigureAwait(false);
                try
                {
                    await _socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    OnError(ex);
                }
                finally
                {
                    _sendGate.Release();
                }
            }

            public async Task ReceiveLoopAsync()
            {
                var buffer = new byte[8192];
                var message = new MemoryStream();
                try
                {
                    while (_socket.State == WebSocketState.Open)
                    {
                        var result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            // When the peer closes, this stub only answers the close and ends the
                            // loop. Fleck also raises OnClose, which this stub's connection lacks.
                            await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).ConfigureAwait(false);
                            return;
                        }
                        message.Write(buffer, 0, result.Count);
                        if (!result.EndOfMessage) continue;
                        var bytes = message.ToArray();
                        message.SetLength(0);
                        // Binary messages are dropped here. Fleck hands them to OnBinary, which
                        // this stub's connection lacks.
                        if (result.MessageType == WebSocketMessageType.Text)
                            OnMessage(Encoding.UTF8.GetString(bytes));
                    }
                }
                catch (Exception ex)
                {
                    OnError(ex);
                }
            }
        }
    }
}
