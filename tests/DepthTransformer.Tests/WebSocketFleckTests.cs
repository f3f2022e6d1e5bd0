/*
 * Runs WebSocketFleck on a free loopback port, with a fresh server for each test whose callbacks
 * log each call as a string in a queue. A ClientWebSocket talks to that server. The hotkey
 * callbacks also answer on the connection they are given, using TencentProtocolHandler's canned
 * responses. Ask sends one message and reads one reply, so tests check the replies' Cmd and fields
 * and check the queue for which callbacks ran. Status and UUID answers come from
 * GlobalStatusManager.Instance, which the tests set before asking.
 */
using DepthTransformer.WebSocketModule;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace DepthTransformer.Tests
{
    /// <summary>
    /// The partner app's server on 127.0.0.1, with the framework's ClientWebSocket as the partner.
    /// A server answers a connection's messages in order, so the answer to a later Query3DStatus
    /// shows that an earlier message is done.
    /// </summary>
    public class WebSocketFleckTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own port, and Dispose stops that instance's server.
        /// </summary>
        private readonly int port = FreePort();
        private readonly WebSocketFleck server;
        private readonly ConcurrentQueue<string> callbacks = new ConcurrentQueue<string>();

        public WebSocketFleckTests()
        {
            server = new WebSocketFleck(port,
                (bRet, sbsType) => callbacks.Enqueue($"SbsType {bRet} {sbsType}"),
                status => callbacks.Enqueue($"GlobalOpen {status}"),
                (sock, keyId) =>
                {
                    callbacks.Enqueue($"Query3DHotkey {keyId}");
                    sock.Send(TencentProtocolHandler.response_Query3DHotkey_msg(keyId, 2, 113));
                },
                (sock, keyId, modifier, key, desc) =>
                {
                    callbacks.Enqueue($"Set3DHotkey {keyId} {modifier} {key} {desc}");
                    sock.Send(TencentProtocolHandler.response_Set3DHotkey_msg(200, "ok"));
                });
            server.Start();
        }

        public void Dispose()
        {
            server.Dispose();
        }

        /// <summary>
        /// Binding to port 0 lets the OS pick an unused port. The listener is stopped at once so
        /// that the server can bind the port. WebSocketClientTests uses this too.
        /// </summary>
        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private async Task<ClientWebSocket> Connect()
        {
            var client = new ClientWebSocket();
            await client.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/"), CancellationToken.None);
            return client;
        }

        private static Task Send(ClientWebSocket client, string message)
        {
            return client.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, CancellationToken.None);
        }

        private static async Task<JObject> Receive(ClientWebSocket client)
        {
            // The reply is taken from a single ReceiveAsync, so it must arrive in one receive of
            // at most 8192 bytes. Only the receive.Result.Count bytes are parsed.
            var buffer = new byte[8192];
            var receive = client.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
            // A reply that does not come within 5 s fails the assertion instead of hanging the
            // test.
            Assert.Same(receive, await Task.WhenAny(receive, Task.Delay(5000)));
            return JObject.Parse(Encoding.UTF8.GetString(buffer, 0, receive.Result.Count));
        }

        private async Task<JObject> Ask(ClientWebSocket client, string message)
        {
            await Send(client, message);
            return await Receive(client);
        }

        [Fact]
        public async Task StatusQueriesAnswerTheGlobalFlags()
        {
            var status = GlobalStatusManager.Instance;
            // The server reads these flags when it answers, so they are set before the connection
            // is made.
            status._bInterWaveRet = true;
            status._bEyeCrackrRet = false;
            status._bRasterRet = true;
            using (var client = await Connect())
            {
                var answer = await Ask(client, "{\"Query3DStatus\":1}");
                Assert.Equal(1001, (int)answer["Cmd"]);
                Assert.Equal(1, (int)answer["InterWaveRet"]);
                Assert.Equal(0, (int)answer["EyeCrackrRet"]);
                Assert.Equal(1, (int)answer["RasterRet"]);

                // FunctionStatus reports the same flags as codes: true becomes 200 and false
                // becomes 202, while Query3DStatus gives 1 and 0.
                answer = await Ask(client, "{\"FunctionStatus\":1}");
                Assert.Equal(200, (int)answer["InterWaveRet"]);
                Assert.Equal(202, (int)answer["EyeCrackrRet"]);
                Assert.Equal(200, (int)answer["RasterRet"]);
            }
        }

        [Fact]
        public async Task QueryAnswersTheUuid()
        {
            GlobalStatusManager.Instance._uuid = "5f0c2a4e-uuid";
            using (var client = await Connect())
            {
                var answer = await Ask(client, "{\"Query\":1}");
                Assert.Equal(1003, (int)answer["Cmd"]);
                Assert.Equal("5f0c2a4e-uuid", (string)answer["UUID"]);
            }
        }

        [Fact]
        public async Task GlobalOpenReachesTheProgramAndIsBroadcastToEveryClient()
        {
            using (var sender = await Connect())
            using (var other = await Connect())
            {
                await Send(sender, "{\"GlobalOpen\":1}");
                // The other client, which sent nothing, receives the 1002 broadcast with Status 1.
                var broadcast = await Receive(other);
                Assert.Equal(1002, (int)broadcast["Cmd"]);
                Assert.Equal(1, (int)broadcast["Status"]);
                // The sender also receives the broadcast.
                Assert.Equal(1002, (int)(await Receive(sender))["Cmd"]);
                Assert.Equal(new[] { "GlobalOpen 1" }, callbacks);
            }
        }

        [Fact]
        public async Task HotkeyRequestsReachTheirCallbacksWithTheConnection()
        {
            using (var client = await Connect())
            {
                var answer = await Ask(client, TencentProtocolHandler.request_Set3DHotkey_msg(1, 2, 114, "Ctrl+F3"));
                Assert.Equal(1010, (int)answer["Cmd"]);

                answer = await Ask(client, TencentProtocolHandler.request_Query3DHotkey_msg(3));
                Assert.Equal(1011, (int)answer["Cmd"]);
                Assert.Equal(3, (int)answer["KeyId"]);
                // The queue is in send order because each Ask waits for its reply before the next
                // message goes out.
                Assert.Equal(new[] { "Set3DHotkey 1 2 114 Ctrl+F3", "Query3DHotkey 3" }, callbacks);
            }
        }

        [Fact]
        public async Task SbsTypeAnswerTellsTheProgram()
        {
            using (var client = await Connect())
            {
                // Cmd 2001 with Ret 200 reaches the SbsType callback as True and gets no answer.
                // The status query's reply is what shows the message was handled.
                await Send(client, "{\"Cmd\":2001,\"Ret\":200,\"SbsType\":1}");
                await Ask(client, "{\"Query3DStatus\":1}");
                Assert.Equal(new[] { "SbsType True 1" }, callbacks);
            }
        }

        [Fact]
        public async Task IncompleteMessagesGetNoCallbackNorAnswerAndTheServerGoesOn()
        {
            using (var client = await Connect())
            {
                // Set3DHotkey without a Desc, 2001 without a Ret, and text that is not JSON should
                // each produce neither a callback nor a reply.
                await Send(client, "{\"Set3DHotkey\":{\"KeyId\":1,\"Modifier\":2,\"Key\":114}}");
                await Send(client, "{\"Cmd\":2001,\"SbsType\":1}");
                await Send(client, "not json");
                // The first answer that comes is the status query's.
                var answer = await Ask(client, "{\"Query3DStatus\":1}");
                Assert.NotNull(answer["InterWaveRet"]);
                Assert.Empty(callbacks);
            }
        }
    }
}
