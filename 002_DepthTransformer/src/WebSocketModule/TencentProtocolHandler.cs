/*
 * Builds the JSON text of a command protocol with numeric Cmd codes, and parses incoming JSON so
 * that its fields can be passed to delegates declared on WebSocketFleck. The request builders and
 * parse methods come in pairs that share key names: Set3DHotkey nests its fields under a
 * "Set3DHotkey" object, Query3DHotkey sends a bare KeyId, and the SbsType reply carries Ret and
 * SbsType. Every method is static and builds a new JObject per call. Each parse method catches its
 * own exceptions and logs them, so on bad input the callback is simply not invoked.
 */
using Fleck;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using DepthTransformer.WindowHelper;

namespace DepthTransformer.WebSocketModule
{
    class TencentProtocolHandler
    {
        
        public static string QUERY_3D_STATUS = "Query3DStatus";
        public static string FUNCTION_STATUS = "FunctionStatus";
        public static string GLOBAL_OPEN = "GlobalOpen";
        public static string QUERY_UUID = "Query";
        public static string SBSTYPE = "SbsType";
        public static string SET_3D_HOTKEY = "Set3DHotkey";
        public static string QUERY_3D_HOTKEY = "Query3DHotkey";

        /// <summary>
        /// Cmd 2001 asks which side-by-side type the named executable supports;
        /// parse_client_support_sbsType reads the reply.
        /// </summary>
        public static string request_client_support_sbsType_msg(string ExeName,string ExePath)
        {
            JObject jobj = new JObject();
            jobj["Cmd"] = 2001;
            jobj["ExeName"] = ExeName;
            jobj["ExePath"] = ExePath;
            return jobj.ToString();
        }

        public static string request_Set3DHotkey_msg(int KeyId,int Modifier, int Key,string Desc)
        {
            JObject jobj = new JObject();
            jobj["KeyId"] = KeyId;
            jobj["Modifier"] = Modifier;
            jobj["Key"] = Key;
            jobj["Desc"] = Desc;

            // The fields are wrapped under a "Set3DHotkey" key because parse_Set3DHotkey_msg reads
            // them from that wrapper.
            JObject jobj2 = new JObject();
            jobj2["Set3DHotkey"] = jobj;
            return JsonConvert.SerializeObject(jobj2);
        }

        public static string response_Set3DHotkey_msg(int errorCode, string msg)
        {
            JObject jobj = new JObject();
            jobj["Cmd"] = 1010;
            jobj["Ret"] = errorCode;
            jobj["Msg"] = msg;
            return JsonConvert.SerializeObject(jobj);
        }

        public static string request_Query3DHotkey_msg(int KeyId)
        {
            JObject jobj = new JObject();
            jobj[ QUERY_3D_HOTKEY ]= KeyId;

            return JsonConvert.SerializeObject(jobj);
        }

        public static string response_Query3DHotkey_msg(int KeyId, int Modifier, int Key)
        {

            JObject jobj = new JObject();
            jobj["Cmd"] = 1011;
            jobj["Ret"] = 200;
            jobj["Msg"] = "ok";
            jobj["KeyId"] = KeyId;
            jobj["Modifier"] = Modifier;
            jobj["Key"] = Key;


            return JsonConvert.SerializeObject(jobj);
        }

        
        /// <summary>
        /// Each feature gets its own failure code, 201, 202 or 203, so a client can tell which
        /// feature is off from the number alone; 200 always means on.
        /// </summary>
        public static string response_FunctionStatus_msg(bool bInterWaveRet,bool bEyeCrackrRet,bool bRasterRet)
        {
            JObject jobj = new JObject();
            jobj["Cmd"] = 1001;
            if (bInterWaveRet) {
                jobj["InterWaveRet"] = 200;
                jobj["InterWaveMsg"] = "交织状态正常";
            }
            else {
                jobj["InterWaveRet"] = 201;
                jobj["InterWaveMsg"] = "交织未开启";
            }

            if (bEyeCrackrRet) {
                jobj["EyeCrackrRet"] = 200;
                jobj["EyeCrackMsg"] = "眼追状态正常";
            }
            else {
                jobj["EyeCrackrRet"] = 202;
                jobj["EyeCrackMsg"] = "眼追未开启";
            }


            if (bRasterRet) {
                jobj["RasterRet"] = 200;
                jobj["RasterMsg"] = "光栅状态正常";
            }
            else {
                jobj["RasterRet"] = 203;
                jobj["RasterMsg"] = "光栅未开启";
            }


            return jobj.ToString();
        }
        /// <summary>
        /// Uses the same Cmd 1001 as response_FunctionStatus_msg but reports 1 or 0 instead of
        /// 200-series codes, so clients must know which variant they asked for.
        /// </summary>
        public static string response_Query3DStatus_msg(bool bInterWaveRet, bool bEyeCrackrRet, bool bRasterRet)
        {
            JObject jobj = new JObject();
            jobj["Cmd"] = 1001;
            if (bInterWaveRet) {
                jobj["InterWaveRet"] = 1;
                jobj["InterWaveMsg"] = "InterWave Success";
            }
            else {
                jobj["InterWaveRet"] = 0;
                jobj["InterWaveMsg"] = "InterWave Close";
            }

            if (bEyeCrackrRet) {
                jobj["EyeCrackrRet"] = 1;
                jobj["EyeCrackMsg"] = "EyeCrack Success";
            }
            else {
                jobj["EyeCrackrRet"] = 0;
                jobj["EyeCrackMsg"] = "EyeCrack Close";
            }


            if (bRasterRet) {
                jobj["RasterRet"] = 1;
                jobj["RasterMsg"] = "Raster open";
            }
            else {
                jobj["RasterRet"] = 0;
                jobj["RasterMsg"] = "Raster close";
            }


            return jobj.ToString();
        }

