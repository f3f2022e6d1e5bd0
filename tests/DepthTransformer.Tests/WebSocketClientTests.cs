using DepthTransformer.WebSocketModule;
using Fleck;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace DepthTransformer.Tests
{
    /// <summary>
    /// The eye-tracking client against a WebSocket server on 127.0.0.1.
    /// </summary>
    public class WebSocketClientTests
    {
        [Fact]
        public async Task WhatValuesReachTheCallbackAndSentTextReachesTheServer()
        {
            int port = WebSocketFleckTests.FreePort();
            var opened = new TaskCompletionSource<IWebSocketConnection>();
            var serverReceived = new BlockingCollection<string>();
            var whats = new BlockingCollection<int>();
            using (var server = new WebSocketServer($"ws://127.0.0.1:{port}"))
            using (var client = new WebSocketClient(what => whats.Add(what)))
            {
                server.Start(socket =>
                {
                    socket.OnOpen = () => opened.TrySetResult(socket);
                    socket.OnMessage = text => serverReceived.Add(text);
                });
                Task run = client.Run($"ws://127.0.0.1:{port}/", CancellationToken.None);
                Assert.Same(opened.Task, await Task.WhenAny(opened.Task, Task.Delay(5000)));
                IWebSocketConnection connection = await opened.Task;

                connection.Send("{\"what\":3}");
                Assert.True(whats.TryTake(out int what, 5000));
                Assert.Equal(3, what);

                // A Windows path with single backslashes is not valid JSON as it is.
                connection.Send("{\"what\":2,\"path\":\"C:\\Users\\eye\\app.exe\"}");
                Assert.True(whats.TryTake(out what, 5000));
                Assert.Equal(2, what);

                await client.SendMessageAsync("hello");
                Assert.True(serverReceived.TryTake(out string message, 5000));
                Assert.Equal("hello", message);
            }
        }
    }
}
