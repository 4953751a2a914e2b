// Replaces the vendor's device SDK wrapper (GetACSEvent.CHCNetSDK and its native library), which
// can't be had here. It holds only the members that AccessLogs and Employee call, and does their
// work against the stand-in terminal (stubs/Terminal) over its HTTP JSON endpoints instead of a device.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GetACSEvent
{
    public class CHCNetSDK
    {
        public const int SERIALNO_LEN = 48;
        public const int ACS_CARD_NO_LEN = 32;
        public const int NAME_LEN = 32;
        const int EMPLOYEE_NO_LEN = 32;
        const int DOOR_NUM = 8;

        public const int NET_DVR_GET_ACS_EVENT = 2514;
        public const int NET_DVR_GET_CARD = 2560;
        public const int NET_DVR_SET_CARD = 2561;
        public const int NET_DVR_DEL_CARD = 2562;

        public const int NET_SDK_GET_NEXT_STATUS_SUCCESS = 1000;
        public const int NET_SDK_GET_NEXT_STATUS_NEED_WAIT = 1001;
        public const int NET_SDK_GET_NEXT_STATUS_FINISH = 1002;
        public const int NET_SDK_GET_NEXT_STATUS_FAILED = 1003;

        // Last errors: a wrong user name or password, no answer from the terminal, and (this
        // replacement's own code) an unknown user id, handle or command, no such card, or a card
        // that the terminal refuses.
        const uint ERR_PASSWORD = 1;
        const uint ERR_CONNECT = 7;
        const uint ERR_PARAMETER = 17;

        public delegate void RemoteConfigCallback(uint dwType, IntPtr lpBuffer, uint dwBufLen, IntPtr pUserData);

        [StructLayout(LayoutKind.Sequential)]
        public struct NET_DVR_USER_LOGIN_INFO
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string sDeviceAddress;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string sUserName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string sPassword;
            public ushort wPort;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct NET_DVR_DEVICEINFO_V30
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = SERIALNO_LEN)]
            public byte[] sSerialNumber;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct NET_DVR_DEVICEINFO_V40
        {
            public NET_DVR_DEVICEINFO_V30 struDeviceV30;
            public byte bySupportLock;
            public byte byRetryLoginTime;
            public uint dwSurplusLockTime;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct NET_DVR_TIME
        {
            public int dwYear;
            public int dwMonth;
            public int dwDay;
            public int dwHour;
            public int dwMinute;
            public int dwSecond;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct NET_DVR_ACS_EVENT_COND
        {
            public uint dwSize;
            public uint dwMajor;
            public NET_DVR_TIME struStartTime;
            public NET_DVR_TIME struEndTime;
            public byte byPicEnable;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string szMonitorID;
            public ushort wInductiveEventType;

            public void Init()
            {
                szMonitorID = string.Empty;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct NET_DVR_ACS_EVENT_INFO
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = ACS_CARD_NO_LEN)]
            public byte[] byCardNo;
            public uint dwEmployeeNo;
            public uint dwSerialNo;
            public byte byDeviceNo;
            public uint dwCardReaderNo;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = EMPLOYEE_NO_LEN)]
            public byte[] byEmployeeNo;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct NET_DVR_ACS_EVENT_CFG
        {
            public uint dwSize;
            public uint dwMinor;
            public NET_DVR_TIME struTime;
            public NET_DVR_ACS_EVENT_INFO struAcsEventInfo;

            public void init()
            {
                struAcsEventInfo.byCardNo = new byte[ACS_CARD_NO_LEN];
                struAcsEventInfo.byEmployeeNo = new byte[EMPLOYEE_NO_LEN];
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct NET_DVR_CARD_COND
        {
            public uint dwSize;
            public uint dwCardNum;

            public void Init()
            {
                dwCardNum = 0;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct NET_DVR_VALID_TIME
        {
            public ushort wYear;
            public byte byMonth;
            public byte byDay;
            public byte byHour;
            public byte byMinute;
            public byte bySecond;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct NET_DVR_VALID_PERIOD
        {
            public byte byEnable;
            public NET_DVR_VALID_TIME struBeginTime;
            public NET_DVR_VALID_TIME struEndTime;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct NET_DVR_CARD_RECORD
        {
            public uint dwSize;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = ACS_CARD_NO_LEN)]
            public byte[] byCardNo;
            public byte byCardType;
            public NET_DVR_VALID_PERIOD struValid;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = DOOR_NUM)]
            public byte[] byDoorRight;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = DOOR_NUM)]
            public ushort[] wCardRightPlan;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = NAME_LEN)]
            public byte[] byName;
            public uint dwEmployeeNo;

            public void Init()
            {
                byCardNo = new byte[ACS_CARD_NO_LEN];
                byDoorRight = new byte[DOOR_NUM];
                wCardRightPlan = new ushort[DOOR_NUM];
                byName = new byte[NAME_LEN];
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct NET_DVR_CARD_SEND_DATA
        {
            public uint dwSize;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = ACS_CARD_NO_LEN)]
            public byte[] byCardNo;

            public void Init()
            {
                byCardNo = new byte[ACS_CARD_NO_LEN];
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct NET_DVR_CARD_STATUS
        {
            public uint dwSize;
            public uint dwErrorCode;

            public void Init()
            {
                dwErrorCode = 0;
            }
        }

        // A logged-in terminal, and a started remote configuration.
        class RemoteConfig
        {
            public HttpClient Client;
            public int Command;
            public Queue<JObject> Items;
            public uint Count;
            public uint Sent;
        }

        static readonly ConcurrentDictionary<int, HttpClient> users = new ConcurrentDictionary<int, HttpClient>();
        static readonly ConcurrentDictionary<int, RemoteConfig> configs = new ConcurrentDictionary<int, RemoteConfig>();
        static int lastUserId = -1;
        static int lastHandle = -1;
        [ThreadStatic]
        static uint lastError;

        /// <summary>
        /// Only returns true: the SDK's NET_DVR_Init sets the library up and must come before the
        /// other calls, which this stub neither needs nor checks.
        /// </summary>
        public static bool NET_DVR_Init()
        {
            return true;
        }

        public static bool NET_DVR_Cleanup()
        {
            users.Clear();
            configs.Clear();
            return true;
        }

        public static uint NET_DVR_GetLastError()
        {
            return lastError;
        }

        /// <summary>
        /// lpDeviceInfo is never written, so its serial number and lock fields keep what the caller
        /// passed, unlike the SDK, which fills them from the device. The login is checked by a
        /// one-result user search over HTTP on wPort instead: a 401 gives ERR_PASSWORD and any
        /// other failure ERR_CONNECT.
        /// </summary>
        public static int NET_DVR_Login_V40(ref NET_DVR_USER_LOGIN_INFO pLoginInfo, ref NET_DVR_DEVICEINFO_V40 lpDeviceInfo)
        {
            HttpClient client = new HttpClient { BaseAddress = new Uri("http://" + pLoginInfo.sDeviceAddress + ":" + pLoginInfo.wPort + "/ISAPI/AccessControl/") };
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(pLoginInfo.sUserName + ":" + pLoginInfo.sPassword)));
            try
            {
                Send(client, HttpMethod.Post, "UserInfo/Search", new JObject { ["UserInfoSearchCond"] = new JObject { ["searchResultPosition"] = 0, ["maxResults"] = 1 } });
            }
            catch (Exception e)
            {
                lastError = (e as HttpRequestException)?.StatusCode == HttpStatusCode.Unauthorized ? ERR_PASSWORD : ERR_CONNECT;
                return -1;
            }
            int userId = Interlocked.Increment(ref lastUserId);
            users[userId] = client;
            return userId;
        }

        public static bool NET_DVR_Logout_V30(int lUserID)
        {
            return users.TryRemove(lUserID, out _);
        }

        /// <summary>
        /// cbStateCallback, pUserData and dwInBufferLen are ignored and no callback is ever raised,
        /// unlike the SDK, which reports state through a given callback. Event and card searches
        /// are read in full, page by page, before the handle is returned. Only these four commands
        /// are served; any other fails with ERR_PARAMETER, as does an unknown lUserID.
        /// </summary>
        public static int NET_DVR_StartRemoteConfig(int lUserID, int dwCommand, IntPtr lpInBuffer, int dwInBufferLen, RemoteConfigCallback cbStateCallback, IntPtr pUserData)
        {
            RemoteConfig config = new RemoteConfig { Command = dwCommand };
            if (!users.TryGetValue(lUserID, out config.Client))
            {
                lastError = ERR_PARAMETER;
                return -1;
            }
            try
            {
                if (dwCommand == NET_DVR_GET_ACS_EVENT)
                {
                    NET_DVR_ACS_EVENT_COND cond = Marshal.PtrToStructure<NET_DVR_ACS_EVENT_COND>(lpInBuffer);
                    config.Items = ReadAll(config.Client, "AcsEvent", "AcsEventCond", "AcsEvent", "InfoList", new JObject
                    {
                        ["major"] = cond.dwMajor,
                        ["minor"] = 0,
                        ["beginSerialNo"] = 0,
                        ["endSerialNo"] = uint.MaxValue,
                        ["startTime"] = Time(cond.struStartTime),
                        ["endTime"] = Time(cond.struEndTime)
                    });
                }
                else if (dwCommand == NET_DVR_GET_CARD)
                {
                    config.Items = ReadAll(config.Client, "CardInfo/Search", "CardInfoSearchCond", "CardInfoSearch", "CardInfo", new JObject());
                }
                else if (dwCommand == NET_DVR_SET_CARD || dwCommand == NET_DVR_DEL_CARD)
                {
                    config.Count = Marshal.PtrToStructure<NET_DVR_CARD_COND>(lpInBuffer).dwCardNum;
                }
                else
                {
                    lastError = ERR_PARAMETER;
                    return -1;
                }
            }
            catch (Exception)
            {
                lastError = ERR_CONNECT;
                return -1;
            }
            int handle = Interlocked.Increment(ref lastHandle);
            configs[handle] = config;
            return handle;
        }

        /// <summary>
        /// Never returns NEED_WAIT, since every event was fetched when the configuration started,
        /// and dwOutBuffSize is ignored; a handle for another command fails with ERR_PARAMETER.
        /// </summary>
        public static int NET_DVR_GetNextRemoteConfig(int lHandle, ref NET_DVR_ACS_EVENT_CFG lpOutBuff, int dwOutBuffSize)
        {
            RemoteConfig config;
            if (!configs.TryGetValue(lHandle, out config) || config.Command != NET_DVR_GET_ACS_EVENT)
            {
                lastError = ERR_PARAMETER;
                return NET_SDK_GET_NEXT_STATUS_FAILED;
            }
            if (config.Items.Count == 0)
            {
                return NET_SDK_GET_NEXT_STATUS_FINISH;
            }
            JObject acsEvent = config.Items.Dequeue();
            DateTime time = (DateTime)acsEvent["time"];
            lpOutBuff.init();
            lpOutBuff.dwMinor = (uint)acsEvent["minor"];
            lpOutBuff.struTime = new NET_DVR_TIME { dwYear = time.Year, dwMonth = time.Month, dwDay = time.Day, dwHour = time.Hour, dwMinute = time.Minute, dwSecond = time.Second };
            Copy((string)acsEvent["employeeNoString"], Encoding.UTF8, lpOutBuff.struAcsEventInfo.byEmployeeNo);
            uint.TryParse((string)acsEvent["employeeNoString"], out lpOutBuff.struAcsEventInfo.dwEmployeeNo);
            Copy((string)acsEvent["cardNo"], Encoding.UTF8, lpOutBuff.struAcsEventInfo.byCardNo);
            lpOutBuff.struAcsEventInfo.dwSerialNo = (uint)acsEvent["serialNo"];
            lpOutBuff.struAcsEventInfo.byDeviceNo = (byte)acsEvent["deviceNo"];
            lpOutBuff.struAcsEventInfo.dwCardReaderNo = (uint)acsEvent["cardReaderNo"];
            return NET_SDK_GET_NEXT_STATUS_SUCCESS;
        }

        /// <summary>
        /// Both buffer sizes are ignored. For GET_CARD each call hands out the next fetched card
        /// with only its number, name and employee number filled, while the SDK's record carries
        /// more. SET_CARD and DEL_CARD send one card per call, and after dwCardNum sends further
        /// calls give FINISH without sending.
        /// </summary>
        public static int NET_DVR_SendWithRecvRemoteConfig(int lHandle, IntPtr lpInBuff, uint dwInBuffSize, IntPtr lpOutBuff, uint dwOutBuffSize, ref uint dwOutDataLen)
        {
            RemoteConfig config;
            if (!configs.TryGetValue(lHandle, out config) || config.Command == NET_DVR_GET_ACS_EVENT)
            {
                lastError = ERR_PARAMETER;
                return NET_SDK_GET_NEXT_STATUS_FAILED;
            }
            if (config.Command == NET_DVR_GET_CARD)
            {
                if (config.Items.Count == 0)
                {
                    return NET_SDK_GET_NEXT_STATUS_FINISH;
                }
                JObject card = config.Items.Dequeue();
                NET_DVR_CARD_RECORD record = new NET_DVR_CARD_RECORD();
                record.Init();
                record.dwSize = (uint)Marshal.SizeOf(record);
                Copy((string)card["cardNo"], Encoding.UTF8, record.byCardNo);
                Copy((string)card["name"], Encoding.Default, record.byName);
                uint.TryParse((string)card["employeeNo"], out record.dwEmployeeNo);
                Marshal.StructureToPtr(record, lpOutBuff, false);
                dwOutDataLen = record.dwSize;
                return NET_SDK_GET_NEXT_STATUS_SUCCESS;
            }
            if (config.Sent == config.Count)
            {
                return NET_SDK_GET_NEXT_STATUS_FINISH;
            }
            config.Sent++;
            try
            {
                if (config.Command == NET_DVR_SET_CARD)
                {
                    NET_DVR_CARD_RECORD record = Marshal.PtrToStructure<NET_DVR_CARD_RECORD>(lpInBuff);
                    Send(config.Client, HttpMethod.Put, "CardInfo/SetUp", new JObject
                    {
                        ["CardInfo"] = new JObject
                        {
                            ["employeeNo"] = record.dwEmployeeNo.ToString(),
                            ["cardNo"] = Text(record.byCardNo, Encoding.UTF8),
                            ["cardType"] = "normalCard",
                            ["name"] = Text(record.byName, Encoding.Default)
                        }
                    });
                    NET_DVR_CARD_STATUS status = new NET_DVR_CARD_STATUS();
                    status.Init();
                    status.dwSize = (uint)Marshal.SizeOf(status);
                    Marshal.StructureToPtr(status, lpOutBuff, false);
                    dwOutDataLen = status.dwSize;
                    return NET_SDK_GET_NEXT_STATUS_SUCCESS;
                }
                string cardNo = Text(Marshal.PtrToStructure<NET_DVR_CARD_SEND_DATA>(lpInBuff).byCardNo, Encoding.UTF8);
                // DEL_CARD re-reads every card and resends the matching one with deleteCard set; a
                // card number the terminal doesn't hold gives FAILED with ERR_PARAMETER.
                JObject stored = ReadAll(config.Client, "CardInfo/Search", "CardInfoSearchCond", "CardInfoSearch", "CardInfo", new JObject()).FirstOrDefault(c => (string)c["cardNo"] == cardNo);
                if (stored == null)
                {
                    lastError = ERR_PARAMETER;
                    return NET_SDK_GET_NEXT_STATUS_FAILED;
                }
                stored["deleteCard"] = true;
                Send(config.Client, HttpMethod.Put, "CardInfo/SetUp", new JObject { ["CardInfo"] = stored });
                return NET_SDK_GET_NEXT_STATUS_SUCCESS;
            }
            catch (Exception e)
            {
                lastError = (e as HttpRequestException)?.StatusCode == null ? ERR_CONNECT : ERR_PARAMETER;
                return NET_SDK_GET_NEXT_STATUS_FAILED;
            }
        }

        public static bool NET_DVR_StopRemoteConfig(int lHandle)
        {
            return configs.TryRemove(lHandle, out _);
        }

        static JObject Send(HttpClient client, HttpMethod method, string path, JObject body)
        {
            HttpRequestMessage request = new HttpRequestMessage(method, path + "?format=json") { Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json") };
            HttpResponseMessage response = client.Send(request);
            response.EnsureSuccessStatusCode();
            return JObject.Parse(response.Content.ReadAsStringAsync().Result);
        }

        // Every page of a search: the condition gets the paging fields, the reply's list is read.
        static Queue<JObject> ReadAll(HttpClient client, string path, string condName, string replyName, string listName, JObject cond)
        {
            Queue<JObject> items = new Queue<JObject>();
            while (true)
            {
                cond["searchID"] = "sdk";
                cond["searchResultPosition"] = items.Count;
                cond["maxResults"] = 30;
                JObject reply = (JObject)Send(client, HttpMethod.Post, path, new JObject { [condName] = cond })[replyName];
                JArray list = (JArray)reply[listName];
                if (list == null || list.Count == 0)
                {
                    return items;
                }
                foreach (JObject item in list)
                {
                    items.Enqueue(item);
                }
                if (items.Count >= (int)reply["totalMatches"])
                {
                    return items;
                }
            }
        }

        static DateTime Time(NET_DVR_TIME time)
        {
            return new DateTime(time.dwYear, time.dwMonth, time.dwDay, time.dwHour, time.dwMinute, time.dwSecond);
        }

        static void Copy(string text, Encoding encoding, byte[] target)
        {
            byte[] bytes = encoding.GetBytes(text ?? "");
            Array.Copy(bytes, target, Math.Min(bytes.Length, target.Length));
        }

        static string Text(byte[] bytes, Encoding encoding)
        {
            return encoding.GetString(bytes).TrimEnd('\0');
        }
    }
}
