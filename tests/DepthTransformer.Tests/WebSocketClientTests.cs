/*
 * Runs WebSocketClient against a Fleck WebSocketServer on a free loopback port. The first test
 * sends messages from the server and checks that each one's what value reaches the client's
 * callback. These include a Windows path with single backslashes, escaped JSON, and a message
 * longer than the receive buffer. It also checks that text from SendMessageAsync reaches the
 * server. The second test checks that cancelling ends Run while the server sends nothing, and that
 * Run faults when nothing listens on the port.
 */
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
            // BlockingCollection lets the test wait, with a timeout, for values that the callback
            // adds from another thread.
            var whats = new BlockingCollection<int>();
            using (var server = new WebSocketServer($"ws://127.0.0.1:{port}"))
            using (var client = new WebSocketClient(what => whats.Add(what)))
            {
                server.Start(socket =>
                {
                    socket.OnOpen = () => opened.TrySetResult(socket);
                    socket.OnMessage = text => serverReceived.Add(text);
                });
                // Run is not awaited here; it keeps receiving while the test drives the server
                // through the connection.
                Task run = client.Run($"ws://127.0.0.1:{port}/", CancellationToken.None);
                // WhenAny with a 5 s delay turns a connection that never opens into an assertion
                // failure instead of a hang.
                Assert.Same(opened.Task, await Task.WhenAny(opened.Task, Task.Delay(5000)));
                IWebSocketConnection connection = await opened.Task;

                connection.Send("{\"what\":3}");
                Assert.True(whats.TryTake(out int what, 5000));
                Assert.Equal(3, what);

                // A Windows path with single backslashes is not valid JSON as it is.
                connection.Send("{\"what\":2,\"path\":\"C:\\Users\\eye\\app.exe\"}");
                Assert.True(whats.TryTake(out what, 5000));
                Assert.Equal(2, what);

                // Valid JSON with an escaped backslash and a unicode escape.
                connection.Send("{\"what\":1,\"path\":\"C:\\\\Users\\\\eye\\u00e9\"}");
                Assert.True(whats.TryTake(out what, 5000));
                Assert.Equal(1, what);

                // Longer than the 1024-byte receive buffer, with multibyte characters.
                connection.Send("{\"what\":4,\"pad\":\"" + new string('眼', 1000) + "\"}");
                Assert.True(whats.TryTake(out what, 5000));
                Assert.Equal(4, what);

                await client.SendMessageAsync("hello");
                Assert.True(serverReceived.TryTake(out string message, 5000));
                Assert.Equal("hello", message);
            }
        }

        [Fact]
        public async Task RunEndsOnCancelWhileTheServerIsSilentAndFailsWhenItIsUnreachable()
        {
            int port = WebSocketFleckTests.FreePort();
            var opened = new TaskCompletionSource<bool>();
            using (var server = new WebSocketServer($"ws://127.0.0.1:{port}"))
            using (var client = new WebSocketClient(what => { }))
            using (var cancel = new CancellationTokenSource())
            {
                server.Start(socket => socket.OnOpen = () => opened.TrySetResult(true));
                Task run = client.Run($"ws://127.0.0.1:{port}/", cancel.Token);
                Assert.Same(opened.Task, await Task.WhenAny(opened.Task, Task.Delay(5000)));
                // Gives Run time to reach its receive.
                await Task.Delay(500);
                cancel.Cancel();
                // Run must finish within 5 s of Cancel even though the server never sent anything.
                Assert.Same(run, await Task.WhenAny(run, Task.Delay(5000)));
            }

            using (var client = new WebSocketClient(what => { }))
            {
                // FreePort stops its listener before returning, so no server listens on this port
                // and the connect is expected to fail.
                Task run = client.Run($"ws://127.0.0.1:{WebSocketFleckTests.FreePort()}/", CancellationToken.None);
                Assert.Same(run, await Task.WhenAny(run, Task.Delay(5000)));
                Assert.True(run.IsFaulted);
            }
        }
    }
}
