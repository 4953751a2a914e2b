using System;
using System.IO;
using GetACSEvent;
using Xunit;

namespace ObreTia.Tests
{
    public class SdkJobTests
    {
        const string Host = "127.0.0.1";
        const string User = TestTerminal.User;
        const string Password = TestTerminal.Password;

        [Fact]
        public void GetAccessLogsDLL_AppendsEventsFromLastRecordAndReturnsNextTime()
        {
            using TestTerminal terminal = new TestTerminal(events: new[]
            {
                TestTerminal.Event(1, "2026-01-05T07:59:59", 0x01, "1000"),
                TestTerminal.Event(2, "2026-01-05T08:01:12", 0x01, "1001"),
                TestTerminal.Event(3, "2026-01-05T17:30:55", 0x26, "1002")
            });
            string recFile = terminal.PathOf("records.txt");

            // The start time is passed as text in the current culture's format, and the event at
            // 07:59:59 falls before it, so it is not written.
            string status = new AccessLogs().GetAccessLogsDLL(Host, (ushort)terminal.Port, User, Password, new DateTime(2026, 1, 5, 8, 0, 0).ToString(), "2", "T01", recFile);

            // The status reads code;next start;count. The next start is one second past the last
            // written event (17:30:55 becomes 17:30:56), and two records were written. The
            // expected time is formatted by the same culture, so the assertion holds under any
            // culture.
            Assert.Equal("0;" + new DateTime(2026, 1, 5, 17, 30, 56) + ";2", status);
            // Each line holds the passed "2", the employee number padded to ten digits, the time,
            // the passed "T01", the minor type in decimal (0x26 is 038), the serial padded to ten
            // digits, and the device and reader numbers padded to three.
            Assert.Equal(new[]
            {
                "2 0000001001 2026.01.05 08:01:12 T01 001 0000000002 001 002",
                "2 0000001002 2026.01.05 17:30:55 T01 038 0000000003 001 002"
            }, File.ReadAllLines(recFile));
        }

        [Fact]
        public void GetAccessLogsDLL_FiltersMinorTypesAndFallsBackToCardNumber()
        {
            using TestTerminal terminal = new TestTerminal(events: new[]
            {
                TestTerminal.Event(1, "2026-01-05T08:00:01", 0x4B, "1001", "555"),
                TestTerminal.Event(2, "2026-01-05T08:00:02", 0x4B, "", "556"),
                TestTerminal.Event(3, "2026-01-05T08:00:03", 0x4B, "0", "557"),
                TestTerminal.Event(4, "2026-01-05T08:00:04", 0x09, "1004", "558")
            });
            string recFile = terminal.PathOf("records.txt");

            // Here the 0x4B events are written and the 0x09 event is not.
            string status = new AccessLogs().GetAccessLogsDLL(Host, (ushort)terminal.Port, User, Password, new DateTime(2026, 1, 5).ToString(), "1", "T01", recFile);

            // Three records were written, and 08:00:04 is one second past the last one at
            // 08:00:03.
            Assert.Equal("0;" + new DateTime(2026, 1, 5, 8, 0, 4) + ";3", status);
            // An empty or "0" employee number is replaced by the card number, padded the same way.
            Assert.Equal(new[] { "0000001001", "0000000556", "0000000557" }, Array.ConvertAll(File.ReadAllLines(recFile), line => line.Split(' ')[1]));
        }

        [Fact]
        public void GetAllPerListDLL_WritesRowPerCard()
        {
            using TestTerminal terminal = new TestTerminal(cards: new[]
            {
                new { employeeNo = "1001", cardNo = "3842117605", name = "Ayşe" },
                new { employeeNo = "1001", cardNo = "3842117606", name = "Ayşe" },
                new { employeeNo = "1002", cardNo = "1209938471", name = "Mehmet & Oğlu" }
            });
            string xmlFile = terminal.PathOf("cards.xml");
            // Taken before the job runs, this is the id that the job's own login receives.
            int login = NextLogin(terminal);

            Assert.Equal("0;OK", new Employee().GetAllPerListDLL(Host, (ushort)terminal.Port, User, Password, xmlFile));
            // Logging out that id fails, which shows that the job has already logged out.
            Assert.False(CHCNetSDK.NET_DVR_Logout_V30(login));
            // There is one row per card, so an employee with two cards gives two rows. PASSWORD
            // stays empty, and the ampersand survives the XML round trip.
            Assert.Equal(new[] { "1001|Ayşe||3842117605", "1001|Ayşe||3842117606", "1002|Mehmet & Oğlu||1209938471" }, TestTerminal.Rows(xmlFile));
        }

