using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using AddIn.Service.AddIn;

namespace AddIn.Service.Tests
{
    static class TestFiles
    {
        public static readonly string GlobalSettingsPath = Path.Combine(AddInFunctions.AddinGlobalAppPath, "GlobalSettings.ini");

        public static void WriteGlobalSettings(string address, string parameters)
        {
            Directory.CreateDirectory(AddInFunctions.AddinGlobalAppPath);
            File.WriteAllText(GlobalSettingsPath, "[QueryURL]\nAddress=" + address + "\nParameters=" + parameters + "\n");
        }

        /// <summary>
        /// A loopback port that nothing listens on until it is handed to a listener.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static AddInFunctions started;

        /// <summary>
        /// Runs InitializeProcess as the service's start does, after stopping the timers of the
        /// instance that an earlier test started, so that only this test's ticks reach the user folder.
        /// </summary>
        public static AddInFunctions InitializeProcess()
        {
            StopTimers();
            started = new AddInFunctions();
            started.InitializeProcess();
            return started;
        }

        /// <summary>
        /// AddInFunctions has no stop of its own, so its timers are disposed through reflection.
        /// </summary>
        public static void StopTimers()
        {
            if (started == null)
                return;
            foreach (string timer in new[] { "_addinKeepaliveTimer", "_analysisTimer" })
                ((IDisposable)typeof(AddInFunctions).GetField(timer, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(started)).Dispose();
            started = null;
        }

        static string standInUrl;

        /// <summary>
        /// Starts the EmailSec stand-in once, on a free loopback port with the data file that ships
        /// with it, and points GlobalSettings.ini at it. Returns its address.
        /// </summary>
        public static string StartEmailSecStandIn()
        {
            if (standInUrl == null)
            {
                int port = FreePort();
                string prefix = "http://127.0.0.1:" + port + "/";
                string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json");
                new Thread(() => EmailSecServer.Program.Main(new[] { prefix, data })) { IsBackground = true }.Start();
                for (int i = 0; i < 50 && !IsListening(port); i++)
                    Thread.Sleep(100);
                standInUrl = prefix;
            }
            WriteGlobalSettings(standInUrl + "api", "action=");
            return standInUrl;
        }

        static bool IsListening(int port)
        {
            try
            {
                using (new TcpClient("127.0.0.1", port))
                    return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public static string NewFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), "AddIn.Service.Tests", Guid.NewGuid().ToString());
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
