// Stands in for an access-control terminal: the ISAPI HTTP JSON endpoints that the library and
// stubs/CHCNetSDK.cs call, on 127.0.0.1, over users, cards and access events kept in memory and
// loaded from a data file. Every request needs HTTP Basic authentication.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace StandIn
{
    public class EmployeeNo
    {
        [JsonProperty(Required = Required.Always)]
        public string employeeNo;
    }

    public class User : EmployeeNo
    {
        public string name;
        public string password;
    }

    public class Card : EmployeeNo
    {
        [JsonProperty(Required = Required.Always)]
        public string cardNo;
        public string cardType = "normalCard";
        public string name;
        public bool? deleteCard;
    }

    public class Event
    {
        public long serialNo;
        public DateTime time;
        public int major;
        public int minor;
        public string employeeNoString;
        public string cardNo;
        public int deviceNo;
        public int cardReaderNo;
    }

    public class Data
    {
        public List<User> UserInfo = new List<User>();
        public List<Card> CardInfo = new List<Card>();
        /// <summary>
        /// Only the events from the data file are held; none are added when users or cards change,
        /// unlike a real terminal, which logs its own access events.
        /// </summary>
        public List<Event> InfoList = new List<Event>();
    }

    public class SearchCond
    {
        public string searchID;
        [JsonProperty(Required = Required.Always)]
        public int searchResultPosition;
        [JsonProperty(Required = Required.Always)]
        public int maxResults;
    }

    public class AcsEventCond : SearchCond
    {
        [JsonProperty(Required = Required.Always)]
        public int major;
        [JsonProperty(Required = Required.Always)]
        public int minor;
        [JsonProperty(Required = Required.Always)]
        public long beginSerialNo;
        [JsonProperty(Required = Required.Always)]
        public long endSerialNo;
        public DateTime? startTime;
        public DateTime? endTime;
    }

    public class CardInfoSearchCond : SearchCond
    {
        public List<EmployeeNo> EmployeeNoList;
    }

    public class UserInfoDelCond
    {
        [JsonProperty(Required = Required.Always)]
        public List<EmployeeNo> EmployeeNoList;
    }

    public class Terminal
    {
        static readonly JsonSerializerSettings replySettings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
        readonly HttpListener listener = new HttpListener();
        readonly string authorization;
        readonly Data data;

        public Terminal(int port, string user, string password, string dataFile)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
            // The data is read once and changes stay in memory, never written back, so a restart
            // returns to the file's contents; a real terminal keeps its users, cards and events
            // across restarts.
            data = JsonConvert.DeserializeObject<Data>(File.ReadAllText(dataFile));
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Handle(context);
                }
                catch (Exception)
                {
                    // The client hung up, or the terminal stopped, while the reply was written: only this request ends.
                }
            }
        }

        void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            int code = 200;
            object reply;
            if (request.Headers["Authorization"] != authorization)
            {
                context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"terminal\"");
                code = 401;
                reply = Status(4, "Unauthorized", "badAuthorization");
            }
            else
            {
                try
                {
                    reply = Route(request.HttpMethod + " " + request.Url.AbsolutePath, body);
                    if (reply == null)
                    {
                        code = 404;
                        reply = Status(4, "Invalid Operation: " + request.HttpMethod + " " + request.Url.AbsolutePath + " is not served", "notSupport");
                    }
                }
                catch (Exception e)
                {
                    code = 400;
                    reply = Status(6, "Invalid Content: " + e.Message, "badJsonContent");
                }
            }
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply, replySettings));
            context.Response.StatusCode = code;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        object Route(string request, string body)
        {
            switch (request)
            {
                case "POST /ISAPI/AccessControl/AcsEvent":
                    AcsEventCond eventCond = Read<AcsEventCond>(body, "AcsEventCond");
                    return Page("AcsEvent", "InfoList", eventCond, data.InfoList.Where(e =>
                        (eventCond.major == 0 || e.major == eventCond.major) && (eventCond.minor == 0 || e.minor == eventCond.minor) &&
                        e.serialNo >= eventCond.beginSerialNo && e.serialNo <= eventCond.endSerialNo &&
                        (eventCond.startTime == null || e.time >= eventCond.startTime) && (eventCond.endTime == null || e.time <= eventCond.endTime))
                        .OrderBy(e => e.serialNo).ToList());
                case "POST /ISAPI/AccessControl/UserInfo/Search":
                    return Page("UserInfoSearch", "UserInfo", Read<SearchCond>(body, "UserInfoSearchCond"), data.UserInfo);
                case "POST /ISAPI/AccessControl/CardInfo/Search":
                    CardInfoSearchCond cardCond = Read<CardInfoSearchCond>(body, "CardInfoSearchCond");
                    return Page("CardInfoSearch", "CardInfo", cardCond, data.CardInfo.Where(c =>
                        cardCond.EmployeeNoList == null || cardCond.EmployeeNoList.Any(o => o.employeeNo == c.employeeNo)).ToList());
                case "PUT /ISAPI/AccessControl/UserInfo/SetUp":
                    User user = Read<User>(body, "UserInfo");
                    Put(data.UserInfo, user, data.UserInfo.FindIndex(u => u.employeeNo == user.employeeNo));
                    return Status(1, "OK", "ok");
                case "PUT /ISAPI/AccessControl/UserInfo/Delete":
                    List<string> deleted = Read<UserInfoDelCond>(body, "UserInfoDelCond").EmployeeNoList.Select(e => e.employeeNo).ToList();
                    data.UserInfo.RemoveAll(u => deleted.Contains(u.employeeNo));
                    data.CardInfo.RemoveAll(c => deleted.Contains(c.employeeNo));
                    return Status(1, "OK", "ok");
                case "PUT /ISAPI/AccessControl/CardInfo/SetUp":
                    Card card = Read<Card>(body, "CardInfo");
                    if (card.cardNo == "")
                    {
                        throw new ArgumentException("cardNo is empty");
                    }
                    if (card.deleteCard == true)
                    {
                        data.CardInfo.RemoveAll(c => c.cardNo == card.cardNo);
                    }
                    else
                    {
                        Put(data.CardInfo, card, data.CardInfo.FindIndex(c => c.cardNo == card.cardNo));
                    }
                    return Status(1, "OK", "ok");
                default:
                    return null;
            }
        }

        static T Read<T>(string body, string name)
        {
            return JsonConvert.DeserializeObject<Dictionary<string, T>>(body)[name];
        }

        static void Put<T>(List<T> list, T item, int index)
        {
            if (index < 0)
            {
                list.Add(item);
            }
            else
            {
                list[index] = item;
            }
        }

        static object Page<T>(string name, string listName, SearchCond cond, List<T> matches)
        {
            List<T> page = matches.Skip(cond.searchResultPosition).Take(cond.maxResults).ToList();
            string status = page.Count == 0 ? "NO MATCH" : cond.searchResultPosition + page.Count < matches.Count ? "MORE" : "OK";
            return new Dictionary<string, object>
            {
                [name] = new Dictionary<string, object>
                {
                    ["searchID"] = cond.searchID,
                    ["responseStatusStrg"] = status,
                    ["numOfMatches"] = page.Count,
                    ["totalMatches"] = matches.Count,
                    [listName] = page
                }
            };
        }

        static object Status(int statusCode, string statusString, string subStatusCode)
        {
            return new Dictionary<string, object> { ["statusCode"] = statusCode, ["statusString"] = statusString, ["subStatusCode"] = subStatusCode };
        }
    }
}
