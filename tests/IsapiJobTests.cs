using System.IO;
using System.Linq;
using Xunit;

namespace ObreTia.Tests
{
    public class IsapiJobTests
    {
        const string Host = "127.0.0.1";
        /// <summary>
        /// User and Password must match the credentials of the terminal each test starts for the
        /// calls to succeed; WrongPassword_FailsWithMessage changes only the password.
        /// </summary>
        const string User = TestTerminal.User;
        const string Password = TestTerminal.Password;

        [Fact]
        public void GetAccessLogs_AppendsKeptEventsAndReturnsNextSerial()
        {
            using TestTerminal terminal = new TestTerminal(events: new[]
            {
                TestTerminal.Event(7, "2026-01-05T08:01:12", 0x01, "1001"),
                TestTerminal.Event(8, "2026-01-05T08:02:00", 0x09, "1002"),
                TestTerminal.Event(9, "2026-01-05T17:30:55", 0x26, "1002")
            });
            string recFile = terminal.PathOf("records.txt");

            string status = new AccessLogs().GetAccessLogs(Host, (uint)terminal.Port, User, Password, "7", "1", "T01", recFile);

            // Starting at serial 7, events 7, 8 and 9 are read; 8 has minor 0x09 and writes no
            // line, so the status gives next serial 10 and 2 lines written.
            Assert.Equal("0;10;2", status);
            // Each line holds employeeNo padded to ten digits, the time as dd.MM.yyyy HH:mm:ss,
            // the given code T01, the minor type in three decimal digits (0x01 is 001, 0x26 is
            // 038) and the serial padded to ten digits.
            Assert.Equal(new[]
            {
                "1 0000001001 05.01.2026 08:01:12 T01 001 0000000007 001 002",
                "1 0000001002 05.01.2026 17:30:55 T01 038 0000000009 001 002"
            }, File.ReadAllLines(recFile));
        }

        [Fact]
        public void GetAccessLogs_FiltersMinorTypesAcrossPagesAndCountsEachCallAlone()
        {
            // 35 events over two pages of 30; every fifth has minor type 9, which writes no line.
            using TestTerminal terminal = new TestTerminal(events: Enumerable.Range(1, 35)
                .Select(i => TestTerminal.Event(i, "2026-01-05T08:00:00", i % 5 == 0 ? 0x09 : 0x01, i.ToString())).ToArray());
            string recFile = terminal.PathOf("records.txt");
            AccessLogs logs = new AccessLogs();

            // Of serials 1 to 35, the seven multiples of 5 are dropped: 35 - 7 = 28 lines, and the
            // next serial is 36.
            Assert.Equal("0;36;28", logs.GetAccessLogs(Host, (uint)terminal.Port, User, Password, "1", "1", "T01", recFile));
            // Field 6 of each line is the padded serial, so this checks order and that no event on
            // either page was lost or written twice.
            Assert.Equal(Enumerable.Range(1, 35).Where(i => i % 5 != 0).Select(i => i.ToString().PadLeft(10, '0')),
                File.ReadAllLines(recFile).Select(line => line.Split(' ')[6]));
            // Starting at 36 finds no events: the count is 0 for this call alone, not 28 carried
            // over, and the next serial stays 36.
            Assert.Equal("0;36;0", logs.GetAccessLogs(Host, (uint)terminal.Port, User, Password, "36", "1", "T01", recFile));
        }

        [Fact]
        public void GetAllPerList_WritesRowPerUserWithFirstCard()
        {
            using TestTerminal terminal = new TestTerminal(
                users: new[] { new { employeeNo = "1001", name = "Ayşe \"Ayşo\"", password = "12&34" }, new { employeeNo = "1002", name = "Mehmet & Oğlu", password = "" } },
                cards: new[] { new { employeeNo = "1001", cardNo = "3842117605" }, new { employeeNo = "1001", cardNo = "3842117606" } });
            string xmlFile = terminal.PathOf("persons.xml");

            Assert.Equal("0;Ok", new Employee().GetAllPerList(Host, (uint)terminal.Port, User, Password, xmlFile));
            // Only the first card of 1001 is written, and 1002, with no card, gets an empty last
            // field; quotes, ampersands and non-ASCII letters must come back unchanged through the
            // XML file.
            Assert.Equal(new[] { "1001|Ayşe \"Ayşo\"|12&34|3842117605", "1002|Mehmet & Oğlu||" }, TestTerminal.Rows(xmlFile));
        }

