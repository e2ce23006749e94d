using System;
using System.IO;
using System.Threading;
using AddIn.Service.AddIn;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AddIn.Service.Tests
{
    public class KeepaliveTests : IDisposable
    {
        public void Dispose()
        {
            TestFiles.StopTimers();
        }

        // The folder that the keepalive builds for the stand-in session's user.
        static readonly string userPath = @"C:\Users\" + Environment.UserName + @"\AppData\Local\FTD_HoBBiT\EmailSec";

        /// <summary>
        /// Deleting and recreating the folder removes the report and settings files of an earlier
        /// test, so they can't satisfy these asserts. The given text then becomes the user's local
        /// ini.
        /// </summary>
        static void PrepareUserFolder(string ini)
        {
            if (Directory.Exists(userPath))
                Directory.Delete(userPath, true);
            Directory.CreateDirectory(userPath);
            File.WriteAllText(Path.Combine(userPath, AddInSettings.LocalIniFileName), ini);
        }

        [Fact]
        public void FirstTickWritesReportsAndSettingsForTheSignedInUser()
        {
            TestFiles.StartEmailSecStandIn();
            PrepareUserFolder("[EmailSec]\nComputer_UID=computer-uid-1\nComputer_OID=computer-oid-1\nComputer_OID_For_Reports=computer-oid-1\n");
            string settingsFile = Path.Combine(userPath, "settings.json");

            TestFiles.InitializeProcess();
            // The tick runs on the keepalive timer. The test polls for settings.json up to 200
            // times at 100 ms, which is 20 seconds, and then waits another half second for the
            // remaining writes.
            for (int i = 0; i < 200 && !File.Exists(settingsFile); i++)
                Thread.Sleep(100);
            Thread.Sleep(500);

            string reports = Path.Combine(userPath, "Reports");
            Assert.Equal("Weekly phishing report", (string)JObject.Parse(File.ReadAllText(Path.Combine(reports, "AssignedReports.json")))["Items"][0]["Report_Name"]);
            Assert.Equal("old_report.json", (string)JObject.Parse(File.ReadAllText(Path.Combine(reports, "DeleteReports.json")))["Items"][0]["File_Name"]);
            Assert.Equal("Invoice overdue", (string)JObject.Parse(File.ReadAllText(Path.Combine(reports, "SearchMessages.json")))["Items"][0]["Subject"]);
            JObject settings = JObject.Parse(File.ReadAllText(settingsFile));
            Assert.True((bool)settings["turnOffPhishingEmailAddIn"]);
            Assert.Equal(new[] { "boss@company.example", "colleague@partner.example" }, settings["safeSenders"].ToObject<string[]>());
            Assert.Equal("Malicious Sites", (string)settings["deleteCategories"][0]);
        }

        [Fact]
        public void WithoutComputerIdsNoStatusAndNoReports()
        {
            TestFiles.StartEmailSecStandIn();
            PrepareUserFolder("[EmailSec]\nSubscriber_UID=subscriber-1\n");
            AddInFunctions functions = TestFiles.InitializeProcess();

            // The calls of one keepalive tick for this user.
            AddInAPIFunctions.GetReportMessagesAndSaveToJson(userPath, functions.GlobalServerSettings.queryTimeout);
            functions.GlobalServerSettings.UpdateSettingsForUser(userPath);

            // The ini has no Computer_OID_For_Reports, so no report file is expected.
            Assert.False(File.Exists(Path.Combine(userPath, "Reports", "AssignedReports.json")));
            JObject settings = JObject.Parse(File.ReadAllText(Path.Combine(userPath, "settings.json")));
            Assert.False((bool)settings["turnOffPhishingEmailAddIn"]);
            Assert.Equal(new[] { "boss@company.example" }, settings["safeSenders"].ToObject<string[]>());
        }
    }
}
