/*
 * Manages employee and card records on an access-control device in two ways: JSON requests to its
 * ISAPI HTTP endpoints through WebClient, and CHCNetSDK calls that exchange marshalled structures.
 * Each public method opens its own connection and keeps no state between calls. Every public
 * method returns a string whose "0;" or "1;" prefix separates the normal path from an error path,
 * with detail after the semicolon, and catches exceptions into the "1;" form. The two list methods
 * write the same XML datapacket layout: a header with a fixed field list, one ROW element per
 * record, then closing tags. The SDK methods follow a fixed order: Init, Login_V40,
 * StartRemoteConfig, a SendWithRecvRemoteConfig polling loop, StopRemoteConfig, Logout_V30, then
 * freeing the unmanaged buffers.
 */
using ObreTia.Modules;
using ObreTia.Modules.CardMod;
using ObreTia.Modules.EmployeeMod;
using ObreTia.Modules.EmpDelResMesMod;
using GetACSEvent;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace ObreTia
{
    public class Employee
    {
        /// <summary>
        /// Pages through the device's users over HTTP, makes one card query per user, and writes
        /// one XML row per user to XMLFileName. A failure at any point returns "1;" plus the
        /// exception message. In that case the file keeps its header and the rows written so far,
        /// but has no closing tags.
        /// </summary>
        public string GetAllPerList(string IpAddress, uint Port, string UserName, string Password, string XMLFileName)
        {
            int RowIndex = 0;
            try
            {
                // The file is removed before anything else, so a failed run still loses the
                // previous export. File.Delete does not treat a missing file as an error.
                File.Delete(XMLFileName);

                // The header ends with an open ROWDATA element. The rows and closing tags are
                // appended later by separate writers.
                using (StreamWriter sw = new StreamWriter(XMLFileName, false, System.Text.Encoding.UTF8))
                {
                    sw.WriteLine(@"<?xml version=""1.0"" standalone=""yes""?>  
<DATAPACKET Version=""2.0"">
<METADATA>
<FIELDS>
<FIELD attrname=""SELECTED"" fieldtype=""boolean""/>
<FIELD attrname=""EMPLOYEENO"" fieldtype=""string"" WIDTH=""10""/>
<FIELD attrname=""NAME"" fieldtype=""string"" WIDTH=""255""/>
<FIELD attrname=""PASSWORD"" fieldtype=""string"" WIDTH=""255""/>
<FIELD attrname=""CARDNO"" fieldtype=""string"" WIDTH=""255""/>
<FIELD attrname=""COMPSTATUS"" fieldtype=""string"" WIDTH=""1""/></FIELDS>
</METADATA>
<ROWDATA>");
                }

                // This one client and its credentials are reused for the user page requests and
                // for every per-user card request.
                WebClient client = new WebClient();
                client.Credentials = new NetworkCredential(UserName, Password);
                string url = @"http://" + IpAddress + ":" + Port.ToString() + @"/ISAPI/AccessControl/UserInfo/Search?format=json";
                // The first page starts at position 0 with at most 30 results. Later pages reuse
                // the same searchID and move the position forward.
                string data = @"{
""UserInfoSearchCond"": {
""searchID"": ""1"",
""searchResultPosition"": 0,
""maxResults"": 30
}
}";


                // The two-argument UploadString sends a POST. An HTTP error status surfaces as a
                // WebException, which lands in the catch below.
                string rData = client.UploadString(url, data);
                EmployeesList employeesList = JsonConvert.DeserializeObject<EmployeesList>(rData);

                bool isMatches = true;

                // The loop ends when a page reports no matches or when the paging check below
                // finds nothing more to ask for. The single & evaluates both sides, which are
                // side-effect free.
                while (employeesList.UserInfoSearch.numOfMatches > 0 & isMatches)
                {
                    foreach (var per in employeesList.UserInfoSearch.UserInfo )
                    {
                        // Each user costs one extra request. JsonString quotes and escapes the
                        // employee number for the body.
                        string cardUrl = @"http://" + IpAddress + ":" + Port.ToString() + @"/ISAPI/AccessControl/CardInfo/Search?format=json";
                        string cardData = @"{
""CardInfoSearchCond"": {
""searchID"": ""test"",
""searchResultPosition"": 0,
""maxResults"": 30,
""EmployeeNoList"": [
{
""employeeNo"": " + JsonString(per.employeeNo) + @"
}]}}";


                        rData = client.UploadString(cardUrl, cardData);
                        CardSearch cardSearch = JsonConvert.DeserializeObject<CardSearch>(rData);
                        string CardNo = "";
                        // Only the first returned card is kept. A user with no cards gets an empty
                        // CARDNO attribute.
                        if (cardSearch.CardInfoSearch.totalMatches > 0)
                        {
                            CardNo = cardSearch.CardInfoSearch.CardInfo[0].cardNo.ToString();
                        }

                       
                        // The file is reopened in append mode for each row, so every row is
                        // flushed to disk as soon as it is written.
                        using (StreamWriter sw = new StreamWriter(XMLFileName, true, System.Text.Encoding.UTF8))
                        {
                            // NAME and PASSWORD pass through SecurityElement.Escape so quotes and
                            // angle brackets stay valid inside attributes. SELECTED is always
                            // False and COMPSTATUS is always empty.
                            sw.WriteLine("<ROW SELECTED=\"False\" EMPLOYEENO=\"" + per.employeeNo + "\" " +
                                "NAME=\"" + System.Security.SecurityElement.Escape(per.name) + "\" " +
                                "PASSWORD=\"" + System.Security.SecurityElement.Escape(per.password) + "\" " +
                                "CARDNO=\"" + CardNo + "\" " +
                                "COMPSTATUS=\"\" />");
                        }
                        // RowIndex counts rows written across all pages and becomes the next
                        // searchResultPosition.
                        RowIndex++;
                    }

                    // Worked example with totalMatches 45. Page one returns 30, and 30 < 45, so
                    // the next request starts at 30. Page two returns 15, and 15 < 45, so another
                    // request starts at 45. If the device reports 0 matches there, the while
                    // condition ends the loop.
                    if (employeesList.UserInfoSearch.numOfMatches < employeesList.UserInfoSearch.totalMatches)
                    {
                        data = @"{
""UserInfoSearchCond"": {
""searchID"": ""1"",
""searchResultPosition"": " + RowIndex.ToString() + @",
""maxResults"": 30
}
}";


                        rData = client.UploadString(url, data);
                        employeesList = JsonConvert.DeserializeObject<EmployeesList>(rData);
                        isMatches = true;
                    }
                    else { isMatches = false; }
                }

                // Closing tags are written only when the loop finishes without throwing.
                using (StreamWriter sw = File.AppendText(XMLFileName))
                {
                    sw.WriteLine("</ROWDATA>\r\n" +
                        "</DATAPACKET>");

                }

            }
            catch (Exception ex)
            {
                // Any exception, including file, network or JSON errors, is reported as "1;"
                // followed by its message.
                return "1;" + ex.Message;
            }
            return "0;Ok";
        }


        /// <summary>
        /// Removes one user by employee number through the ISAPI delete endpoint. "0;" is followed
        /// by the device's subStatusCode. Because a non-exception reply always takes the "0;" form,
        /// the caller has to check that code to know whether the delete took effect.
        /// </summary>
        public string DeleteEmployee(string IpAddress,   uint Port, string UserName,   string Password,   string EmployeeNo)
        {

            try
            {
                WebClient client = new WebClient();
                client.Credentials = new NetworkCredential(UserName, Password);
                string url = @"http://" + IpAddress + ":" + Port.ToString() + @"/ISAPI/AccessControl/UserInfo/Delete?format=json";
                // The list holds exactly one employeeNo, which goes through JsonString so that
                // quotes in it cannot break the body.
                string data = @"{
""UserInfoDelCond"": {
""EmployeeNoList"": [
{
""employeeNo"": " + JsonString(EmployeeNo) + @"
}]}}";



                // The delete endpoint is called with PUT, not the POST used by the search calls.
                string rData = client.UploadString(url, "PUT", data);
                Root rm = JsonConvert.DeserializeObject<Root>(rData);

                return     "0;" + rm.subStatusCode;
            }
            catch (Exception ex)
            {
                return    "1;" + ex.Message;
            }
        }
          
        /// <summary>
        /// Creates or updates a user over HTTP, then either removes the user's first card (when
        /// CardNo is null or empty) or binds CardNo to the user. The status returned is the
        /// subStatusCode of the last response parsed. That is the card step's response when one
        /// ran, and the user step's response otherwise.
        /// </summary>
        public string AppendEmployee(string IpAddress, uint Port, string UserName, string Password, string EmployeeNo, string Name, string UserPassword, string CardNo)
        {

            try
            {
                WebClient client = new WebClient();
                client.Credentials = new NetworkCredential(UserName, Password);
                string url = @"http://" + IpAddress + ":" + Port.ToString() + @"/ISAPI/AccessControl/UserInfo/SetUp?format=json";
                // Apart from employeeNo, name and password, every field is fixed: user type,
                // validity window, door right and right plan. Every user set up here gets the same
                // access settings.
                string data = @"{
""UserInfo"": {
""employeeNo"": " + JsonString(EmployeeNo) + @",
""deleteUser"": false,
""name"": " + JsonString(Name) + @",
""userType"": ""normal"",
""Valid"": {
""enable"": true,
""beginTime"": ""2000-01-01T00:00:00"",
""endTime"": ""2037-12-31T23:59:59""
},
""password"": " + JsonString(UserPassword) + @",
""doorRight"": ""1"",
""RightPlan"": [
{
""doorNo"": 1,
""planTemplateNo"": ""1""
}]}}";


                // The user step's subStatusCode is not checked. Only an exception stops the card
                // step that follows.
                string rData = client.UploadString(url, "PUT", data);
                Root rm = JsonConvert.DeserializeObject<Root>(rData);

                // An empty CardNo is treated as a request to strip the user's card, not as a
                // request to leave cards unchanged.
                if (string.IsNullOrEmpty(CardNo))
                {
                    url = @"http://" + IpAddress + ":" + Port.ToString() + @"/ISAPI/AccessControl/CardInfo/Search?format=json";
                    data = @"{
""CardInfoSearchCond"": {
""searchID"": ""Galrenia"",
""searchResultPosition"": 0,
""maxResults"": 30,
""EmployeeNoList"": [
{
""employeeNo"": " + JsonString(EmployeeNo) + @"
}]}}";

                    // The search uses an explicit POST and a searchID different from the one in
                    // GetAllPerList. Only the first page of up to 30 cards is requested.
                    rData = client.UploadString(url, "POST", data);
                    Modules.CardInfoSearchMod.Root cardInfo = JsonConvert.DeserializeObject<Modules.CardInfoSearchMod.Root>(rData);
                    // With no cards found, nothing is deleted, and rm still holds the user step's
                    // response.
                    if (cardInfo.CardInfoSearch.totalMatches > 0)
                    {
                        // Only the first card found is removed, using its own cardNo echoed back
                        // with deleteCard set to true. Further cards stay bound to the user.
                        data = @"{
""CardInfo"": {
""employeeNo"": " + JsonString(EmployeeNo) + @",
""cardNo"": " + JsonString(cardInfo.CardInfoSearch.CardInfo[0].cardNo) + @",
""cardType"": ""normalCard""
,""deleteCard"": true}}";

                        url = @"http://" + IpAddress + ":" + Port.ToString() + @"/ISAPI/AccessControl/CardInfo/SetUp?format=json";

                     rData = client.UploadString(url, "PUT", data);
                        rm = JsonConvert.DeserializeObject<Root>(rData);
                    }
                }
                else
                {

                    // The card record is set with the caller's CardNo and a normal card type. No
                    // deleteCard flag is sent here.
                    data = @"{
""CardInfo"": {
""employeeNo"": " + JsonString(EmployeeNo) + @",
""cardNo"": " + JsonString(CardNo) + @",
""cardType"": ""normalCard""
}}";

                    url = @"http://" + IpAddress + ":" + Port.ToString() + @"/ISAPI/AccessControl/CardInfo/SetUp?format=json";

                    rData = client.UploadString(url, "PUT", data);
                    rm = JsonConvert.DeserializeObject<Root>(rData);

                }
                // rm comes from the most recent PUT, so the user step's status is lost whenever a
                // card step ran.
                return "0;" + rm.subStatusCode;
            }
            catch (Exception ex)
            {
                return "1;" + ex.Message;
            }
        }

        /// <summary>
        /// Reads every card record through CHCNetSDK and writes one XML row per record, in the same
        /// layout as GetAllPerList. The PASSWORD attribute is always empty here. The output file is
        /// touched only after login and session start succeed, so earlier failures leave any
        /// previous file in place.
        /// </summary>
        public string GetAllPerListDLL(string IpAddress,   ushort Port, string UserName,   string Password,   string XMLFileName)
        {
            int lFindHandle = -1;

            string retVal = "0;OK";

            try
            {
                // NET_DVR_Init runs on every call, before the login structures are filled.
                CHCNetSDK.NET_DVR_Init();


                CHCNetSDK.NET_DVR_USER_LOGIN_INFO m_strLoginInfo = new CHCNetSDK.NET_DVR_USER_LOGIN_INFO();
                CHCNetSDK.NET_DVR_DEVICEINFO_V40 m_strDevInfo = new CHCNetSDK.NET_DVR_DEVICEINFO_V40();
                // sSerialNumber is allocated to SERIALNO_LEN before the structure is passed by ref
                // to the native login.
                m_strDevInfo.struDeviceV30.sSerialNumber = new byte[CHCNetSDK.SERIALNO_LEN];
                m_strLoginInfo.sDeviceAddress = IpAddress;
                m_strLoginInfo.sUserName = UserName;
                m_strLoginInfo.sPassword = Password;
                m_strLoginInfo.wPort = Port;
                int userId = -1;
              
                 // A negative userId means the login failed. Later SDK calls take this id, and
                 // Logout_V30 releases it.
                 userId = CHCNetSDK.NET_DVR_Login_V40(ref m_strLoginInfo, ref m_strDevInfo);
                 

                // Error codes 1 and 153 each get their own message. When bySupportLock is 1, the
                // message adds byRetryLoginTime or dwSurplusLockTime from the device info. Any
                // other code gets one generic message. These paths return before any buffer is
                // allocated, so nothing needs freeing.
                if (userId < 0)
                {
                    uint iLastErr = CHCNetSDK.NET_DVR_GetLastError();
                    if (iLastErr == 1)
                    {
                        if (1 == m_strDevInfo.bySupportLock)
                        {
                            return "1;" + string.Format("Kullanıcı adı veya şifre hatalı. Kalan deneme: {0}", m_strDevInfo.byRetryLoginTime);
                        }
                        else
                        {
                            return "1;Kullanıcı adı veya şifre hatalı.";
                        }
                    }
                    else if (iLastErr == 153)
                    {
                        if (1 == m_strDevInfo.bySupportLock)
                        {
                            return "1;" + string.Format("Kullanıcı hesabı kilitli, Bekleme süresi: {0}", m_strDevInfo.dwSurplusLockTime);
                        }
                        return "1;Kullanıcı hesabı kilitli.";
                    }
                    else
                    {
                        return "1;Terminal ile bağlantı kurulamadı.";

                    }
                }

                if (lFindHandle != -1)
                {
                    if (CHCNetSDK.NET_DVR_StopRemoteConfig(lFindHandle))
                    {
                        lFindHandle = -1;
                    }
                }

                CHCNetSDK.NET_DVR_CARD_COND struCardCond = new CHCNetSDK.NET_DVR_CARD_COND();
                struCardCond.Init();
                struCardCond.dwSize = (uint)Marshal.SizeOf(struCardCond);
                // dwCardNum is set to 0xFFFFFFFF, the largest uint value.
                struCardCond.dwCardNum = 0xFFFFFFFF;

                // The condition is copied into unmanaged memory sized by Marshal.SizeOf. Each
                // AllocHGlobal below has a matching FreeHGlobal on the early-return path and at
                // the end.
                IntPtr ptrCardCond = Marshal.AllocHGlobal((int)struCardCond.dwSize);
                Marshal.StructureToPtr(struCardCond, ptrCardCond, false);



                // This buffer receives each record from the device. After every exchange it is
                // read back into struCardRecord.
                CHCNetSDK.NET_DVR_CARD_RECORD struCardRecord = new CHCNetSDK.NET_DVR_CARD_RECORD();
                struCardRecord.Init();
                struCardRecord.dwSize = (uint)Marshal.SizeOf(struCardRecord);


                // The query sends an empty card number, so both copy loops run zero times and
                // byCardNo keeps whatever Init set.
                byte[] byCardNoArray = new byte[CHCNetSDK.ACS_CARD_NO_LEN];
                byCardNoArray = System.Text.Encoding.UTF8.GetBytes("");

                for (int i = 0; i < byCardNoArray.Length; i++)
                {
                    struCardRecord.byCardNo[i] = byCardNoArray[i];
                }

                IntPtr ptrCard = Marshal.AllocHGlobal((int)struCardRecord.dwSize);
                Marshal.StructureToPtr(struCardRecord, ptrCard, false);


                CHCNetSDK.NET_DVR_CARD_SEND_DATA struCardSendData = new CHCNetSDK.NET_DVR_CARD_SEND_DATA();
                struCardSendData.Init();
                struCardSendData.dwSize = (uint)Marshal.SizeOf(struCardSendData);
                for (int i = 0; i < byCardNoArray.Length; i++)
                {
                    struCardSendData.byCardNo[i] = byCardNoArray[i];
                }
                IntPtr ptrSendData = Marshal.AllocHGlobal((int)struCardSendData.dwSize);
                Marshal.StructureToPtr(struCardSendData, ptrSendData, false);




                // The session handle stays valid until StopRemoteConfig. On a negative handle, the
                // three buffers are freed before returning the SDK's last error code.
                lFindHandle = CHCNetSDK.NET_DVR_StartRemoteConfig(userId, CHCNetSDK.NET_DVR_GET_CARD, ptrCardCond, (int)struCardCond.dwSize, null, IntPtr.Zero);
                if (lFindHandle < 0)
                {
                    Marshal.FreeHGlobal(ptrCardCond);
                    Marshal.FreeHGlobal(ptrCard);
                    Marshal.FreeHGlobal(ptrSendData);
                    return "1;NET_DVR_GET_CARD error: " + CHCNetSDK.NET_DVR_GetLastError().ToString();
                }
                int dwState = 1000;
                uint dwOutBuffSize = 0;

                // The old file is replaced only now, after the session has started.
                File.Delete(XMLFileName); 

                using (StreamWriter sw = new StreamWriter(XMLFileName, false, System.Text.Encoding.UTF8))
                {
                    sw.WriteLine(@"<?xml version=""1.0"" standalone=""yes""?>  
<DATAPACKET Version=""2.0"">
<METADATA>
<FIELDS>
<FIELD attrname=""SELECTED"" fieldtype=""boolean""/>
<FIELD attrname=""EMPLOYEENO"" fieldtype=""string"" WIDTH=""10""/>
<FIELD attrname=""NAME"" fieldtype=""string"" WIDTH=""255""/>
<FIELD attrname=""PASSWORD"" fieldtype=""string"" WIDTH=""255""/>
<FIELD attrname=""CARDNO"" fieldtype=""string"" WIDTH=""255""/>
<FIELD attrname=""COMPSTATUS"" fieldtype=""string"" WIDTH=""1""/></FIELDS>
</METADATA>
<ROWDATA>");
                }
                // Each call yields one state. The loop ends only on FINISH, on 1004, or on an
                // unrecognised state.
                while (true)
                {
                    dwState = CHCNetSDK.NET_DVR_SendWithRecvRemoteConfig(lFindHandle, ptrSendData, struCardSendData.dwSize, ptrCard, struCardRecord.dwSize, ref dwOutBuffSize);
                    // The reply is copied back from unmanaged memory before the state is checked,
                    // so the SUCCESS branch sees the current record.
                    struCardRecord = (CHCNetSDK.NET_DVR_CARD_RECORD)Marshal.PtrToStructure(ptrCard, typeof(CHCNetSDK.NET_DVR_CARD_RECORD));

                    // The device is not ready yet, so the loop waits 10 ms and asks again.
                    if (dwState == CHCNetSDK.NET_SDK_GET_NEXT_STATUS_NEED_WAIT)
                    {
                        System.Threading.Thread.Sleep(10);
                        continue;
                    }
                    else if (dwState == CHCNetSDK.NET_SDK_GET_NEXT_STATUS_FAILED)
                    {
                        // A failed record is skipped without a pause or a recorded error, and the
                        // loop asks for the next one.
                        continue;
                    }
                    else if (dwState == CHCNetSDK.NET_SDK_GET_NEXT_STATUS_SUCCESS)
                    {
                        using (StreamWriter sw = new StreamWriter(XMLFileName, true, System.Text.Encoding.UTF8))
                        {
                            // Name and card number are fixed-size byte arrays decoded with
                            // Encoding.Default and stripped of trailing NUL padding. Only the name
                            // is escaped for XML.
                            sw.WriteLine("<ROW SELECTED=\"False\" EMPLOYEENO=\"" + struCardRecord.dwEmployeeNo + "\" " +
                                "NAME=\"" + System.Security.SecurityElement.Escape(System.Text.Encoding.Default.GetString(struCardRecord.byName).TrimEnd('\0')) + "\" " +
                                "PASSWORD=\"" + "\" " +
                                "CARDNO=\"" + System.Text.Encoding.Default.GetString(struCardRecord.byCardNo).TrimEnd('\0') + "\" " +
                                "COMPSTATUS=\"" + "\" />");

                        }
                    }
                    else if (dwState == CHCNetSDK.NET_SDK_GET_NEXT_STATUS_FINISH)
                    {
                        break;
                    }
                    else if (dwState == 1004)
                    {
                        // State 1004 ends the loop with an error. The rows written so far stay in
                        // the file.
                        retVal = "1;NET_DVR_GET_CARD exception error: " + CHCNetSDK.NET_DVR_GetLastError().ToString();
                        break;
                    }
                    else
                    {
                        retVal = "1;unknown status error: " + CHCNetSDK.NET_DVR_GetLastError().ToString();
                        break;
                    }
                }
                // The closing tags are written even after an error break, so the file is
                // well-formed but may hold only part of the list.
                using (StreamWriter sw = File.AppendText(XMLFileName))
                {
                    sw.WriteLine(@"</ROWDATA>
</DATAPACKET>");

                }
                // The session is stopped and the user logged out before the unmanaged buffers are
                // released.
                CHCNetSDK.NET_DVR_StopRemoteConfig(lFindHandle);
                lFindHandle = -1;
                CHCNetSDK.NET_DVR_Logout_V30(userId);

                Marshal.FreeHGlobal(ptrSendData);
                Marshal.FreeHGlobal(ptrCard);
                Marshal.FreeHGlobal(ptrCardCond);
                return retVal;
            }
            catch (Exception ex)
            {
                return "1;" + ex.Message;
            }
        }
        /// <summary>
        /// Deletes one card, identified by CardNo, through a CHCNetSDK remote-config session, using
        /// the same login and error mapping as GetAllPerListDLL. The result reflects the states
        /// seen during the exchange rather than a status read from the device's reply buffer.
        /// </summary>
        public string DeleteEmployeeDLL(string IpAddress,   ushort Port, string UserName,   string Password,   string CardNo)
        {
            int lFindHandle = -1;
            int lFindHandle2 = -1;
            string retVal = "0;OK";

            try
            {
                CHCNetSDK.NET_DVR_Init();
                 CHCNetSDK.NET_DVR_USER_LOGIN_INFO m_strLoginInfo = new CHCNetSDK.NET_DVR_USER_LOGIN_INFO();
              
                CHCNetSDK.NET_DVR_DEVICEINFO_V40 m_strDevInfo = new CHCNetSDK.NET_DVR_DEVICEINFO_V40();
                m_strDevInfo.struDeviceV30.sSerialNumber = new byte[CHCNetSDK.SERIALNO_LEN];
                m_strLoginInfo.sDeviceAddress = IpAddress;
               m_strLoginInfo.sUserName = UserName;
               m_strLoginInfo.sPassword = Password;
              m_strLoginInfo.wPort = Port;

                int userId = -1;
                userId = CHCNetSDK.NET_DVR_Login_V40(ref m_strLoginInfo, ref m_strDevInfo);
                if (userId < 0)
                {
                    uint iLastErr = CHCNetSDK.NET_DVR_GetLastError();
                    if (iLastErr == 1)
                    {
                        if (1 == m_strDevInfo.bySupportLock)
                        {
                            return "1;" + string.Format("Kullanıcı adı veya şifre hatalı. Kalan deneme: {0}", m_strDevInfo.byRetryLoginTime);
                        }
                        else
                        {
                            return "1;Kullanıcı adı veya şifre hatalı.";
                        }
                    }
                    else if (iLastErr == 153)
                    {
                        if (1 == m_strDevInfo.bySupportLock)
                        {
                            return "1;" + string.Format("Kullanıcı hesabı kilitli, Bekleme süresi: {0}", m_strDevInfo.dwSurplusLockTime);
                        }
                        return "1;Kullanıcı hesabı kilitli.";
                    }
                    else
                    {
                        return "1;Terminal ile bağlantı kurulamadı.";

                    }
                }

                if (lFindHandle2 != -1)
                {
                    if (CHCNetSDK.NET_DVR_StopRemoteConfig(lFindHandle2))
                    {
                        lFindHandle2 = -1;
                    }
                }

                CHCNetSDK.NET_DVR_CARD_COND struCardCond = new CHCNetSDK.NET_DVR_CARD_COND();
                struCardCond.Init();
                struCardCond.dwSize = (uint)Marshal.SizeOf(struCardCond);
                // dwCardNum is 1, and the loop sends the same single card record.
                struCardCond.dwCardNum = 1;
                IntPtr ptrCardCond = Marshal.AllocHGlobal((int)struCardCond.dwSize);
                Marshal.StructureToPtr(struCardCond, ptrCardCond, false);

                CHCNetSDK.NET_DVR_CARD_SEND_DATA struCardSendData = new CHCNetSDK.NET_DVR_CARD_SEND_DATA();
                struCardSendData.Init();

                struCardSendData.dwSize = (uint)Marshal.SizeOf(struCardSendData);
                byte[] byCardNoArray = new byte[CHCNetSDK.ACS_CARD_NO_LEN];

                // CardNo is encoded as UTF-8. If it needs more bytes than byCardNo holds, the copy
                // throws and the catch returns "1;" with the message.
                byCardNoArray = System.Text.Encoding.UTF8.GetBytes(CardNo);

                for (int i = 0; i < byCardNoArray.Length; i++)
                {
                    struCardSendData.byCardNo[i] = byCardNoArray[i];
                }
                IntPtr ptrSendData = Marshal.AllocHGlobal((int)struCardSendData.dwSize);
                Marshal.StructureToPtr(struCardSendData, ptrSendData, false);

                // This status buffer receives the device's reply. This method never reads it back.
                CHCNetSDK.NET_DVR_CARD_STATUS struCardStatus = new CHCNetSDK.NET_DVR_CARD_STATUS();
                struCardStatus.Init();
                struCardStatus.dwSize = (uint)Marshal.SizeOf(struCardStatus);

                IntPtr ptrStatus = Marshal.AllocHGlobal((int)struCardStatus.dwSize);
                Marshal.StructureToPtr(struCardStatus, ptrStatus, false);


                // On a negative handle, the three buffers are freed before the error is returned.
                lFindHandle = CHCNetSDK.NET_DVR_StartRemoteConfig(userId, CHCNetSDK.NET_DVR_DEL_CARD, ptrCardCond, (int)struCardCond.dwSize, null, IntPtr.Zero);
                if (lFindHandle < 0)
                {
                    Marshal.FreeHGlobal(ptrCardCond);
                    Marshal.FreeHGlobal(ptrSendData);
                    Marshal.FreeHGlobal(ptrStatus);
                    return "1;NET_DVR_DEL_CARD error:" + CHCNetSDK.NET_DVR_GetLastError().ToString();
                }

                int dwState = 1000;
                uint dwOutBuffSize = 0;

                while (true)
                {
                    // The same send buffer is passed on every pass, including retries after
                    // NEED_WAIT.
                    dwState = CHCNetSDK.NET_DVR_SendWithRecvRemoteConfig(lFindHandle, ptrSendData, struCardSendData.dwSize, ptrStatus, struCardStatus.dwSize, ref dwOutBuffSize);

                    if (dwState == CHCNetSDK.NET_SDK_GET_NEXT_STATUS_NEED_WAIT)
                    {
                        System.Threading.Thread.Sleep(10);
                        continue;
                    }
                    else if (dwState == CHCNetSDK.NET_SDK_GET_NEXT_STATUS_FAILED)
                    {
                        // A failed state records an error but keeps looping, so a later SUCCESS
                        // can replace it.
                        retVal = "1;NET_DVR_DEL_CARD fail error: " + CHCNetSDK.NET_DVR_GetLastError().ToString();
                        continue;
                    }
                    else if (dwState == CHCNetSDK.NET_SDK_GET_NEXT_STATUS_SUCCESS)
                    {
                        retVal = "0;NET_DVR_DEL_CARD success";
                    }
                    else if (dwState == CHCNetSDK.NET_SDK_GET_NEXT_STATUS_FINISH)
                    {
                        // FINISH keeps any "1;" result already stored. Worked example: FAILED then
                        // FINISH returns the fail message; FAILED, SUCCESS, FINISH returns
                        // "0;NET_DVR_DEL_CARD finish".
                        retVal = retVal.StartsWith("1;") ? retVal : "0;NET_DVR_DEL_CARD finish";
                        break;
                    }
                    else if (dwState == 1004)
                    {
                        retVal = "1;NET_DVR_DEL_CARD exception error: " + CHCNetSDK.NET_DVR_GetLastError().ToString();
                        break;
                    }
                    else
                    {
                        retVal = "1;unknown status error: " + CHCNetSDK.NET_DVR_GetLastError().ToString();
                        break;
                    }
                }
                // Cleanup order matches the other SDK methods: stop the session, log out, then
                // free the buffers.
                CHCNetSDK.NET_DVR_StopRemoteConfig(lFindHandle);
                lFindHandle = -1;
                CHCNetSDK.NET_DVR_Logout_V30(userId);

                Marshal.FreeHGlobal(ptrSendData);
                Marshal.FreeHGlobal(ptrStatus);
                Marshal.FreeHGlobal(ptrCardCond);
                return retVal;
            }
            catch (Exception ex)
            {
                return "1;" + ex.Message;
            }
        }

        /// <summary>
        /// Adds one card with the given name and CardNo through a CHCNetSDK remote-config session,
        /// with fixed rights and a fixed validity window. dwEmployeeNo is set to 0. Unlike
        /// DeleteEmployeeDLL, this method reads the device's status reply and reports its
        /// dwErrorCode.
        /// </summary>
        public string AppendEmployeeDLL(string IpAddress,   ushort Port, string UserName,   string Password,    string Name, string CardNo)
        {
            int lFindHandle = -1;
            string retVal = "0;OK";

            try
            {
                CHCNetSDK.NET_DVR_Init();


                CHCNetSDK.NET_DVR_USER_LOGIN_INFO m_strLoginInfo = new CHCNetSDK.NET_DVR_USER_LOGIN_INFO();
                CHCNetSDK.NET_DVR_DEVICEINFO_V40 m_strDevInfo = new CHCNetSDK.NET_DVR_DEVICEINFO_V40();
                m_strDevInfo.struDeviceV30.sSerialNumber = new byte[CHCNetSDK.SERIALNO_LEN];
                m_strLoginInfo.sDeviceAddress = IpAddress;
                m_strLoginInfo.sUserName = UserName;
                m_strLoginInfo.sPassword = Password;
                m_strLoginInfo.wPort = Port;
                int userId = -1;

                userId = CHCNetSDK.NET_DVR_Login_V40(ref m_strLoginInfo, ref m_strDevInfo);

                if (userId < 0)
                {
                    uint iLastErr = CHCNetSDK.NET_DVR_GetLastError();
                    if (iLastErr == 1)
                    {
                        if (1 == m_strDevInfo.bySupportLock)
                        {
                            return "1;" + string.Format("Kullanıcı adı veya şifre hatalı. Kalan deneme: {0}", m_strDevInfo.byRetryLoginTime);
                        }
                        else
                        {
                            return "1;Kullanıcı adı veya şifre hatalı.";
                        }
                    }
                    else if (iLastErr == 153)
                    {
                        if (1 == m_strDevInfo.bySupportLock)
                        {
                            return "1;" + string.Format("Kullanıcı hesabı kilitli, Bekleme süresi: {0}", m_strDevInfo.dwSurplusLockTime);
                        }
                        return "1;Kullanıcı hesabı kilitli.";
                    }
                    else
                    {
                        return "1;Terminal ile bağlantı kurulamadı.";

                    }
                }
                if (lFindHandle != -1)
                {
                    if (CHCNetSDK.NET_DVR_StopRemoteConfig(lFindHandle))
                    {
                        lFindHandle = -1;
                    }
                }

                CHCNetSDK.NET_DVR_CARD_COND struCardCond = new CHCNetSDK.NET_DVR_CARD_COND();
                struCardCond.Init();
                struCardCond.dwSize = (uint)Marshal.SizeOf(struCardCond);
                struCardCond.dwCardNum = 1;
                IntPtr ptrCardCond = Marshal.AllocHGlobal((int)struCardCond.dwSize);
                Marshal.StructureToPtr(struCardCond, ptrCardCond, false);

                // The session starts before the card record is built. On failure, only ptrCardCond
                // exists yet, so only that buffer is freed.
                lFindHandle = CHCNetSDK.NET_DVR_StartRemoteConfig(userId, CHCNetSDK.NET_DVR_SET_CARD, ptrCardCond, (int)struCardCond.dwSize, null, IntPtr.Zero);
                if (lFindHandle < 0)
                {
                    Marshal.FreeHGlobal(ptrCardCond);
                    return "1;NET_DVR_SET_CARD error:" + CHCNetSDK.NET_DVR_GetLastError().ToString();
                }

                CHCNetSDK.NET_DVR_CARD_RECORD struCardRecord = new CHCNetSDK.NET_DVR_CARD_RECORD();
                struCardRecord.Init();
                struCardRecord.dwSize = (uint)Marshal.SizeOf(struCardRecord);
                // The card type, rights plan, door right and validity below are the same for every
                // card added here.
                struCardRecord.byCardType = 1;

                byte[] byCardNoArray = new byte[CHCNetSDK.ACS_CARD_NO_LEN];
                byCardNoArray = System.Text.Encoding.UTF8.GetBytes(CardNo);

                for (int i = 0; i < byCardNoArray.Length; i++)
                {
                    struCardRecord.byCardNo[i] = byCardNoArray[i];
                }
                // Both TryParse calls parse constant strings, so they always succeed. They set
                // plan 1 and employee number 0.
                UInt16.TryParse("1", out struCardRecord.wCardRightPlan[0]);
                UInt32.TryParse("0", out struCardRecord.dwEmployeeNo);
                byte[] byNameArray = new byte[CHCNetSDK.NAME_LEN];
                // The name is encoded with Encoding.Default. A name longer than byName throws
                // during the copy, which the catch turns into "1;".
                byNameArray = System.Text.Encoding.Default.GetBytes(Name);
                for (int i = 0; i < byNameArray.Length; i++)
                {
                    struCardRecord.byName[i] = byNameArray[i];
                }


                // The validity window is enabled with fixed begin and end times that do not depend
                // on any argument.
                struCardRecord.struValid.byEnable = 1;
                struCardRecord.struValid.struBeginTime.wYear = 2000;
                struCardRecord.struValid.struBeginTime.byMonth = 1;
                struCardRecord.struValid.struBeginTime.byDay = 1;
                struCardRecord.struValid.struBeginTime.byHour = 11;
                struCardRecord.struValid.struBeginTime.byMinute = 11;
                struCardRecord.struValid.struBeginTime.bySecond = 11;
                struCardRecord.struValid.struEndTime.wYear = 2030;
                struCardRecord.struValid.struEndTime.byMonth = 1;
                struCardRecord.struValid.struEndTime.byDay = 1;
                struCardRecord.struValid.struEndTime.byHour = 11;
                struCardRecord.struValid.struEndTime.byMinute = 11;
                struCardRecord.struValid.struEndTime.bySecond = 11;
                struCardRecord.byDoorRight[0] = 1;
                struCardRecord.wCardRightPlan[0] = 1;

                // The record is copied into unmanaged memory only after all its fields are set.
                // Changes made to struCardRecord after this line would not reach the device.
                IntPtr ptrCard = Marshal.AllocHGlobal((int)struCardRecord.dwSize);
                Marshal.StructureToPtr(struCardRecord, ptrCard, false);

                CHCNetSDK.NET_DVR_CARD_STATUS struCardStatus = new CHCNetSDK.NET_DVR_CARD_STATUS();
                struCardStatus.Init();
                struCardStatus.dwSize = (uint)Marshal.SizeOf(struCardStatus);

                IntPtr ptrStatus = Marshal.AllocHGlobal((int)struCardStatus.dwSize);
                Marshal.StructureToPtr(struCardStatus, ptrStatus, false);

                int dwState = 1000;
                uint dwOutBuffSize = 0;
                while (true)
                {
                    dwState = CHCNetSDK.NET_DVR_SendWithRecvRemoteConfig(lFindHandle, ptrCard, struCardRecord.dwSize, ptrStatus, struCardStatus.dwSize, ref dwOutBuffSize);
                    // The status is read back on every pass so that the SUCCESS branch can inspect
                    // dwErrorCode.
                    struCardStatus = (CHCNetSDK.NET_DVR_CARD_STATUS)Marshal.PtrToStructure(ptrStatus, typeof(CHCNetSDK.NET_DVR_CARD_STATUS));

                    if (dwState == CHCNetSDK.NET_SDK_GET_NEXT_STATUS_NEED_WAIT)
                    {
                        System.Threading.Thread.Sleep(10);
                        continue;
                    }
                    else if (dwState == CHCNetSDK.NET_SDK_GET_NEXT_STATUS_FAILED)
                    {
                        retVal = "1;NET_DVR_SET_CARD fail error: " + CHCNetSDK.NET_DVR_GetLastError().ToString();
                        continue;
                    }
                    else if (dwState == CHCNetSDK.NET_SDK_GET_NEXT_STATUS_SUCCESS)
                    {
                        // A SUCCESS state can still carry a nonzero dwErrorCode from the device.
                        // That case is reported with a "1;" prefix.
                        if (struCardStatus.dwErrorCode != 0)
                        {
                            retVal = "1;NET_DVR_SET_CARD success but error Code:" + struCardStatus.dwErrorCode.ToString();
                        }
                        else
                        {
                            retVal = "0;NET_DVR_SET_CARD success";
                        }
                    }
                    else if (dwState == CHCNetSDK.NET_SDK_GET_NEXT_STATUS_FINISH)
                    {
                        // As in DeleteEmployeeDLL, FINISH keeps an earlier "1;" result. A clean
                        // SUCCESS followed by FINISH gives "0;NET_DVR_SET_CARD finish".
                        retVal = retVal.StartsWith("1;") ? retVal : "0;NET_DVR_SET_CARD finish";
                        break;
                    }
                    else if (dwState == 1004)
                    {
                        retVal = "1;NET_DVR_SET_CARD exception error: " + CHCNetSDK.NET_DVR_GetLastError().ToString();
                        break;
                    }
                    else
                    {
                        retVal = "1;unknown status error: " + CHCNetSDK.NET_DVR_GetLastError().ToString();
                        break;
                    }
                }
                CHCNetSDK.NET_DVR_StopRemoteConfig(lFindHandle);
                lFindHandle = -1;
                CHCNetSDK.NET_DVR_Logout_V30(userId);

                Marshal.FreeHGlobal(ptrCard);
                Marshal.FreeHGlobal(ptrStatus);
                Marshal.FreeHGlobal(ptrCardCond);

                return retVal;
            }
            catch (Exception ex)
            {
                return "1;" + ex.Message;
            }


        }

        /// <summary>
        /// Converts any value to its string form, then to a quoted and escaped JSON string literal
        /// for the request bodies. For example, 12 becomes "12", and a name containing a quote gets
        /// that quote backslash-escaped.
        /// </summary>
        private static string JsonString(object value)
        {
            return JsonConvert.ToString(value?.ToString());
        }

    }
}
