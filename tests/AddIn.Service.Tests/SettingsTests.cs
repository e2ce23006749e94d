/*
 * Tests AddInSettings. JSON passed to the constructor or to UpdateProperties fills the properties,
 * and a later list replaces the earlier one instead of being added to it. SaveSettingsToJsonFile
 * writes while usePMForNetworkAndAnalysis is on, and once more when it is turned off.
 */
using System.IO;
using AddIn.Service.AddIn;
using Xunit;

namespace AddIn.Service.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SettingsFromJsonFillPropertiesAndUpdatesReplaceLists()
        {
            var settings = new AddInSettings("{\"queryTimeout\":3,\"deleteCategories\":[\"Malicious Sites\"]}");
            Assert.Equal(3, settings.queryTimeout);

            // Applying the same list again must not double it. A different list must leave only
            // the new entries.
            settings.UpdateProperties("{\"deleteCategories\":[\"Malicious Sites\"]}");
            Assert.Equal(new[] { "Malicious Sites" }, settings.deleteCategories);

            settings.UpdateProperties("{\"deleteCategories\":[\"Phishing\"]}");
            Assert.Equal(new[] { "Phishing" }, settings.deleteCategories);
        }

        [Fact]
        public void SettingsFileIsWrittenWhileOnAndOnceAfterTurnedOff()
        {
            string folder = TestFiles.NewFolder();
            string file = Path.Combine(folder, "settings.json");
            var settings = new AddInSettings();

            // A new settings object starts with the flag off, so nothing is written. After it is
            // turned on, each save is written; after it is turned off, only the first save is
            // written, and "still off" leaves the file as it was.
            settings.SaveSettingsToJsonFile("off", folder);
            Assert.False(File.Exists(file));

            settings.UpdateProperties("{\"usePMForNetworkAndAnalysis\":true}");
            settings.SaveSettingsToJsonFile("on", folder);
            Assert.Equal("on", File.ReadAllText(file));

            settings.UpdateProperties("{\"usePMForNetworkAndAnalysis\":false}");
            settings.SaveSettingsToJsonFile("turned off", folder);
            Assert.Equal("turned off", File.ReadAllText(file));

            settings.UpdateProperties("{\"usePMForNetworkAndAnalysis\":false}");
            settings.SaveSettingsToJsonFile("still off", folder);
            Assert.Equal("turned off", File.ReadAllText(file));
        }
    }
}
