/*
 * Pulls access-control events from a device and appends each accepted event to a text file as one
 * space-separated line. There are two routes: GetAccessLogsDLL logs in through the native SDK and
 * pages events by start time, while GetAccessLogs posts JSON queries to the device's ISAPI HTTP
 * endpoint and pages by serial number. Both keep only events whose minor code is in a fixed list
 * and pass each kept line to WriteLog. Both report through a string, "0;<resume point>;<count>" on
 * success or "1;<message>" on a caught failure. The resume point is meant to be passed back on the
 * next call: a timestamp for the SDK route and a serial number for the HTTP route.
 */
using System;
using System.IO;
using System.Net;
using System.Linq;
using ObreTia.Modules.AccessLog;
using Newtonsoft.Json;
using System.Runtime.InteropServices;
using System.Threading;
using System.Text;

namespace ObreTia
{
    /// <summary>
    /// GetAccessLogs resets RecordsCount and StartRecords at the start of each call, so overlapping
    /// calls on one instance would overwrite each other's counters.
    /// </summary>
    public class AccessLogs
    {
        /// <summary>
        /// Counts the lines GetAccessLogs writes; the SDK route keeps its own local counter
        /// instead.
        /// </summary>
        int RecordsCount { get; set; } = 0;
        #region Hikvision Cihaz
        /// <summary>
        /// Hikvision marka cihazlar için GetACSEventDLL kütüphanesini kullanmaktadır.
        /// </summary>
        /// <param name="IpAddress">Cihaz IP Adresi</param>
        /// <param name="Port">Cihaz Port Numarası</param>
        /// <param name="UserName">Cihaz Giriş Kullanıcı Adı</param>
        /// <param name="Password">Cihaz Giriş Parolası</param>
        /// <param name="LastRecord">Son Log Tarihi</param>
        /// <param name="InOutType">1:Giriş 2:Çıkış 3:Giriş-Çıkış</param>
        /// <param name="TermId">Terminal ID</param>
        public string GetAccessLogsDLL(string IpAddress, ushort Port, string UserName, string Password, string LastRecord, string InOutType, string TermId, string RecFile)
        {
            // The parse happens before the try block, so a LastRecord that does not parse as a
            // date throws to the caller instead of producing a "1;" result.
            DateTime LastDateTime = Convert.ToDateTime(LastRecord);
            int SendLogRecords = 0;
            try
            {
                // The SDK is initialised for each call and released by NET_DVR_Cleanup at the end
                // of a successful run.
                GetACSEvent.CHCNetSDK.NET_DVR_Init();
                GetACSEvent.CHCNetSDK.NET_DVR_USER_LOGIN_INFO struLogInfo = new GetACSEvent.CHCNetSDK.NET_DVR_USER_LOGIN_INFO();
                GetACSEvent.CHCNetSDK.NET_DVR_DEVICEINFO_V40 DeviceInfo = new GetACSEvent.CHCNetSDK.NET_DVR_DEVICEINFO_V40();
                // The serial-number buffer is given its declared length before DeviceInfo is
                // passed by reference to the login call.
                DeviceInfo.struDeviceV30.sSerialNumber = new byte[GetACSEvent.CHCNetSDK.SERIALNO_LEN];

                struLogInfo.sDeviceAddress = IpAddress;
                struLogInfo.sUserName = UserName;
                struLogInfo.sPassword = Password;
                struLogInfo.wPort = Port;
                int UserId = -1;
                // A non-negative result is the session id used by StartRemoteConfig and Logout; a
                // negative one leads into the error-code branches below.
                UserId = GetACSEvent.CHCNetSDK.NET_DVR_Login_V40(ref struLogInfo, ref DeviceInfo);
                if (UserId < 0)
                {
                    // Only codes 1 and 153 get specific messages, and the retry count or lock time
                    // is added only when the device sets bySupportLock to 1; any other code is
                    // reported as a connection failure.
                    uint ErrCode = GetACSEvent.CHCNetSDK.NET_DVR_GetLastError();
                    if (ErrCode == 1)
                    {
                        //Login failed, input userName or password error
                        if (1 == DeviceInfo.bySupportLock)
                        {
                            return "1;Kullanıcı adı veya şifre hatalı. Kalan deneme: " + DeviceInfo.byRetryLoginTime;
                        }
                        else
                        {
                            return "1;Kullanıcı adı veya şifre hatalı.";
                        }
                    }
                    else if (ErrCode == 153)
                    {
                        //login failed due to lock
                        if (1 == DeviceInfo.bySupportLock)
                        {
                            return "1;Kullanıcı hesabı kilitli, Bekleme süresi: " + DeviceInfo.dwSurplusLockTime;
                        }
                        return "1;Kullanıcı hesabı kilitli.";
                    }
                    else
                    {
                        return "1;Terminal ile bağlantı kurulamadı.";
                    }
                }
                GetACSEvent.CHCNetSDK.NET_DVR_ACS_EVENT_COND struCardRecordSearchCond = new GetACSEvent.CHCNetSDK.NET_DVR_ACS_EVENT_COND();
                struCardRecordSearchCond.Init();
                struCardRecordSearchCond.dwSize = (uint)Marshal.SizeOf(struCardRecordSearchCond);
                struCardRecordSearchCond.dwMajor = 5; // 事件主类型 main event type(Access Control Event)

                // The search starts at the second given by LastDateTime and ends at a fixed
                // constant bound, so every later event is requested.
                struCardRecordSearchCond.struStartTime.dwYear = LastDateTime.Year;
                struCardRecordSearchCond.struStartTime.dwMonth = LastDateTime.Month;
                struCardRecordSearchCond.struStartTime.dwDay = LastDateTime.Day;
                struCardRecordSearchCond.struStartTime.dwHour = LastDateTime.Hour;
                struCardRecordSearchCond.struStartTime.dwMinute = LastDateTime.Minute;
                struCardRecordSearchCond.struStartTime.dwSecond = LastDateTime.Second;
                struCardRecordSearchCond.struEndTime.dwYear = 2037;
                struCardRecordSearchCond.struEndTime.dwMonth = 12;
                struCardRecordSearchCond.struEndTime.dwDay = 31;
                struCardRecordSearchCond.struEndTime.dwHour = 23;
                struCardRecordSearchCond.struEndTime.dwMinute = 59;
                struCardRecordSearchCond.struEndTime.dwSecond = 59;

                struCardRecordSearchCond.byPicEnable = 0;//是否获取图片：0-不获取图片

                struCardRecordSearchCond.szMonitorID = "";//根据场景ID获取事件
                struCardRecordSearchCond.wInductiveEventType = 65535;  // Inductive event type, no need to pass now,0xffff reserved

                // The same size is used for the unmanaged allocation and the length passed to
                // StartRemoteConfig, so the two always agree.
                uint dwSize = struCardRecordSearchCond.dwSize;

                // The condition block is passed to the SDK as unmanaged memory. It is freed once
                // the remote configuration has stopped, or when StartRemoteConfig fails.
                IntPtr ptrStruCond = Marshal.AllocHGlobal((Int32)dwSize);
                // fDeleteOld is false because the freshly allocated block holds no earlier
                // structure to release.
                Marshal.StructureToPtr(struCardRecordSearchCond, ptrStruCond, false);

                int lHandle = -1;
                // A handle of -1 means the search did not start; the condition block is freed
                // before returning.
                lHandle = GetACSEvent.CHCNetSDK.NET_DVR_StartRemoteConfig(UserId, GetACSEvent.CHCNetSDK.NET_DVR_GET_ACS_EVENT, ptrStruCond, (int)dwSize, null, IntPtr.Zero);
                if (-1 == lHandle)
                {
                    Marshal.FreeHGlobal(ptrStruCond);
                    return "1;NET_DVR_StartRemoteConfig FAIL, ERROR CODE:" + GetACSEvent.CHCNetSDK.NET_DVR_GetLastError();
                }

                int dwState = 0;
                // The loop ends only on FINISH; FAILED and unknown states return from inside the
                // switch.
                bool CloseFlag = true;//判断是否全部下载完
                GetACSEvent.CHCNetSDK.NET_DVR_ACS_EVENT_CFG struCardCFG = new GetACSEvent.CHCNetSDK.NET_DVR_ACS_EVENT_CFG();
                struCardCFG.dwSize = (uint)Marshal.SizeOf(struCardCFG);
                // The size is captured once and passed to every NET_DVR_GetNextRemoteConfig call,
                // which refills the same struCardCFG each time.
                int CardCFGSize = (int)struCardCFG.dwSize;
                struCardCFG.init();

                while (CloseFlag)
                {
                    dwState = GetACSEvent.CHCNetSDK.NET_DVR_GetNextRemoteConfig(lHandle, ref struCardCFG, CardCFGSize);
                    switch (dwState)
                    {
                        case GetACSEvent.CHCNetSDK.NET_SDK_GET_NEXT_STATUS_SUCCESS:   // successful
                            // Events whose minor code is not listed are consumed without writing a
                            // line or moving LastDateTime.
                            if ((struCardCFG.dwMinor == 0x01) || (struCardCFG.dwMinor == 0x02) ||
                                    (struCardCFG.dwMinor == 0x26) || (struCardCFG.dwMinor == 0x28) ||
                                    (struCardCFG.dwMinor == 0x2b) ||
                                    (struCardCFG.dwMinor == 0x2e) || (struCardCFG.dwMinor == 0x36) ||
                                    (struCardCFG.dwMinor == 0x39) ||
                                    (struCardCFG.dwMinor == 0x3c) || (struCardCFG.dwMinor == 0x3f) ||
                                    (struCardCFG.dwMinor == 0x42) ||
                                    (struCardCFG.dwMinor == 0x45) || (struCardCFG.dwMinor == 0x48) ||
                                    (struCardCFG.dwMinor == 0x4B) || (struCardCFG.dwMinor == 0x4D) || (struCardCFG.dwMinor == 0x65) ||
                                    (struCardCFG.dwMinor == 0x99) || (struCardCFG.dwMinor == 0xB5))
                            {
                                // The employee number falls back in order: the text field, then
                                // the numeric dwEmployeeNo, then the card number text. For
                                // example, an empty text field and a dwEmployeeNo of 0 give "0",
                                // so the card number is used.
                                string str_Employeeno = System.Text.Encoding.UTF8.GetString(struCardCFG.struAcsEventInfo.byEmployeeNo).Trim('\0');
                                if (str_Employeeno == string.Empty || str_Employeeno == "" || str_Employeeno == "0") { str_Employeeno = struCardCFG.struAcsEventInfo.dwEmployeeNo.ToString(); }
                                if (str_Employeeno == string.Empty || str_Employeeno == "" || str_Employeeno == "0") { str_Employeeno = System.Text.Encoding.UTF8.GetString(struCardCFG.struAcsEventInfo.byCardNo).Trim('\0'); }
                                // Fields are zero-padded to fixed widths. Employee "123" becomes
                                // "0000000123", month 3 becomes "03", and minor 38 becomes "038".
                                // The date is written year first as yyyy.MM.dd.
                                string LINE = InOutType + " " +
                                        str_Employeeno.PadLeft(10, '0') + " " +                                             //Kart No
                                        struCardCFG.struTime.dwYear.ToString().PadLeft(4, '0') + "." +                      //Yıl
                                        struCardCFG.struTime.dwMonth.ToString().PadLeft(2, '0') + "." +                     //Ay
                                        struCardCFG.struTime.dwDay.ToString().PadLeft(2, '0') + " " +                       //Gün
                                        struCardCFG.struTime.dwHour.ToString().PadLeft(2, '0') + ":" +                      //Saat
                                        struCardCFG.struTime.dwMinute.ToString().PadLeft(2, '0') + ":" +                    //Dk
                                        struCardCFG.struTime.dwSecond.ToString().PadLeft(2, '0') + " " +                    //Sn
                                        TermId + " " +
                                        struCardCFG.dwMinor.ToString().PadLeft(3, '0') + " " +
                                        struCardCFG.struAcsEventInfo.dwSerialNo.ToString().PadLeft(10, '0') + " " +
                                        struCardCFG.struAcsEventInfo.byDeviceNo.ToString().PadLeft(3, '0') + " " +
                                        struCardCFG.struAcsEventInfo.dwCardReaderNo.ToString().PadLeft(3, '0');
                                WriteLog(RecFile, LINE);
                                SendLogRecords++;
                                // LastDateTime takes the time of the last kept event received,
                                // rebuilt from the same padded text and parsed with
                                // Convert.ToDateTime under the current culture.
                                LastDateTime = Convert.ToDateTime(struCardCFG.struTime.dwYear.ToString().PadLeft(4, '0') + "." +                      //Yıl
                                        struCardCFG.struTime.dwMonth.ToString().PadLeft(2, '0') + "." +                     //Ay
                                        struCardCFG.struTime.dwDay.ToString().PadLeft(2, '0') + " " +                       //Gün
                                        struCardCFG.struTime.dwHour.ToString().PadLeft(2, '0') + ":" +                      //Saat
                                        struCardCFG.struTime.dwMinute.ToString().PadLeft(2, '0') + ":" +                    //Dk
                                        struCardCFG.struTime.dwSecond.ToString().PadLeft(2, '0'));
                            }
                            break;
                        case GetACSEvent.CHCNetSDK.NET_SDK_GET_NEXT_STATUS_NEED_WAIT:    // waiting
                            // There is no cap on waits: the loop keeps polling every 200 ms until
                            // the SDK reports another state.
                            Thread.Sleep(200);
                            break;
                        case GetACSEvent.CHCNetSDK.NET_SDK_GET_NEXT_STATUS_FAILED:
                            // The remote configuration is stopped and the condition block freed
                            // before the error is returned.
                            GetACSEvent.CHCNetSDK.NET_DVR_StopRemoteConfig(lHandle);
                            Marshal.FreeHGlobal(ptrStruCond);
                            CloseFlag = false;
                            return "1;NET_SDK_GET_NEXT_STATUS_FAILED" + GetACSEvent.CHCNetSDK.NET_DVR_GetLastError();
                        case GetACSEvent.CHCNetSDK.NET_SDK_GET_NEXT_STATUS_FINISH:
                            // The condition block is not freed here because the code after the
                            // loop frees it.
                            GetACSEvent.CHCNetSDK.NET_DVR_StopRemoteConfig(lHandle);
                            CloseFlag = false;
                            break;
                        default:
                            CloseFlag = false;
                            GetACSEvent.CHCNetSDK.NET_DVR_StopRemoteConfig(lHandle);
                            Marshal.FreeHGlobal(ptrStruCond);
                            return "1;NET_SDK_GET_NEXT_STATUS_UNKOWN" + GetACSEvent.CHCNetSDK.NET_DVR_GetLastError();
                    }
                }
                Marshal.FreeHGlobal(ptrStruCond);
                if (UserId >= 0)
                {
                    GetACSEvent.CHCNetSDK.NET_DVR_Logout_V30(UserId);
                    UserId = -1;
                }
                GetACSEvent.CHCNetSDK.NET_DVR_Cleanup();
                // One second is added so the next call starts after the last kept event. If
                // nothing was kept, the input time plus one second is returned. The count is the
                // number of lines written.
                return "0;" + LastDateTime.AddSeconds(1).ToString() + ";" + SendLogRecords.ToString();
            }
            catch (Exception e)
            {
                return "1;" + e.Message;
            }
        }
        #endregion

