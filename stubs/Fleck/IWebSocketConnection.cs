// Stand-in for the Fleck WebSocket server library (not served here): only the members the host calls.
namespace Fleck
{
    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action<Exception> OnError { get; set; }
        Action<string> OnMessage { get; set; }
        IWebSocketConnectionInfo ConnectionInfo { get; }
        Task Send(string message);
    }

    public interface IWebSocketConnectionInfo
    {
        /// <summary>Request path of the upgrade request, query included.</summary>
        string Path { get; }
    }
}
