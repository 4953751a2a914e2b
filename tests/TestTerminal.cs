using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using Newtonsoft.Json;
using StandIn;

// The SDK replacement keeps its logins in one place, as the vendor's SDK does: the jobs run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ObreTia.Tests
{
    // The stand-in terminal run in-process on a free loopback port with the given data, and a folder for the files that a job writes.
    sealed class TestTerminal : IDisposable
    {
        public const string User = "admin";
        public const string Password = "12345";
        public readonly int Port = FreePort();
        readonly string dir = Directory.CreateTempSubdirectory().FullName;
        readonly Terminal terminal;

        public TestTerminal(object users = null, object cards = null, object events = null)
        {
            string dataFile = PathOf("terminal.json");
            File.WriteAllText(dataFile, JsonConvert.SerializeObject(new { UserInfo = users ?? new object[0], CardInfo = cards ?? new object[0], InfoList = events ?? new object[0] }));
            terminal = new Terminal(Port, User, Password, dataFile);
            terminal.Start();
        }

        public string PathOf(string name)
        {
            return Path.Combine(dir, name);
        }

        // The ROWs of a data packet, each as its EMPLOYEENO|NAME|PASSWORD|CARDNO.
        public static string[] Rows(string xmlFile)
        {
            return XDocument.Load(xmlFile).Descendants("ROW").Select(row => string.Join("|", new[] { "EMPLOYEENO", "NAME", "PASSWORD", "CARDNO" }.Select(name => row.Attribute(name).Value))).ToArray();
        }

        public static object Event(long serialNo, string time, int minor, string employeeNoString, string cardNo = "")
        {
            return new { serialNo, time, major = 5, minor, employeeNoString, cardNo, deviceNo = 1, cardReaderNo = 2 };
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            terminal.Stop();
            Directory.Delete(dir, true);
        }
    }
}
