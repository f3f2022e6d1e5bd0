// Stand-in for Fleck (not served here): only the members that WebSocketFleck calls. The
// WebSocket protocol itself is handed to the served WebSocketSharp package.
using System;
using WebSocketSharp.Server;

namespace Fleck
{
    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Action<string> OnMessage { get; set; }
        void Send(string message);
    }

    /// <summary>
    /// Listens on the host and port of a ws:// location and calls the setup once for each new
    /// connection, before that connection's OnOpen.
    /// </summary>
    public class WebSocketServer : IDisposable
    {
        private readonly WebSocketSharp.Server.WebSocketServer server;

        public WebSocketServer(string location)
        {
            server = new WebSocketSharp.Server.WebSocketServer(location);
        }

        public void Start(Action<IWebSocketConnection> config)
        {
            server.AddWebSocketService<WebSocketConnection>("/", connection => config(connection));
            server.Start();
        }

        public void Dispose()
        {
            server.Stop();
        }
    }

    class WebSocketConnection : WebSocketBehavior, IWebSocketConnection
    {
        Action IWebSocketConnection.OnOpen { get; set; } = () => { };
        Action IWebSocketConnection.OnClose { get; set; } = () => { };
        Action<string> IWebSocketConnection.OnMessage { get; set; } = message => { };

        void IWebSocketConnection.Send(string message)
        {
            Send(message);
        }

        protected override void OnOpen()
        {
            ((IWebSocketConnection)this).OnOpen();
        }

        protected override void OnClose(WebSocketSharp.CloseEventArgs e)
        {
            ((IWebSocketConnection)this).OnClose();
        }

        protected override void OnMessage(WebSocketSharp.MessageEventArgs e)
        {
            if (e.IsText)
            {
                ((IWebSocketConnection)this).OnMessage(e.Data);
            }
        }
    }
}
