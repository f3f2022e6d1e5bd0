using DepthTransformer.WindowHelper;
using Fleck;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace DepthTransformer.WebSocketModule
{
    /// <summary>
    /// The partner app's WebSocket server on 127.0.0.1. Each text message is answered by the key
    /// it carries, with TencentProtocolHandler's builders and parsers; what the program must
    /// decide goes to the callbacks it hands in.
    /// </summary>
    class WebSocketFleck : IDisposable
    {
        public delegate void GetExe3DInfos_Delegate(bool bRet, int sbsType);
        public delegate void GlobalOpen_Notify_Delegate(int status);
        public delegate void Query3DHotkey_Notify_Delegate(IWebSocketConnection sock, int keyId);
        public delegate void Set3DHotkey_Notify_Delegate(IWebSocketConnection sock, int keyId, int modifier, int key, string desc);

        private readonly int port;
        private readonly GetExe3DInfos_Delegate getExe3DInfos;
        private readonly GlobalOpen_Notify_Delegate globalOpen;
        private readonly Query3DHotkey_Notify_Delegate query3DHotkey;
        private readonly Set3DHotkey_Notify_Delegate set3DHotkey;
        private readonly List<IWebSocketConnection> allSockets = new List<IWebSocketConnection>();
        private WebSocketServer server;

        public WebSocketFleck(int port, GetExe3DInfos_Delegate getExe3DInfos, GlobalOpen_Notify_Delegate globalOpen,
            Query3DHotkey_Notify_Delegate query3DHotkey, Set3DHotkey_Notify_Delegate set3DHotkey)
        {
            this.port = port;
            this.getExe3DInfos = getExe3DInfos;
            this.globalOpen = globalOpen;
            this.query3DHotkey = query3DHotkey;
            this.set3DHotkey = set3DHotkey;
        }

        public void Start()
        {
            server = new WebSocketServer($"ws://127.0.0.1:{port}");
            server.Start(socket =>
            {
                socket.OnOpen = () =>
                {
                    lock (allSockets)
                    {
                        allSockets.Add(socket);
                    }
                };
                socket.OnClose = () =>
                {
                    lock (allSockets)
                    {
                        allSockets.Remove(socket);
                    }
                };
                socket.OnMessage = message => OnMessage(socket, message);
            });
            NLogService.WriteLog($"WebSocketFleck:listening on port {port}");
        }

        // 发送给所有客户端
        public void SendToAll(string message)
        {
            IWebSocketConnection[] sockets;
            lock (allSockets)
            {
                sockets = allSockets.ToArray();
            }
            foreach (var socket in sockets)
            {
                socket.Send(message);
            }
        }

        private void OnMessage(IWebSocketConnection socket, string message)
        {
            NLogService.WriteLine($"WebSocketFleck:OnMessage {message}");
            try
            {
                JObject jobj = JsonConvert.DeserializeObject<JObject>(message);
                var status = GlobalStatusManager.Instance;
                if (jobj.ContainsKey(TencentProtocolHandler.QUERY_3D_STATUS))
                {
                    socket.Send(TencentProtocolHandler.response_Query3DStatus_msg(status._bInterWaveRet, status._bEyeCrackrRet, status._bRasterRet));
                }
                else if (jobj.ContainsKey(TencentProtocolHandler.FUNCTION_STATUS))
                {
                    socket.Send(TencentProtocolHandler.response_FunctionStatus_msg(status._bInterWaveRet, status._bEyeCrackrRet, status._bRasterRet));
                }
                else if (jobj.ContainsKey(TencentProtocolHandler.QUERY_UUID))
                {
                    socket.Send(TencentProtocolHandler.response_Query_UUID_msg(status._uuid));
                }
                else if (jobj.ContainsKey(TencentProtocolHandler.GLOBAL_OPEN))
                {
                    TencentProtocolHandler.parse_GlobalOpen_msg(message, value =>
                    {
                        globalOpen?.Invoke(value);
                        SendToAll(TencentProtocolHandler.broadcast_GlobalOpen_msg(value));
                    });
                }
                else if (jobj.ContainsKey(TencentProtocolHandler.SET_3D_HOTKEY))
                {
                    TencentProtocolHandler.parse_Set3DHotkey_msg(socket, message, set3DHotkey);
                }
                else if (jobj.ContainsKey(TencentProtocolHandler.QUERY_3D_HOTKEY))
                {
                    TencentProtocolHandler.parse_Query3DHotkey_msg(socket, message, query3DHotkey);
                }
                else if (jobj.ContainsKey(TencentProtocolHandler.SBSTYPE))
                {
                    TencentProtocolHandler.parse_client_support_sbsType(message, getExe3DInfos);
                }
            }
            catch (Exception ex)
            {
                NLogService.WriteLog("WebSocketFleck:OnMessage has exception," + ex.Message);
            }
        }

        public void Dispose()
        {
            server?.Dispose();
        }
    }
}