        #region AsWeb
        string StartRecords { get; set; }
        /// <param name="IpAddress">Cihaz IP Adresi</param>
        /// <param name="Port">Cihaz Port Numarası</param>
        /// <param name="UserName">Cihaz Giriş Kullanıcı Adı</param>
        /// <param name="Password">Cihaz Giriş Parolası</param>
        /// <param name="LastDateTime">Başlangıç Seri Numarası</param>
        /// <param name="InOutType">1:Giriş 2:Çıkış 3:Giriş-Çıkış</param>
        /// <param name="TermId">Terminal ID</param>
        public string GetAccessLogs(string IpAddress, uint Port, string UserName, string Password, string LastDateTime, string InOutType, string TermId, string RecFile)
        {
            try
            {
                // Despite its name, the LastDateTime argument is a starting serial number. It is
                // inserted unquoted into the JSON below, so it must be numeric text.
                StartRecords = LastDateTime;
                RecordsCount = 0;
                // The request goes over plain HTTP to the given address and port.
                string url = "http://" + IpAddress + ":" + Port.ToString() + "/ISAPI/AccessControl/AcsEvent?format=json";
                WebClient client = new WebClient();
                client.Credentials = new NetworkCredential(UserName, Password);
                // Each query asks for at most 30 events from beginSerialNo upward.
                // searchResultPosition stays 0 because each later page is requested from a new
                // beginSerialNo, not by offset.
                string request = "{\r\n" +
                                "\t\"AcsEventCond\": {\r\n" +
                                "\t\t\"searchID\":\"GalreNia\",\r\n" +
                                "\t\t\"searchResultPosition\": 0,\r\n" +
                                "\t\t\"maxResults\": 30,\r\n" +
                                "\t\t\"major\": 5,\r\n" +
                                "\t\t\"minor\": 0,\r\n" +
                                "\t\t\"beginSerialNo\": " + StartRecords + ",\r\n" +
                                "        \"endSerialNo\": 3000000000\r\n" +
                                "\t\t}\r\n" +
                                "\t\t}";
                // WebClient.UploadString sends the body as a POST, and the credentials are
                // answered when the device challenges.
                string resp = client.UploadString(url, request);
                var records = JsonConvert.DeserializeObject<AccessRecord>(resp);
                Int32 SerialNo = 0;
                // Paging stops only when a response reports zero total matches for the current
                // beginSerialNo.
                while (records.AcsEvent.totalMatches > 0)
                {
                    foreach (InfoList l in records.AcsEvent.InfoList)
                    {
                        // This minor-code list is not the same as the SDK route's list, so the two
                        // routes can keep different events.
                        if (new int[] { 0x0001, 0x0002, 0x0026, 0x0028, 0x002b, 0x002e, 0x0045, 0x0048, 0x004b, 0x004d, 0x0065, 0x0069, 0x0099, 0x009F, 0x00B3, 0x00B5 }.Contains(l.minor))
                        {
                            // Unlike the SDK route, this route writes the date day first, as
                            // dd.MM.yyyy.
                            string LINE = InOutType + " " +
                                        l.employeeNoString.PadLeft(10, '0') + " " +                                             //Kart No
                                        l.time.ToString("dd.MM.yyyy HH:mm:ss") + " " +
                                        TermId + " " +                                          //Cihaz ID
                                        l.minor.ToString().PadLeft(3, '0') + " " +              //In-Out aktivite tipi
                                        l.serialNo.ToString().PadLeft(10, '0') + " " +          //Seri Numarası
                                        l.deviceNo.ToString().PadLeft(3, '0') + " " +           //Cihaz Numarası
                                        l.cardReaderNo.ToString().PadLeft(3, '0');
                            WriteLog(RecFile, LINE);
                            RecordsCount++;
                        }
                        // SerialNo follows every record, including skipped ones, so the next page
                        // starts past everything already seen.
                        SerialNo = l.serialNo;
                    }
                    // Example: a page holding serials 100 to 129 leaves SerialNo at 129, so the
                    // next request begins at 130 and StartRecords becomes "130".
                    SerialNo++;
                    StartRecords = SerialNo.ToString();
                    request = "{\r\n" +
                                    "\t\"AcsEventCond\": {\r\n" +
                                    "\t\t\"searchID\":\"GalreNia\",\r\n" +
                                    "\t\t\"searchResultPosition\": 0,\r\n" +
                                    "\t\t\"maxResults\": 30,\r\n" +
                                    "\t\t\"major\": 5,\r\n" +
                                    "\t\t\"minor\": 0,\r\n" +
                                    "\t\t\"beginSerialNo\": " + SerialNo.ToString() + ",\r\n" +
                                    "        \"endSerialNo\": 3000000000\r\n" +
                                    "\t\t}\r\n" +
                                    "\t\t}";

                    // The new response replaces records, and the while condition checks its
                    // totalMatches.
                    records = JsonConvert.DeserializeObject<AccessRecord>(client.UploadString(url, request));
                }
            }
            catch (Exception e)
            {
                // Lines already appended before the exception stay in RecFile, and StartRecords is
                // not returned on this path.
                return "1;" + e.Message;
            }
            // StartRecords is the next serial to request, or the input unchanged if the first
            // query matched nothing.
            return "0;" + StartRecords + ";" + RecordsCount;
        }
        #endregion
        private void WriteLog(string RecFile, string LogData)
        {
            // File.AppendText creates RecFile if it is missing, and the using block closes it
            // after each line, so every line is written to the file before WriteLog returns.
            using (StreamWriter outputFile = File.AppendText(RecFile))
            {
                outputFile.WriteLine(LogData);
            }
        }
    }
}
