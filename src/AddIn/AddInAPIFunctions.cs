/*
 * Calls the email security query service for the add-in and turns each reply into a return value
 * or a file under the local app folder. Most methods build their URL by appending an endpoint name
 * to AddInFunctions.EmailSecQueryURL, then send a GET or a JSON POST through AddInWebClient with
 * the caller's timeout and log what came back. Identifiers sent to the server are read from the
 * add-in's INI file, and a request that needs one is skipped when it is empty. JSON replies are
 * read dynamically through an Items array. Each method catches any exception, logs its message and
 * stack trace, and falls back to null, false, the list gathered so far, or leaving the report
 * files as they were.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Dynamic;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AddIn.Service.AddIn
{
    public static class AddInAPIFunctions
    {
        /// <summary>
        /// Sends a GET to the base query URL itself, with no endpoint name appended, and returns
        /// the raw reply text unparsed. The result is null both when the reply is null or
        /// whitespace and when an exception is caught, so callers must test for null rather than
        /// for an empty string.
        /// </summary>
        public static string GetAddInSettingsFromServer(int queryTimeout)
        {
            string queryResult = null;
            try
            {
                string result = AddInWebClient.GetRequest(
                    AddInFunctions.EmailSecQueryURL,
                    queryTimeout);

                if (!string.IsNullOrWhiteSpace(result))
                {
                    // Log the Response received:
                    Logger.Log("Response", "AddIn Settings Result:" + result, true);

                    queryResult = result;
                }
                else
                {
                    Logger.Log("Response", "AddIn Settings - No actions received.", true);
                }
                Logger.Log("Response", "Exiting.", false);
            }
            catch (Exception ex)
            {
                Logger.Log("Response",
                    "Exception caught, sending empty string.", false);

                Logger.Log("Response", ex.Message ?? "", false);
                Logger.Log("Response", ex.StackTrace ?? "", false);
            }

            return queryResult;
        }

        /// <summary>
        /// Asks the server whether the add-in is enabled for this computer, and returns false
        /// whenever the answer cannot be obtained or read. The subscriber identifiers are sent even
        /// when they are empty.
        /// </summary>
        public static bool GetAddInStatusFromServer(string addinLocalAppPath, int queryTimeout)
        {
            bool addinEnabled = false;
            try
            {
                // Get Email Protection Add-in Status
                INI.INIFile ini = new INI.INIFile(
                    Path.Combine(
                        addinLocalAppPath,
                        AddInSettings.LocalIniFileName
                        )
                    );

                // Get values to be sent to server based on user selection
                string Subscriber_UID = ini.INIReadValue(
                    AddInSettings.SectionName, AddInSettings.AKey_Subscriber_UID, "");
                string Subscriber_OID = ini.INIReadValue(
                    AddInSettings.SectionName, AddInSettings.AKey_Subscriber_OID, "");
                string Computer_UID = ini.INIReadValue(
                    AddInSettings.SectionName, AddInSettings.AKey_Computer_UID, "");
                string Computer_OID = ini.INIReadValue(
                    AddInSettings.SectionName, AddInSettings.AKey_Computer_OID, "");

                // Both Computer_UID and Computer_OID must be non-empty. If either is missing, no
                // request is made and the method returns false after logging.
                if (!string.IsNullOrEmpty(Computer_UID) && !string.IsNullOrEmpty(Computer_OID))
                {
                    // read current status first
                    dynamic request = new ExpandoObject();
                    request.Subscriber_UID = Subscriber_UID;
                    request.Subscriber_OID = Subscriber_OID;
                    request.Computer_UID = Computer_UID;
                    request.Computer_OID = Computer_OID;

                    // NullValueHandling.Ignore leaves out any member whose value is null instead
                    // of writing it as null; the indented layout only adds whitespace to the body.
                    string jsonData = JsonConvert.SerializeObject(request, Formatting.Indented,
                        new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

                    // The endpoint name is appended with no separator added here.
                    string queryUrl = AddInFunctions.EmailSecQueryURL + "UpdateComputerStatus";
                    string result = AddInWebClient.PostRequest(
                        queryUrl,
                        "application/json",
                        jsonData,
                        queryTimeout);

                    if (!string.IsNullOrWhiteSpace(result))
                    {
                        // Log the Response received:
                        Logger.Log("Response", "Status value is: " + Computer_OID + ", " + Computer_UID + ",  " + result, true);
                        dynamic data = JToken.Parse(result);
                        // Reads the first entry's Add_In_Status. For
                        // {"Items":[{"Add_In_Status":true}]} the result is true; for {"Items":[]}
                        // or a reply with no Items member the checks stop early and it stays
                        // false. If the first entry lacks Add_In_Status, reading .Value on null
                        // throws a RuntimeBinderException, which the outer catch turns into false.
                        // Only Items[0] is consulted, even when more entries follow.
                        addinEnabled = data.Items != null && data.Items.Count != 0 && data.Items[0].Add_In_Status.Value;
                    }
                    else
                    {
                        Logger.Log("Response", "Status value is: Computer_OID - No actions received.", true);
                    }
                }
                else
                {
                    Logger.Log("Response", "Missing UIDs, cannot send update to server.", true);
                }
                Logger.Log("Response", "Exiting.", false);
            }
            catch (Exception ex)
            {
                Logger.Log("Response",
                    "Exception caught, sending false.", false);

                Logger.Log("Response", ex.Message ?? "", false);
                Logger.Log("Response", ex.StackTrace ?? "", false);
            }

            return addinEnabled;
        }

        /// <summary>
        /// Collects safe sender addresses into one list. It first adds the general list from
        /// GetSafeSenders, and then, when autoApproveSafeSenders is set, appends the entries that
        /// ReportSafeSenders returns for this computer. Duplicates between the two replies are
        /// kept.
        /// </summary>
        public static List<string> GetSafeSendersFromServer(string addinLocalAppPath, bool autoApproveSafeSenders, int queryTimeout)
        {
            List<string> queryResult = new List<string>();
            try
            {
                string queryUrl = AddInFunctions.EmailSecQueryURL + "GetSafeSenders";

                // This GET carries no identifiers, so the first part of the list does not depend
                // on the INI file.
                string result = AddInWebClient.GetRequest(queryUrl, queryTimeout);

                if (!string.IsNullOrEmpty(result))
                {
                    // 1st attempt, store in Safe Sender List:
                    try
                    {
                        dynamic data = JToken.Parse(result);
                        // If Items is absent, data.Items is null and .Count throws
                        // RuntimeBinderException. A non-string entry also throws when it is added
                        // to List<string>, and a reply that is not JSON throws JsonReaderException.
                        // Each exception is swallowed, and any entries already added stay in the list.
                        for (int i = 0; i < data.Items.Count; i++)
                        {
                            queryResult.Add(data.Items[i].Value);
                        }
                    }
                    catch (RuntimeBinderException)
                    {
                    }
                    catch (JsonReaderException)
                    {
                    }
                }
                // Logged whether or not any entries were parsed from the reply.
                Logger.Log("Response", "Safe Sender List Result:", true);

                // The auto-approve step runs even when the first request failed or returned
                // nothing.
                if (autoApproveSafeSenders)
                {
                    INI.INIFile ini = new INI.INIFile(
                        Path.Combine(
                            addinLocalAppPath,
                            AddInSettings.LocalIniFileName
                            )
                        );

                    // Only Computer_OID is needed here. Without it the auto-approve request is
                    // skipped, and the list holds just the first reply's entries.
                    string GUID_Computer = ini.INIReadValue(
                    AddInSettings.SectionName, AddInSettings.AKey_Computer_OID, "");

                    if (!string.IsNullOrEmpty(GUID_Computer))
                    {
                        // The body is the JSON object {"Computer_OID" : "<id>"}. It is assembled
                        // as text with the identifier placed between quotes, rather than
                        // serialized like the other request bodies.
                        string resultWR =
                                    AddInWebClient.PostRequest(
                                        AddInFunctions.EmailSecQueryURL + "ReportSafeSenders",
                                        "application/json",
                                        "{\"Computer_OID\" : \"" + GUID_Computer + "\"}",
                                        queryTimeout);

                        if (!string.IsNullOrEmpty(resultWR))
                        {
                            // 1st attempt, store in Safe Sender List:
                            try
                            {
                                // Parsed the same way as the first reply, but only
                                // RuntimeBinderException is caught here. A reply that is not JSON
                                // reaches the outer catch, which logs it and still returns the
                                // entries from the first reply.
                                dynamic data = JToken.Parse(resultWR);
                                for (int i = 0; i < data.Items.Count; i++)
                                {
                                    queryResult.Add(data.Items[i].Value);
                                }
                            }
                            catch (RuntimeBinderException)
                            {
                            }
                        }

                        Logger.Log("Response", "Safe Sender List (AutoApprove) Result:" + GUID_Computer, true);
                    }
                    else
                    {
                        Logger.Log("Response", "No GUID_Computer value was found.", true);
                    }
                }

                Logger.Log("Response", "Exiting.", false);
            }
            catch (Exception ex)
            {
                Logger.Log("Response",
                    "Exception caught, sending empty string.", false);

                Logger.Log("Response", ex.Message ?? "", false);
                Logger.Log("Response", ex.StackTrace ?? "", false);
            }

            // Returned even after an exception, so the caller can receive a partial list. An empty
            // list means nothing was added, not necessarily that the server holds no safe senders.
            return queryResult;
        }

        /// <summary>
        /// Posts the caller's domains or links and returns the raw reply text for the caller to
        /// parse. For ["example.com"] the body is {"Domains_Or_Links":["example.com"]}. A null list
        /// is written as "Domains_Or_Links":null, since no null handling is set. An empty reply or
        /// any exception gives null.
        /// </summary>
        public static string GetCategoriesFromServer(List<string> domainsOrLinks, int queryTimeout)
        {
            string queryResult = null;
            try
            {
                dynamic request = new ExpandoObject();
                request.Domains_Or_Links = domainsOrLinks;
                string jsonData = JsonConvert.SerializeObject(request, Formatting.None);

                string result = AddInWebClient.PostRequest(
                    AddInFunctions.EmailSecQueryURL + "GetDomainsCategory",
                    "application/json",
                    jsonData,
                    queryTimeout);

                // Unlike the other two methods that return a string, this one lets a
                // whitespace-only reply pass the check and returns it as is.
                if (!string.IsNullOrEmpty(result))
                {
                    Logger.Log("Response", "Email AddIn Categories Result:", true);

                    queryResult = result;
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Response",
                    "Exception caught, sending empty string.", false);

                Logger.Log("Response", ex.Message ?? "", false);
                Logger.Log("Response", ex.StackTrace ?? "", false);
            }

            return queryResult;
        }

        /// <summary>
        /// Fetches any URL the caller gives, using a fixed timeout instead of one supplied by the
        /// caller. It returns the reply text, or null when the reply is null or whitespace or when
        /// an exception is caught. Nothing is logged on success.
        /// </summary>
        public static string GetRequestResponseForURL(string queryUrl)
        {
            string queryResult = null;
            try
            {
                string result = AddInWebClient.GetRequest(
                    queryUrl,
                    2);    // 2 second timeout

                if (!string.IsNullOrWhiteSpace(result))
                {
                    queryResult = result;
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Response",
                    "Exception caught, sending empty string.", false);

                Logger.Log("Response", ex.Message ?? "", false);
                Logger.Log("Response", ex.StackTrace ?? "", false);
            }

            return queryResult;
        }

        /// <summary>
        /// Downloads the reports assigned to this computer and stores the raw reply as the
        /// AssignedReports file in the reports folder. Nothing is returned, so the outcome shows
        /// only in that file and the log. The file keeps its previous contents when the identifier
        /// is missing, the request yields nothing, or the reply has no items.
        /// </summary>
        public static void GetReportMessagesAndSaveToJson(string addinLocalAppPath, int queryTimeout)
        {
            try
            {
                string localFolderPath = Path.Combine(addinLocalAppPath, AddInFolderNames.FolderNameReports);

                INI.INIFile ini = new INI.INIFile(
                    Path.Combine(
                        addinLocalAppPath,
                        AddInSettings.LocalIniFileName
                        )
                    );

                // Get values to be sent to server based on user selection
                string Computer_OID_for_Reports = ini.INIReadValue(
                    AddInSettings.SectionName, AddInSettings.AKey_Computer_OID_For_Reports, "");

                // Uses the separate Computer_OID_For_Reports key, not Computer_OID. When it is
                // empty, no request is sent.
                if (!string.IsNullOrEmpty(Computer_OID_for_Reports))
                {
                    dynamic request = new ExpandoObject();
                    request.Computer_OID = Computer_OID_for_Reports;
                    string jsonData = JsonConvert.SerializeObject(request, Formatting.Indented,
                        new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

                    string result = AddInWebClient.PostRequest(
                        AddInFunctions.EmailSecQueryURL + "GetReportMessages",
                        "application/json",
                        jsonData,
                        queryTimeout);

                    if (!string.IsNullOrEmpty(result))
                    {
                        try
                        {
                            // A reply without Items throws a RuntimeBinderException at the Count
                            // check and is ignored. A reply that is not JSON throws a
                            // JsonReaderException, which only the outer catch handles.
                            dynamic data = JToken.Parse(result);

                            // The whole reply text is saved, not just the Items array, and only
                            // when it holds at least one item. An empty Items array leaves the
                            // older file in place rather than clearing it.
                            if (data.Items.Count > 0)
                            {
                                // Delete the assigned reports file if it already exists:
                                var localFilePath = Path.Combine(localFolderPath, AddInFileNames.AssignedReports);
                                // Because the old file is deleted first, a failure in the write
                                // below leaves the previous list already gone.
                                if (File.Exists(localFilePath))
                                {
                                    File.Delete(localFilePath);
                                }

                                // Save new list of Assigned Reports:
                                Directory.CreateDirectory(localFolderPath);
                                // The folder is created just before this write because writing
                                // into a missing folder throws; CreateDirectory does nothing when
                                // the folder already exists.
                                File.WriteAllText(localFilePath, result);
                            }
                        }
                        catch (RuntimeBinderException)
                        {
                        }
                    }
                    // Logged after any request, whether or not the file was replaced.
                    Logger.Log("Response", "Assigned Reports - Result:" + Computer_OID_for_Reports, true);
                }
                else
                {
                    Logger.Log("Response", "No Computer_OID_For_Reports value was found.", true);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Response",
                    "Exception caught.", false);

                Logger.Log("Response", ex.Message ?? "", false);
                Logger.Log("Response", ex.StackTrace ?? "", false);
            }
        }

        /// <summary>
        /// Fetches the list of items to delete and stores the raw reply as the DeleteReports file.
        /// It follows the same parse, replace and keep-on-empty steps as the assigned reports
        /// method. No INI identifier is read, so the request does not depend on the INI file.
        /// </summary>
        public static void GetItemsToBeDeletedAndSaveToJson(string addinLocalAppPath, int queryTimeout)
        {
            try
            {
                string localFolderPath = Path.Combine(addinLocalAppPath, AddInFolderNames.FolderNameReports);

                dynamic request = new ExpandoObject();
                // The body is {"File_Type":"Delete"}. The search method calls the same
                // GetReportFiles endpoint without this field.
                request.File_Type = "Delete";
                string jsonData = JsonConvert.SerializeObject(request, Formatting.None);

                string result = AddInWebClient.PostRequest(
                    AddInFunctions.EmailSecQueryURL + "GetReportFiles",
                    "application/json",
                    jsonData,
                    queryTimeout);

                if (!string.IsNullOrEmpty(result))
                {
                    try
                    {
                        dynamic data = JToken.Parse(result);

                        // An empty Items array keeps the previous DeleteReports file, so items
                        // already listed there stay listed until a reply with items replaces it.
                        if (data.Items.Count > 0)
                        {
                            // Delete the file list if it already exists:
                            var localFilePath = Path.Combine(localFolderPath, AddInFileNames.DeleteReports);
                            if (File.Exists(localFilePath))
                            {
                                File.Delete(localFilePath);
                            }

                            // Save new list of files to be deleted:
                            Directory.CreateDirectory(localFolderPath);
                            File.WriteAllText(localFilePath, result);
                        }
                    }
                    catch (RuntimeBinderException)
                    {
                    }
                }
                Logger.Log("Response", "Items to be Deleted - Result:", true);
            }
            catch (Exception ex)
            {
                Logger.Log("Response",
                    "Exception caught.", false);

                Logger.Log("Response", ex.Message ?? "", false);
                Logger.Log("Response", ex.StackTrace ?? "", false);
            }
        }

        /// <summary>
        /// Fetches the messages to search for and saves the raw reply as the SearchMessages file,
        /// using the same steps as the other two report methods.
        /// </summary>
        public static void GetSearchItemsAndSaveToJson(string addinLocalAppPath, int queryTimeout)
        {
            try
            {
                string localFolderPath = Path.Combine(addinLocalAppPath, AddInFolderNames.FolderNameReports);

                // Posts an empty body to GetReportFiles, the endpoint the delete method calls with
                // File_Type set to "Delete", and sends no identifier.
                string result = AddInWebClient.PostRequest(
                    AddInFunctions.EmailSecQueryURL + "GetReportFiles",
                    "application/json",
                    "",
                    queryTimeout);

                if (!string.IsNullOrEmpty(result))
                {
                    try
                    {
                        dynamic data = JToken.Parse(result);

                        // As in the other report methods, a missing Items member is ignored, and a
                        // reply with no items leaves the existing SearchMessages file untouched.
                        if (data.Items.Count > 0)
                        {
                            // Delete the file list if it already exists:
                            var localFilePath = Path.Combine(localFolderPath, AddInFileNames.SearchMessages);
                            if (File.Exists(localFilePath))
                            {
                                File.Delete(localFilePath);
                            }

                            // Save new list of search messages:
                            Directory.CreateDirectory(localFolderPath);
                            // Each of the three report methods writes its own file name in the
                            // same reports folder, so running them in any order does not overwrite
                            // another method's file.
                            File.WriteAllText(localFilePath, result);
                        }
                    }
                    catch (RuntimeBinderException)
                    {
                    }
                }
                Logger.Log("Response", "Search Messages - Result:", true);
            }
            catch (Exception ex)
            {
                Logger.Log("Response",
                    "Exception caught.", false);

                Logger.Log("Response", ex.Message ?? "", false);
                Logger.Log("Response", ex.StackTrace ?? "", false);
            }
        }
    }
}
