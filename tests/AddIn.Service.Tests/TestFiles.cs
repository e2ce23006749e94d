using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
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

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static int closedPort;

        /// <summary>
        /// A loopback port that nothing listens on, so every call of the service to it is refused.
        /// </summary>
        public static int ClosedPort()
        {
            if (closedPort == 0)
                closedPort = FreePort();
            return closedPort;
        }

        public static string NewFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), "AddIn.Service.Tests", Guid.NewGuid().ToString());
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
