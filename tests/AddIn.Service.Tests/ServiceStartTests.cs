using System;
using System.IO;
using System.Threading;
using AddIn.Service.AddIn;
using AddIn.Service.INI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AddIn.Service.Tests
{
    public class ServiceStartTests : IDisposable
    {
        public void Dispose()
        {
            TestFiles.StopTimers();
        }

        [Fact]
        public void InitializeProcessSetsTheQueryUrlFromGlobalSettings()
        {
            string address = "http://127.0.0.1:" + TestFiles.FreePort() + "/api";
            TestFiles.WriteGlobalSettings(address, "key=1&action=");

            TestFiles.InitializeProcess();

            Assert.Equal(address + "?key=1&action=", AddInFunctions.EmailSecQueryURL);
        }

        [Fact]
        public void InitializeProcessThrowsWithoutGlobalSettingsOrParameters()
        {
            File.Delete(TestFiles.GlobalSettingsPath);
            Assert.ThrowsAny<Exception>(() => new AddInFunctions().InitializeProcess());

            TestFiles.WriteGlobalSettings("http://127.0.0.1:" + TestFiles.FreePort() + "/api", "");
            Assert.ThrowsAny<Exception>(() => new AddInFunctions().InitializeProcess());
        }

        [Fact]
        public void INIReadValueGivesTheValueOrTheDefault()
        {
            string path = Path.Combine(TestFiles.NewFolder(), "test.ini");
            File.WriteAllText(path, "[Other]\nKey=other\n[QueryURL]\n Address = http://a/b \n");
            var ini = new INIFile(path);

            Assert.Equal("http://a/b", ini.INIReadValue("QueryURL", "Address", "none"));
            Assert.Equal("none", ini.INIReadValue("QueryURL", "Key", "none"));
            Assert.Equal("none", ini.INIReadValue("Missing", "Address", "none"));
            Assert.Equal("none", new INIFile(path + ".missing").INIReadValue("QueryURL", "Address", "none"));
        }

        [Fact]
        public void LoggerWritesTodaysFileAndDropsDebugLinesWithoutDebugFlag()
        {
            string mark = Guid.NewGuid().ToString();
            Logger.Log("LoggerTest", "plain " + mark, false);
            Logger.Log("LoggerTest", "debug " + mark, true);
            Thread.Sleep(4500);

            string logFile = Path.Combine(FSHelper.LogsDir, "AddInFunctions", "AddInFunctions_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt");
            string[] lines = File.ReadAllLines(logFile);
            Assert.Contains(lines, l => l.EndsWith("AddInFunctions - LoggerTest plain " + mark));
            Assert.DoesNotContain(lines, l => l.Contains("debug " + mark));
        }
    }
}
