/*
 * Holds the add-in's options from the server, fills them from JSON and can write a merged copy to
 * settings.json in a local folder. The JSON constructor and UpdateProperties both lay JSON over
 * the current values, then copy any "translations_" keys into the matching "language_" properties.
 * GetSettingsFromServer only refreshes memory. UpdateSettingsForUser also fetches status and safe
 * senders, adds them to the server JSON and passes the result to SaveSettingsToJsonFile.
 * UpdateProperties and SaveSettingsToJsonFile share the isPMAnalysisTurnedOff flag, so a save must
 * follow the update to see a turn-off, and each method here catches and logs its own exceptions.
 */
#pragma warning disable 1591

namespace AddIn.Service.AddIn
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public class AddInSettings
    {
        // The INI file that the add-in leaves in the user's EmailSec folder, its section and its keys.
        public const string LocalIniFileName = "EmailSec.ini";
        public const string SectionName = "EmailSec";
        public const string AKey_Subscriber_UID = "Subscriber_UID";
        public const string AKey_Subscriber_OID = "Subscriber_OID";
        public const string AKey_Computer_UID = "Computer_UID";
        public const string AKey_Computer_OID = "Computer_OID";
        public const string AKey_Computer_OID_For_Reports = "Computer_OID_For_Reports";

        private bool _usePMForNetworkAndAnalysis;

        private bool _autoApproveSafeSender;

        private bool _hunterPerformFormAnalysisForFirstAndRiskyEmails;

        private int _hunterMaximumURLCheckCount;

        private int _hunterMaximumURLCountToPerformFormAnalysis;

        private int _queryTimeout;

        private int _trackingKeepaliveTime;

        private List<string> _deleteCategories;

        private List<string> _notifyCategories;

        private List<string> _phishing_email_addin_trusted_domains;

        private List<string> _hunterInputFieldTypes;

        private List<string> _hunterInputFieldNames;

        private bool _html_form_analysis_S;

        /// <summary>
        /// Set by UpdateProperties when usePMForNetworkAndAnalysis goes from true to false, and
        /// cleared by SaveSettingsToJsonFile. It has no public property, so JSON population never
        /// reads or sets it.
        /// </summary>
        private bool isPMAnalysisTurnedOff;

        public AddInSettings()
        {
            // These defaults stay in force for any key the JSON leaves out; the remaining bool and
            // int fields start at false and 0.
            this._hunterMaximumURLCheckCount = 10;
            this._queryTimeout = 8;
            this._trackingKeepaliveTime = 1;
            this._deleteCategories = new List<string>();
            this._notifyCategories = new List<string>();
            this._phishing_email_addin_trusted_domains = new List<string>();
            this._hunterInputFieldTypes = new List<string>();
            this._hunterInputFieldNames = new List<string>();
        }

        public AddInSettings(string settingsAsJson)
        {
            // Same defaults as the parameterless constructor; keep the two in step when either one
            // changes.
            this._hunterMaximumURLCheckCount = 10;
            this._queryTimeout = 8;
            this._trackingKeepaliveTime = 1;
            this._deleteCategories = new List<string>();
            this._notifyCategories = new List<string>();
            this._phishing_email_addin_trusted_domains = new List<string>();
            this._hunterInputFieldTypes = new List<string>();
            this._hunterInputFieldNames = new List<string>();

            try
            {
                Logger.Log("AddInSettings Constructor", "AddInSettings()", false);

                // With the default object creation handling, existing lists are reused and items
                // are appended to them; here they are still empty, so they end up equal to the
                // JSON arrays. If parsing fails part-way, members already set keep their new
                // values and the rest keep the defaults, because the outer catch only logs.
                JsonConvert.PopulateObject(settingsAsJson, this);

                try
                {
                    // Parsed a second time as a dynamic JToken so that keys can be looked up by
                    // computed names.
                    dynamic settings = JToken.Parse(settingsAsJson);

                    foreach (PropertyInfo property in this.GetType().GetProperties())
                    {
                        // Matches each public property of the runtime type whose name contains
                        // "language_", and every "language_" in the name is replaced by
                        // "translations_" to form the key; for example, a property language_title
                        // reads the key translations_title. A missing key indexes to null and is
                        // skipped.
                        if (property.Name.Contains("language_") && settings[property.Name.Replace("language_", "translations_")] != null)
                        {
                            // Convert.ChangeType turns the JToken into the property's type. A
                            // failure that is not a RuntimeBinderException goes to the outer
                            // catch, and properties set before it keep their values.
                            property.SetValue(this, Convert.ChangeType(settings[property.Name.Replace("language_", "translations_")], property.PropertyType), null);
                        }
                    }
                }
                catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException runtimeBinderException)
                {
                    Logger.Log("AddInSettings Constructor", "Exception Occured in catch block starting from Line 95", false);
                    Logger.Log("", runtimeBinderException.Message ?? "", false);
                    Logger.Log("", runtimeBinderException.StackTrace ?? "", false);
                }

                Logger.Log("Loaded add-in settings from server", JsonConvert.SerializeObject(this), false);
            }
            catch (Exception exception)
            {
                Logger.Log("AddInSettings Constructor", "Exception Occured in catch block starting from Line 110", false);
                Logger.Log("", exception.Message ?? "", false);
                Logger.Log("", exception.StackTrace ?? "", false);
            }
        }

        public bool usePMForNetworkAndAnalysis
        {
            get
            {
                return this._usePMForNetworkAndAnalysis;
            }

            set
            {
                this._usePMForNetworkAndAnalysis = value;
            }
        }

        public bool autoApproveSafeSender
        {
            get
            {
                return this._autoApproveSafeSender;
            }

            set
            {
                this._autoApproveSafeSender = value;
            }
        }

        public bool hunterPerformFormAnalysisForFirstAndRiskyEmails
        {
            get
            {
                return this._hunterPerformFormAnalysisForFirstAndRiskyEmails;
            }

            set
            {
                this._hunterPerformFormAnalysisForFirstAndRiskyEmails = value;
            }
        }

        public int hunterMaximumURLCheckCount
        {
            get
            {
                return this._hunterMaximumURLCheckCount;
            }

            set
            {
                this._hunterMaximumURLCheckCount = value;
            }
        }

        public int hunterMaximumURLCountToPerformFormAnalysis
        {
            get
            {
                return this._hunterMaximumURLCountToPerformFormAnalysis;
            }

            set
            {
                this._hunterMaximumURLCountToPerformFormAnalysis = value;
            }
        }

        public int queryTimeout
        {
            get
            {
                return this._queryTimeout;
            }

            set
            {
                this._queryTimeout = value;
            }
        }

        public int trackingKeepaliveTime
        {
            get
            {
                return this._trackingKeepaliveTime;
            }

            set
            {
                this._trackingKeepaliveTime = value;
            }
        }

        /// <summary>
        /// A JSON null for this key sets the list to null rather than empty, so readers must allow
        /// for a null list; the same holds for the other list properties.
        /// </summary>
        public List<string> deleteCategories
        {
            get
            {
                return this._deleteCategories;
            }

            set
            {
                this._deleteCategories = value;
            }
        }

        public List<string> notifyCategories
        {
            get
            {
                return this._notifyCategories;
            }

            set
            {
                this._notifyCategories = value;
            }
        }

        public List<string> phishing_email_addin_trusted_domains
        {
            get
            {
                return this._phishing_email_addin_trusted_domains;
            }

            set
            {
                this._phishing_email_addin_trusted_domains = value;
            }
        }

        public List<string> hunterInputFieldTypes
        {
            get
            {
                return this._hunterInputFieldTypes;
            }

            set
            {
                this._hunterInputFieldTypes = value;
            }
        }

        public List<string> hunterInputFieldNames
        {
            get
            {
                return this._hunterInputFieldNames;
            }

            set
            {
                this._hunterInputFieldNames = value;
            }
        }

        public bool html_form_analysis_S
        {
            get
            {
                return this._html_form_analysis_S;
            }

            set
            {
                this._html_form_analysis_S = value;
            }
        }

        public void GetSettingsFromServer()
        {
            try
            {
                Logger.Log("AddInSettings.GetSettingsFromServer()", "", false);

                // The request uses the current queryTimeout, so a timeout changed by an earlier
                // update applies to this call.
                string settings = AddInAPIFunctions.GetAddInSettingsFromServer(this.queryTimeout);

                // A blank or whitespace response leaves every setting as it was.
                if (!String.IsNullOrWhiteSpace(settings))
                {
                    this.UpdateProperties(settings);
                }

                Logger.Log("AddInSettings.GetSettingsFromServer()", "", false);
            }
            catch (Exception exception)
            {
                Logger.Log("AddInSettings.GetSettingsFromServer()", "Exception Occured in catch block starting from Line 326", false);
                Logger.Log("", exception.Message ?? "", false);
                Logger.Log("", exception.StackTrace ?? "", false);
            }
        }

        public void UpdateSettingsForUser(string addinLocalAppPath)
        {
            try
            {
                Logger.Log("AddInSettings.UpdateSettingsForUser()", "", false);

                string settings = AddInAPIFunctions.GetAddInSettingsFromServer(this.queryTimeout);

                // When the response is blank, nothing else is fetched and settings.json is not
                // touched.
                if (!String.IsNullOrWhiteSpace(settings))
                {
                    this.UpdateProperties(settings);

                    // Runs after UpdateProperties so that autoApproveSafeSender and queryTimeout
                    // come from the fresh server settings.
                    bool status = AddInAPIFunctions.GetAddInStatusFromServer(addinLocalAppPath, this.queryTimeout);

                    List<string> safeSenders = AddInAPIFunctions.GetSafeSendersFromServer(addinLocalAppPath, this.autoApproveSafeSender, this.queryTimeout);

                    // The server JSON is extended rather than rebuilt from this object, so keys
                    // that this class has no property for are kept in the saved file.
                    dynamic settingsJson = JToken.Parse(settings);

                    settingsJson.turnOffPhishingEmailAddIn = status;
                    settingsJson.safeSenders = JToken.Parse(JsonConvert.SerializeObject(safeSenders));
                    // The saved copy always carries usePMForNetworkAndAnalysis as true, whatever
                    // the server sent, while the in-memory property keeps the server's value;
                    // SaveSettingsToJsonFile checks the in-memory value.
                    settingsJson.usePMForNetworkAndAnalysis = true;

                    string settingsAsJson = JsonConvert.SerializeObject(settingsJson, Formatting.None);

                    Logger.Log("SettingsContentfromTheSettingsFIle", settingsAsJson, true);

                    this.SaveSettingsToJsonFile(settingsAsJson, addinLocalAppPath);
                }

                Logger.Log("AddInSettings.UpdateSettingsForUser()", "", false);
            }
            catch (Exception exception)
            {
                Logger.Log("AddInSettings.UpdateSettingsForUser()", "Exception Occured in catch block starting from Line 420", false);
                Logger.Log("", exception.Message ?? "", false);
                Logger.Log("", exception.StackTrace ?? "", false);
            }
        }

        /// <summary>
        /// Lays the JSON over the current values; properties whose keys are absent from the JSON
        /// keep what they had.
        /// </summary>
        public void UpdateProperties(string settingsAsJson)
        {
            try
            {
                Logger.Log("AddInSettings.UpdateProperties()", "", false);

                // Captured before populating so that a change from true to false can be detected
                // afterwards.
                bool previousUsePMForNetworkAndAnalysis = this.usePMForNetworkAndAnalysis;

                // Lists are replaced, so items that the server dropped do not stay in force.
                JsonConvert.PopulateObject(settingsAsJson, this, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });

                dynamic settingsJson = JToken.Parse(settingsAsJson);

                foreach (PropertyInfo property in this.GetType().GetProperties())
                {
                    if (property.Name.Contains("language_") && settingsJson[property.Name.Replace("language_", "translations_")] != null)
                    {
                        property.SetValue(this, Convert.ChangeType(settingsJson[property.Name.Replace("language_", "translations_")], property.PropertyType), null);
                    }
                }

                // Is true only on a transition: previous true and new false gives true, while
                // false to false or any case ending in true gives false. A later update that
                // leaves the value false therefore resets the flag, even if no save happened in
                // between.
                this.isPMAnalysisTurnedOff = previousUsePMForNetworkAndAnalysis && !this.usePMForNetworkAndAnalysis;

                Logger.Log("Loaded add-in settings from settings.json", JsonConvert.SerializeObject(this), false);
            }
            catch (Exception exception)
            {
                Logger.Log("AddInSettings.UpdateProperties()", "Exception Occured in catch block starting from Line 524", false);
                Logger.Log("", exception.Message ?? "", false);
                Logger.Log("", exception.StackTrace ?? "", false);
            }
        }

        /// <summary>
        /// The settings string is written exactly as given; this method does not serialize the
        /// object itself.
        /// </summary>
        public void SaveSettingsToJsonFile(string settings, string addinLocalAppPath)
        {
            try
            {
                // Writes when PM analysis is on, or once after it was turned off; otherwise the
                // existing settings.json stays as it was. For example, if the server changes the
                // value from true to false, the first save writes the file and clears the flag,
                // and the next save with false is skipped.
                if (this.usePMForNetworkAndAnalysis || this.isPMAnalysisTurnedOff)
                {
                    // The flag is cleared before the write, so a write that throws does not leave
                    // it set for the next save.
                    this.isPMAnalysisTurnedOff = false;

                    // CreateDirectory does nothing if the folder already exists, and WriteAllText
                    // replaces any existing file in full.
                    Directory.CreateDirectory(addinLocalAppPath);

                    File.WriteAllText(Path.Combine(addinLocalAppPath, "settings.json"), settings);

                    Logger.Log("Add-in settings saved to settings.json", "", false);
                }
            }
            catch (Exception exception)
            {
                Logger.Log("AddInSettings.SaveSettingsToJsonFile()", "Exception Occured in catch block starting from Line 573", false);
                Logger.Log("", exception.Message ?? "", false);
                Logger.Log("", exception.StackTrace ?? "", false);
            }
        }
    }
}