        [Fact]
        public void GetAllPerList_PagesPastThirtyUsers()
        {
            using TestTerminal terminal = new TestTerminal(users: Enumerable.Range(1, 35).Select(i => new { employeeNo = i.ToString(), name = "P" + i, password = "" }).ToArray());
            string xmlFile = terminal.PathOf("persons.xml");

            Assert.Equal("0;Ok", new Employee().GetAllPerList(Host, (uint)terminal.Port, User, Password, xmlFile));
            // All 35 rows, in order, show that the listing did not stop after the first 30 users.
            Assert.Equal(Enumerable.Range(1, 35).Select(i => i + "|P" + i + "||"), TestTerminal.Rows(xmlFile));
        }

        [Fact]
        public void AppendEmployee_AddsUserWithCard()
        {
            using TestTerminal terminal = new TestTerminal();
            string xmlFile = terminal.PathOf("persons.xml");
            Employee employee = new Employee();

            Assert.Equal("0;ok", employee.AppendEmployee(Host, (uint)terminal.Port, User, Password, "2001", "Ali Veli", "9999", "7777000011"));
            employee.GetAllPerList(Host, (uint)terminal.Port, User, Password, xmlFile);
            // The new user is listed with the name, password and card number that were given.
            Assert.Equal(new[] { "2001|Ali Veli|9999|7777000011" }, TestTerminal.Rows(xmlFile));
        }

        [Fact]
        public void AppendEmployee_ReplacesUserAndWithEmptyCardRemovesFirstCard()
        {
            using TestTerminal terminal = new TestTerminal(
                users: new[] { new { employeeNo = "2001", name = "Ali", password = "1" } },
                cards: new[] { new { employeeNo = "2001", cardNo = "111" }, new { employeeNo = "2001", cardNo = "222" } });
            string xmlFile = terminal.PathOf("persons.xml");
            Employee employee = new Employee();

            Assert.Equal("0;ok", employee.AppendEmployee(Host, (uint)terminal.Port, User, Password, "2001", "Ali Veli", "2", ""));
            employee.GetAllPerList(Host, (uint)terminal.Port, User, Password, xmlFile);
            // Appending over 2001 replaces its name and password, and the empty card number
            // removes card 111, so 222 is now the first card and is the one listed.
            Assert.Equal(new[] { "2001|Ali Veli|2|222" }, TestTerminal.Rows(xmlFile));
        }

        [Fact]
        public void DeleteEmployee_DeletesUser()
        {
            using TestTerminal terminal = new TestTerminal(
                users: new[] { new { employeeNo = "1001", name = "Ayşe", password = "" }, new { employeeNo = "1002", name = "Mehmet", password = "" } },
                cards: new[] { new { employeeNo = "1001", cardNo = "111" }, new { employeeNo = "1002", cardNo = "222" } });
            string xmlFile = terminal.PathOf("persons.xml");
            Employee employee = new Employee();

            Assert.Equal("0;ok", employee.DeleteEmployee(Host, (uint)terminal.Port, User, Password, "1001"));
            employee.GetAllPerList(Host, (uint)terminal.Port, User, Password, xmlFile);
            // The terminal removes a user's cards together with the user, so only 1002 and its
            // card 222 remain.
            Assert.Equal(new[] { "1002|Mehmet||222" }, TestTerminal.Rows(xmlFile));
        }

        [Fact]
        public void WrongPassword_FailsWithMessage()
        {
            using TestTerminal terminal = new TestTerminal();

            // A wrong password makes the terminal answer 401, and the failure comes back as 1;
            // followed by the error's message.
            Assert.Equal("1;The remote server returned an error: (401) Unauthorized.",
                new AccessLogs().GetAccessLogs(Host, (uint)terminal.Port, User, "wrong", "0", "1", "T01", terminal.PathOf("records.txt")));
        }
    }
}