        /// <summary>
        /// Only a value of exactly 1 reports Status 1; any other value, including -1, gives Status
        /// 0. Ret is 200 in both cases.
        /// </summary>
        public static string broadcast_GlobalOpen_msg(int bInterWaveRet)
        {
            JObject jobj = new JObject();
            jobj["Cmd"] = 1002;
            jobj["Ret"] = 200;
            if (bInterWaveRet==1)
            {
                jobj["Msg"] = "InterWave Success";
                jobj["Status"] = 1;
            }
            else
            {
                jobj["Msg"] = "InterWave Close";
                jobj["Status"] = 0;
            }
            return jobj.ToString();
        }



        public static string response_Query_UUID_msg(string client_id)
        {
            JObject jobj = new JObject();
            jobj["Cmd"] = 1003;
            jobj["Ret"] = 200;
            jobj["Msg"] = "ok";
            jobj["UUID"] = client_id;
            return jobj.ToString();
        }

        public static void parse_client_support_sbsType(string msg,WebSocketFleck.GetExe3DInfos_Delegate callback)
        {
            try {

                // A missing "Ret" or "SbsType" key makes the ToString call throw, so the catch
                // logs the error and the callback is skipped.
                JObject jsonObj = JsonConvert.DeserializeObject<JObject>(msg);
                int nRetCode = -1;
                // int.TryParse writes 0 on failure, so a non-numeric Ret ends up as 0, not -1, and
                // the callback gets false.
                int.TryParse(jsonObj["Ret"].ToString(), out nRetCode);
                int sbsType = -1;
                int.TryParse(jsonObj[SBSTYPE].ToString(), out sbsType);
                if (callback != null)
                {
                    // The callback gets true only for Ret 200. For example,
                    // {"Ret":200,"SbsType":3} gives callback(true, 3).
                    callback(nRetCode==200,sbsType);
                }
            } catch (Exception ex) {
                //常抛异常,web sock线程容易跑飞，所以增加捕获
                NLogService.WriteLog("TencentProtocolHandler:parse_Process_info has exception," + ex.Message + "\r\n" + ex.StackTrace);
            }


        }


        public static void parse_GlobalOpen_msg(string msg, WebSocketFleck.GlobalOpen_Notify_Delegate callback)
        {
            try
            {
                JObject jsonObj = JsonConvert.DeserializeObject<JObject>(msg);
                int exe_3dstatus = -1;
                // A missing GlobalOpen key throws inside ToString and is logged, and a non-numeric
                // value reaches the callback as 0.
                int.TryParse(jsonObj[GLOBAL_OPEN].ToString(), out exe_3dstatus);
                if (callback != null)
                {
                    callback(exe_3dstatus);
                }
            }
            catch (Exception ex)
            {
                //常抛异常,web sock线程容易跑飞，所以增加捕获
                NLogService.WriteLog("TencentProtocolHandler:parse_Process_info has exception," + ex.Message + "\r\n" + ex.StackTrace);
            }
        }

        public static void parse_Query3DHotkey_msg(IWebSocketConnection sock, string msg, WebSocketFleck.Query3DHotkey_Notify_Delegate callback)
        {
            try
            {
                JObject jsonObj = JsonConvert.DeserializeObject<JObject>(msg);
                JToken value= jsonObj["Query3DHotkey"];
                // If the key is absent, KeyId defaults to 0; a value that cannot convert to int
                // throws and is logged.
                int keyId = value == null ? 0 : value.Value<int>();
                if (callback != null)
                {
                    // The socket is passed through so that the handler can reply on the same
                    // connection, for example with response_Query3DHotkey_msg.
                    callback(sock, keyId);
                }
            }
            catch (Exception ex)
            {
                //常抛异常,web sock线程容易跑飞，所以增加捕获
                NLogService.WriteLog("TencentProtocolHandler:parse_Process_info has exception," + ex.Message + "\r\n" + ex.StackTrace);
            }
        }


        public static void parse_Set3DHotkey_msg(IWebSocketConnection sock,string recv_msg, WebSocketFleck.Set3DHotkey_Notify_Delegate callback)
        {
            try
            {
                JObject jobj = JsonConvert.DeserializeObject<JObject>(recv_msg);
                // Null input gives a null JObject, which is skipped quietly here, while a missing
                // "Set3DHotkey" wrapper makes result null and throws on the next line.
                if (jobj != null) {
                    JToken result = jobj["Set3DHotkey"];
                    // Missing KeyId, Modifier or Key default to 0, but Desc has no such default:
                    // without it, the ToString call throws and the callback is skipped.
                    int keyid =result["KeyId"] == null ? 0 : result["KeyId"].Value<int>();
                    int modifier= result["Modifier"] == null ? 0 : result["Modifier"].Value<int>();
                    int key = result["Key"] == null ? 0 : result["Key"].Value<int>();
                    string desc = result["Desc"].ToString();
                        
                    if (callback != null) {
                        callback(sock,keyid, modifier, key,desc);
                    }
                }
            }
            catch (Exception ex)
            {
                //常抛异常,web sock线程容易跑飞，所以增加捕获
                NLogService.WriteLog("TencentProtocolHandler:parse_Set3DHotkey_msg has exception," + ex.Message + "\r\n" + ex.StackTrace);
            }
        }


    }
}
