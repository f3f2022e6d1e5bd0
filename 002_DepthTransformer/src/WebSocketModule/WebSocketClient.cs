using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DepthTransformer.WebSocketModule
{
    public class WebSocketClient : IDisposable
    {
        /// <summary>
        /// Receives the integer "what" value taken from each incoming JSON message.
        /// </summary>
        public delegate void OnReceiveMessage(int what); // 委托类型
        public OnReceiveMessage handleReceiveMessage; // 事件

        private ClientWebSocket webSocket;
        private Queue<string> sendQueue = new Queue<string>();
        private SemaphoreSlim sendSemaphore = new SemaphoreSlim(1);
       


        public WebSocketClient(OnReceiveMessage action)
        {
            this.handleReceiveMessage = action;
        }


        public string GenerateMsg(string key, int status)
        {
            JObject jobj = new JObject();
            jobj[key] = status;
            return jobj.ToString();
        }
        // 发送消息
        public async Task SendMessageAsync(string message)
        {
            // The semaphore allows one sender at a time, so the queue is only touched under this
            // lock. Each call usually drains just its own message.
            await sendSemaphore.WaitAsync(); // 使用 Semaphore 等待发送锁

            try
            {
                sendQueue.Enqueue(message);
                while (sendQueue.Count > 0)
                {
                    string 准备发送的信息 = sendQueue.Dequeue();
                    // This needs a prior call to Run, otherwise webSocket is null and this throws.
                    await webSocket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(准备发送的信息)), WebSocketMessageType.Text, true, CancellationToken.None);
                }
                
            }
            finally
            {

                sendSemaphore.Release(); // 释放发送锁
                // The 20 ms delay happens after the lock is released. It slows this caller but
                // does not hold back other senders.
                await Task.Delay(20);
            }
        }


        

        // 接收消息
        private void ReceiveMessage(string message)
        {
            Console.WriteLine($"收到消息: {message}");
            try
            {
                // Keeps each escape pair (\b, \f, \r, \n, \t, \\, \/, \', \" or \uXXXX) as it is and
                // doubles any other backslash. For example, C:\x becomes C:\\x, so stray Windows
                // paths do not make the JSON parse fail.
                string regex = @"(\\(?:[bfrnt\\/'\""]|u[0-9a-fA-F]{4}))|(\\)";

                JObject jsonObj = JsonConvert.DeserializeObject<JObject>(System.Text.RegularExpressions.Regex.Replace(message, regex, "$1$2$2")); // 使用 Json.NET.JObject进行json转换


                if (jsonObj != null)
                {
                    if (jsonObj.ContainsKey("what"))
                    {
                        // 正确转换为Int32
                        int m_what = (int)jsonObj["what"];

                        if (handleReceiveMessage != null)
                        {
                            handleReceiveMessage(m_what);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString() + (DateTime.Now).ToString() + "\n");
            }
        }

        // 连接并进行长程接收
        public async Task Run(string uri, CancellationToken cancellationToken)
        {
            webSocket = new ClientWebSocket();

            Console.WriteLine("WebSocket 准备连接");
            try
            {
                // 连接到 WebSocket 服务器
                await webSocket.ConnectAsync(new Uri(uri), CancellationToken.None);
                Console.WriteLine("WebSocket 连接已建立");

                // Frames are gathered until EndOfMessage, so a message longer than 1024 bytes is
                // decoded and parsed whole.
                byte[] buffer = new byte[1024];
                var message = new System.IO.MemoryStream();

                while (!cancellationToken.IsCancellationRequested && webSocket.State == WebSocketState.Open)
                {
                    // The token also cancels a receive that is waiting for the server.
                    WebSocketReceiveResult result = await webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);

                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // After this close the state is no longer Open and the loop ends.
                        await webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "关闭连接", CancellationToken.None);
                        Console.WriteLine("WebSocket 连接已关闭");
                    }
                    else
                    {
                        message.Write(buffer, 0, result.Count);
                        if (result.EndOfMessage)
                        {
                            string receivedMessage = Encoding.UTF8.GetString(message.ToArray());
                            message.SetLength(0);
                            ReceiveMessage(receivedMessage);
                        }
                    }
                }

                // 关闭连接
                if (webSocket.State == WebSocketState.Open)
                {
                    await webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "关闭连接", CancellationToken.None);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"错误: {ex.Message}");
                // The caller sees the failure in the returned task.
                throw;
            }
        }

        public void Dispose()
        {
            webSocket?.Dispose();
        }
    }
}
