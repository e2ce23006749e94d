using System;
using System.IO;
using System.Net;
using System.Reflection;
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
            // Nothing listens on the free port, so the settings request fails, yet
            // InitializeProcess is still expected to return with the URL set.
            string address = "http://127.0.0.1:" + TestFiles.FreePort() + "/api";
            TestFiles.WriteGlobalSettings(address, "key=1&action=");

            TestFiles.InitializeProcess();

            Assert.Equal(address + "?key=1&action=", AddInFunctions.EmailSecQueryURL);
            // The settings request set the protocols, without SSL 3.0.
            Assert.Equal((SecurityProtocolType)0, ServicePointManager.SecurityProtocol & SecurityProtocolType.Ssl3);
        }

        [Fact]
        public void InitializeProcessThrowsWithoutGlobalSettingsOrParameters()
        {
            // InitializeProcess is expected to throw without the file, and again with the file but
            // an empty Parameters value.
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
            // A fresh GUID keeps this run's lines apart from earlier runs written to the same
            // day's file.
            string mark = Guid.NewGuid().ToString();
            Logger.Log("LoggerTest", "plain " + mark, false);
            Logger.Log("LoggerTest", "debug " + mark, true);
            Thread.Sleep(4500);

            // Each source has its own folder holding one file per day, for example
            // AddInFunctions_2024-05-01.txt for the AddInFunctions source.
            string logFile = Path.Combine(FSHelper.LogsDir, "AddInFunctions", "AddInFunctions_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt");
            string[] lines = File.ReadAllLines(logFile);
            Assert.Contains(lines, l => l.EndsWith("AddInFunctions - LoggerTest plain " + mark));
            // This test does not write debug.dfl, so the debug line is expected to be dropped.
            Assert.DoesNotContain(lines, l => l.Contains("debug " + mark));
        }

        [Fact]
        public void LogWriterPrunesOnlyItsOwnOldLogsWhenTheDateChanges()
        {
            string source = "DateChangeTest";
            string oldLog = Path.Combine(FSHelper.LogsDir, source, source + "_2000-01-01.txt");
            // otherFile sits beside the source folder, outside it, so pruning is expected to leave
            // it in place.
            string otherFile = Path.Combine(FSHelper.LogsDir, source + ".txt");
            Directory.CreateDirectory(Path.GetDirectoryName(oldLog));
            File.WriteAllText(oldLog, "");
            File.WriteAllText(otherFile, "");
            var writer = new LogWriter(source);
            // The last save was on 2000-01-01, so the next save sees the date change.
            typeof(LogWriter).GetField("fileName", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(writer, source + "_2000-01-01.txt");

            writer.Log("line", false);
            Thread.Sleep(4500);

            Assert.False(File.Exists(oldLog));
            Assert.True(File.Exists(otherFile));
            // Cleanup, so later runs start without these files.
            File.Delete(otherFile);
            Directory.Delete(Path.GetDirectoryName(oldLog), true);
        }
    }
}