        [Fact]
        public void AppendEmployeeDLL_AddsCardWithName()
        {
            using TestTerminal terminal = new TestTerminal();
            string xmlFile = terminal.PathOf("cards.xml");
            Employee employee = new Employee();
            int login = NextLogin(terminal);

            Assert.Equal("0;NET_DVR_SET_CARD finish", employee.AppendEmployeeDLL(Host, (ushort)terminal.Port, User, Password, "Zeynep Kaya", "4444333322"));
            Assert.False(CHCNetSDK.NET_DVR_Logout_V30(login));
            // The terminal refuses a card without a number: the failure outlasts the finish that follows it.
            Assert.Equal("1;NET_DVR_SET_CARD fail error: 17", employee.AppendEmployeeDLL(Host, (ushort)terminal.Port, User, Password, "Zeynep Kaya", ""));
            employee.GetAllPerListDLL(Host, (ushort)terminal.Port, User, Password, xmlFile);
            // Only the first card exists afterwards, and it is listed under employee number 0.
            Assert.Equal(new[] { "0|Zeynep Kaya||4444333322" }, TestTerminal.Rows(xmlFile));
        }

        [Fact]
        public void DeleteEmployeeDLL_DeletesCard()
        {
            using TestTerminal terminal = new TestTerminal(cards: new[]
            {
                new { employeeNo = "1001", cardNo = "111", name = "Ayşe" },
                new { employeeNo = "1002", cardNo = "222", name = "Mehmet" }
            });
            string xmlFile = terminal.PathOf("cards.xml");
            Employee employee = new Employee();
            int login = NextLogin(terminal);

            Assert.Equal("0;NET_DVR_DEL_CARD finish", employee.DeleteEmployeeDLL(Host, (ushort)terminal.Port, User, Password, "111"));
            Assert.False(CHCNetSDK.NET_DVR_Logout_V30(login));
            // Deleting an unknown card number fails with the same error code, 17.
            Assert.Equal("1;NET_DVR_DEL_CARD fail error: 17", employee.DeleteEmployeeDLL(Host, (ushort)terminal.Port, User, Password, "999"));
            employee.GetAllPerListDLL(Host, (ushort)terminal.Port, User, Password, xmlFile);
            Assert.Equal(new[] { "1002|Mehmet||222" }, TestTerminal.Rows(xmlFile));
        }

        [Fact]
        public void Login_WrongPasswordAndUnreachableTerminalFailWithMessages()
        {
            using TestTerminal terminal = new TestTerminal();
            Employee employee = new Employee();

            Assert.Equal("1;Kullanıcı adı veya şifre hatalı.", employee.GetAllPerListDLL(Host, (ushort)terminal.Port, User, "wrong", terminal.PathOf("cards.xml")));
            // FreePort releases its port before returning, so nothing listens there and the
            // connection attempt fails.
            Assert.Equal("1;Terminal ile bağlantı kurulamadı.", employee.GetAllPerListDLL(Host, (ushort)TestTerminal.FreePort(), User, Password, terminal.PathOf("cards.xml")));
        }

        // The id of the next login: the SDK replacement numbers its logins in turn. A job that logs out leaves none under it.
        static int NextLogin(TestTerminal terminal)
        {
            CHCNetSDK.NET_DVR_USER_LOGIN_INFO loginInfo = new CHCNetSDK.NET_DVR_USER_LOGIN_INFO { sDeviceAddress = Host, wPort = (ushort)terminal.Port, sUserName = User, sPassword = Password };
            CHCNetSDK.NET_DVR_DEVICEINFO_V40 deviceInfo = new CHCNetSDK.NET_DVR_DEVICEINFO_V40();
            int userId = CHCNetSDK.NET_DVR_Login_V40(ref loginInfo, ref deviceInfo);
            CHCNetSDK.NET_DVR_Logout_V30(userId);
            // Logins are numbered in turn, so the login made next gets this id plus one.
            return userId + 1;
        }
    }
}
