/*
 * Runs as a background component that reads a query address from a shared INI settings file, loads
 * settings from a server, and then drives two System.Timers timers whose callbacks run on
 * thread-pool threads. The keepalive timer rebuilds the list of users with active terminal
 * sessions (through Cassia), fetches report, deletion and search data into each user's local
 * folder, and passes settings to that folder. It also resets its own interval and starts or stops
 * the analysis timer. The analysis timer finds each active user's profile through the SID and
 * registry, loads queued email JSON files into EmailsToAnalyzeList, and runs analysis on each
 * email. InitializeProcess must be called first, since it configures and starts the timers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Cassia;
using Microsoft.Win32;
using Newtonsoft.Json;
using Timer = System.Timers.Timer;

namespace AddIn.Service.AddIn
{

	public class AddInFunctions
	{
		/// <summary>
		/// Shared settings folder under the machine-wide application data directory;
		/// GlobalSettings.ini is read from here.
		/// </summary>
		public static readonly string AddinGlobalAppPath =
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorviNor",
				"EmailSec");
		public static INI.INIFile GlobalSettingsINI;
		/// <summary>
		/// Built by InitializeProcess as Address + "?" + Parameters, so Address svc/q and
		/// Parameters a=1 give svc/q?a=1.
		/// </summary>
		public static string EmailSecQueryURL = null;

		/// <summary>
		/// Cleared and refilled on each keepalive tick; the refill and the snapshot in
		/// GetEmailsToAnalyzeFromJsonFiles both lock this list.
		/// </summary>
		public List<string> ActiveUserNames;
		public AddInSettings GlobalServerSettings;
		public List<AddInSettings> UserSpecificSettings;

		/// <summary>
		/// Filled and drained inside AnalysisTimerOnTime while _analysisLock is held.
		/// </summary>
		public List<AddInEmailProperties> EmailsToAnalyzeList;

		Timer _addinKeepaliveTimer;
		Timer _analysisTimer;
		/// <summary>
		/// Taken with Monitor.TryEnter, so an overlapping analysis tick returns at once instead of
		/// waiting.
		/// </summary>
		readonly object _analysisLock = new object();

		public AddInFunctions()
		{
			ActiveUserNames = new List<string>();
			GlobalServerSettings = new AddInSettings();
			UserSpecificSettings = new List<AddInSettings>();

			EmailsToAnalyzeList = new List<AddInEmailProperties>();

			// The timers are created here but are not configured; InitializeProcess sets their
			// intervals, attaches the handlers and starts them.
			_addinKeepaliveTimer = new Timer();
			_analysisTimer = new Timer();
		}

		/// <summary>
		/// Any failure is logged and rethrown to the caller, and a failure before the keepalive
		/// timer starts leaves both timers stopped.
		/// </summary>
		public void InitializeProcess()
		{
			try
			{

				Logger.Log("AddInFunctions::InitializeProcess() Started init process", "", false);

				if (File.Exists(Path.Combine(AddinGlobalAppPath, "GlobalSettings.ini")) == false)
					throw new Exception("AddInFunctions::InitializeProcess() Failed to find GlobalSettings.ini file in " + Path.Combine(AddinGlobalAppPath, "GlobalSettings.ini"));

				GlobalSettingsINI = new INI.INIFile(Path.Combine(AddinGlobalAppPath, "GlobalSettings.ini"));
				// A missing or empty Address entry stops the start-up here.
				if (GlobalSettingsINI.INIReadValue("QueryURL", "Address", "") == "")
					throw new Exception("AddInFunctions::InitializeProcess() Failed to find GlobalSettings.ini file in " + Path.Combine(AddinGlobalAppPath, "GlobalSettings.ini"));

				string queryAddress = GlobalSettingsINI.INIReadValue("QueryURL", "Address", "");
				string queryParameters = GlobalSettingsINI.INIReadValue("QueryURL", "Parameters", "");
				// An empty Parameters value also ends start-up, because the repeated reads return
				// the same keys.
				if (queryAddress.Equals("") || queryParameters.Equals(""))
				{
					queryAddress = GlobalSettingsINI.INIReadValue("QueryURL", "Address", "");
					queryParameters = GlobalSettingsINI.INIReadValue("QueryURL", "Parameters", "");
					if (queryAddress.Equals("") || queryParameters.Equals(""))
						throw new Exception(
							"AddInFunctions::InitializeProcess() Failed to get URL or query parameters from settings file: " +
							Path.Combine(AddinGlobalAppPath, "GlobalSettings.ini"));
				}
				EmailSecQueryURL = queryAddress + "?" + queryParameters;

				// Called before the timers are set up, and usePMForNetworkAndAnalysis is read from
				// these settings a few lines below.
				GlobalServerSettings.GetSettingsFromServer();

				Logger.Log("AddInFunctions::InitializeProcess() Init process done", "", true);

				// Initiate keep alive routine
				_addinKeepaliveTimer.Interval = 10000;// single step is Miliseconds
				_addinKeepaliveTimer.Elapsed += AddinKeepaliveTimerOnTime;
				_addinKeepaliveTimer.Start();
				Logger.Log("AddInFunctions::InitializeProcess() Starting keepalive timer", string.Format("interval: {0}", _addinKeepaliveTimer.Interval), true);

				// Initiate email analysis routine
				_analysisTimer.Interval = 2000; // single step is Miliseconds
				_analysisTimer.Elapsed += AnalysisTimerOnTime;
				// The handler is attached even when analysis is off, so a later keepalive tick
				// only has to start or stop the timer.
				if (GlobalServerSettings.usePMForNetworkAndAnalysis)
				{
					_analysisTimer.Start();
					Logger.Log("AddInFunctions::InitializeProcess() Starting email analysis timer", string.Format("interval: {0}", _analysisTimer.Interval), true);
				}
				Logger.Log("AddInFunctions::InitializeProcess()", "Ended", false);
			}
			catch (Exception ex)
			{
				Logger.Log("AddInFunctions.InitializeProcess()", "Exception occured", false);
				Logger.Log("AddInFunctions.InitializeProcess()", ex.Message, false);
				Logger.Log("AddInFunctions.InitializeProcess()", ex.StackTrace, false);
				throw;
			}
		}

		/// <summary>
		/// Each tick refreshes the users, runs the three per-user fetches and the settings update,
		/// and then applies the interval and analysis switch from GlobalServerSettings. An
		/// exception is logged and ends the tick, so users later in the loop are skipped until the
		/// next tick.
		/// </summary>
		private void AddinKeepaliveTimerOnTime(object sender, System.Timers.ElapsedEventArgs args)
		{
			try
			{
				Logger.Log("AddInFunctions::AddinKeepaliveTimerOnTime()", "Started", false);

				UpdateActiveUsersList();
				Logger.Log("AddInFunctions::AddinKeepaliveTimerOnTime()",
						string.Format("Active users count: {0}", ActiveUserNames.Count), true);

				foreach (string username in ActiveUserNames)
				{
					// The three fetches below write their JSON here, and UpdateSettingsForUser
					// receives the same folder.
					string userPath = @"C:\Users\" + username + @"\AppData\Local\FTD_HoBBiT\EmailSec";

					AddInAPIFunctions.GetReportMessagesAndSaveToJson(userPath, GlobalServerSettings.queryTimeout);
					AddInAPIFunctions.GetItemsToBeDeletedAndSaveToJson(userPath, GlobalServerSettings.queryTimeout);
					AddInAPIFunctions.GetSearchItemsAndSaveToJson(userPath, GlobalServerSettings.queryTimeout);

					GlobalServerSettings.UpdateSettingsForUser(userPath);
				}

				// Update timer if setting changed meanwhile
				_addinKeepaliveTimer.Interval = GlobalServerSettings.trackingKeepaliveTime * 60000;
				
				if (GlobalServerSettings.usePMForNetworkAndAnalysis)
				{
					// Calling Start on a timer that is already running changes nothing, so
					// repeating it on every tick has no further effect.
					_analysisTimer.Start();
					Logger.Log(
						"AddInFunctions::AddinKeepaliveTimerOnTime() started (again?) email analysis timer",
						string.Format("interval: {0}", _analysisTimer.Interval), true);
				}
				else
				{
					_analysisTimer.Stop();
					Logger.Log("AddInFunctions::AddinKeepaliveTimerOnTime() stopped email analysis timer", "", true);
				}
				
				Logger.Log("AddInFunctions::AddinKeepaliveTimerOnTime() ended", "", false);
			}
			catch (Exception ex)
			{
				Logger.Log("AddInFunctions::AddinKeepaliveTimerOnTime()", "Exception occured", false);
				Logger.Log("AddInFunctions::AddinKeepaliveTimerOnTime()", ex.Message, false);
				Logger.Log("AddInFunctions::AddinKeepaliveTimerOnTime()", ex.StackTrace, false);
			}
		}

		/// <summary>
		/// Errors in the loop are caught once for the whole batch. If analysis of one email throws,
		/// that email and the rest stay in the list and are retried on the next tick. Their source
		/// files are already deleted, so the list is the only copy. A tick that comes while the
		/// previous one still runs is skipped.
		/// </summary>
		private void AnalysisTimerOnTime(object sender, System.Timers.ElapsedEventArgs args)
		{
			// The early return comes before the try, so Exit in the finally runs only when the
			// lock was actually taken.
			if (!System.Threading.Monitor.TryEnter(_analysisLock))
				return;
			try
			{
				GetEmailsToAnalyzeFromJsonFiles();
				if (EmailsToAnalyzeList.Count != 0)
				{
					Logger.Log("AddInFunctions::AnalysisTimerOnTime() Emails to be analyzed", string.Format("count: {0}", EmailsToAnalyzeList.Count), false);
					// The loop walks a copy so that Remove on the live list does not break the
					// enumeration, and an email is removed only after StartAnalysisProcess
					// returns.
					foreach (AddInEmailProperties email in new List<AddInEmailProperties>(EmailsToAnalyzeList))
					{
						email.StartAnalysisProcess(GlobalServerSettings);
						EmailsToAnalyzeList.Remove(email);
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Log("AddInFunctions.AnalysisTimerOnTime()", "Exception occured", false);
				Logger.Log("AddInFunctions.AnalysisTimerOnTime()", ex.Message, false);
				Logger.Log("AddInFunctions.AnalysisTimerOnTime()", ex.StackTrace, false);
			}
			finally
			{
				System.Threading.Monitor.Exit(_analysisLock);
			}
		}

		/// <summary>
		/// For each active user, each queued file in
		/// &lt;profile&gt;\AppData\Local\FTD_HoBBiT\EmailSec\Email_analysis_paths\Outlook is loaded into
		/// EmailsToAnalyzeList and deleted. Files whose names start with "EmailCheck" are skipped,
		/// and so is any email that already has an EmailCheck_&lt;name&gt;_Done.json marker. A file
		/// that does not parse is logged and left for a later tick.
		/// </summary>
		void GetEmailsToAnalyzeFromJsonFiles()
		{
			try
			{
				Logger.Log("AddInFunctions::GetEmailsToAnalyzeFromJsonFiles()", "", false);
				string[] userNames;
				// The snapshot uses the same lock as UpdateActiveUsersList, so a keepalive refresh
				// cannot change the collection while this loop runs.
				lock (ActiveUserNames)
					userNames = ActiveUserNames.ToArray();
				foreach (string username in userNames)
				{
					// Returns null when the SID or the registry lookup fails, and that user is
					// then logged and skipped.
					string userProfilePath = GetUserProfilePath(username);
					if (string.IsNullOrEmpty(userProfilePath) == false)
					{
						string analysisPath = Path.Combine(userProfilePath, "AppData", "Local", "FTD_HoBBiT", "EmailSec", "Email_analysis_paths", "Outlook");
						if (string.IsNullOrEmpty(analysisPath) == true)
							analysisPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FTD_HoBBiT", "EmailSec", "Email_analysis_paths", "Outlook");

						if (Directory.Exists(analysisPath))
						{
							var foundEmails = Directory.GetFiles(analysisPath);
							foreach (var foundEmail in foundEmails)
							{
								string fileName = Path.GetFileNameWithoutExtension(foundEmail);
								// Names starting with EmailCheck are marker files and never queued
								// emails.
								if (fileName.StartsWith("EmailCheck") == false)
								{
									// For abc123.json, fileName is abc123, and the file is skipped
									// while EmailCheck_abc123_Done.json exists.
									if (File.Exists(Path.Combine(analysisPath, "EmailCheck_" + fileName + "_Done.json")) ==
									    false)
									{
										string jsonFileContent = "";
										using (StreamReader sr = new StreamReader(foundEmail))
										{
											jsonFileContent = sr.ReadToEnd();
										}

										AddInEmailProperties email = new AddInEmailProperties();

										try
										{
											// PopulateObject fills the new instance from the JSON
											// text. Only JsonException is caught here, so other
											// errors go to the outer catch and end the scan for
											// every remaining user.
											JsonConvert.PopulateObject(jsonFileContent, email);
										}
										catch (JsonException ex)
										{
											Logger.Log("AddInFunctions::GetEmailsToAnalyzeFromJsonFiles() Failed to parse " + foundEmail, ex.Message, false);
											continue;
										}

										// These two values are set after parsing, so they override
										// any members of the same name in the JSON.
										email.emailAnalysisPath = analysisPath;
										email.emailItemId = fileName;
										EmailsToAnalyzeList.Add(email);

										// Delete Email json file
										File.Delete(foundEmail);
									}
								}
							}
						}
					}
					else
					{
						Logger.Log("AddInFunctions::GetEmailsToAnalyzeFromJsonFiles() Failed to get userprofile path", "username: " + username, false);
					}
				}
				Logger.Log("AddInFunctions::GetEmailsToAnalyzeFromJsonFiles()", "Sucessedly ended.", false);

			}
			catch (Exception ex)
			{
				Logger.Log("AddInFunctions::GetEmailsToAnalyzeFromJsonFiles()", "Exception occured", false);
				Logger.Log("AddInFunctions::GetEmailsToAnalyzeFromJsonFiles()", ex.Message, false);
				Logger.Log("AddInFunctions::GetEmailsToAnalyzeFromJsonFiles()", ex.StackTrace, false);
			}
		}

		/// <summary>
		/// If session enumeration throws, the list stays empty or partly filled until the next
		/// keepalive tick.
		/// </summary>
		void UpdateActiveUsersList()
		{
			try
			{
				Logger.Log("AddInFunctions::UpdateActiveUsersList()", "Started", true);
				lock (ActiveUserNames)
				{
					ActiveUserNames.Clear();

					var manager = new TerminalServicesManager();
					foreach (ITerminalServicesSession session in manager.GetSessions())
					{
						// Only sessions that are in the Active state and have a user name are
						// counted, so disconnected sessions are left out.
						if (string.IsNullOrEmpty(session.UserName) == false &&
						    session.ConnectionState == ConnectionState.Active)
						{
							ActiveUserNames.Add(session.UserName);
						}
					}
				}
				Logger.Log("AddInFunctions::UpdateActiveUsersList() ", string.Format("Successfully ended with active users count: {0}", ActiveUserNames.Count), true);

			}
			catch (Exception ex)
			{
				Logger.Log("AddInFunctions::UpdateActiveUsersList()", "Exception occured", false);
				Logger.Log("AddInFunctions::UpdateActiveUsersList()", ex.Message, false);
				Logger.Log("AddInFunctions::UpdateActiveUsersList()", ex.StackTrace, false);
			}
		}

		/// <summary>
		/// Reads ProfileImagePath from the machine ProfileList key for the user's SID. It returns
		/// null when there is no SID, no key or any exception, and a caller that already has the
		/// SID can pass it to skip the lookup.
		/// </summary>
		private string GetUserProfilePath(string userName, string userSID = null)
		{
			try
			{
				Logger.Log("AddInFunctions::GetUserProfilePath()", "Started for user: " + userName, true);

				if (string.IsNullOrEmpty(userSID))
					userSID = GetUserSID(userName);

				if (string.IsNullOrEmpty(userSID) == false)
				{
					string subKeyPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + userSID;

					var subKey = Registry.LocalMachine.OpenSubKey(subKeyPath);
					if (subKey == null)
						return null;

					// The as-cast gives null when the value is missing or is not a string, and
					// GetValue expands environment variables in expandable strings by default.
					string userprofile = subKey.GetValue("ProfileImagePath") as string;
					subKey.Close();

					Logger.Log("AddInFunctions::GetUserProfilePath()",
						"Successfully ended with userprofile: " + userprofile + " for user: " + userName, true);
					return userprofile;
				}
				else
				{
					Logger.Log("AddInFunctions::GetUserProfilePath() Failed to get UserSID",
						"Userprofile path search skipped for user: " + userName, true);
					return null;
				}
			}
			catch (Exception ex)
			{
				Logger.Log("AddInFunctions::GetUserProfilePath()", "Exception occured", false);
				Logger.Log("AddInFunctions::GetUserProfilePath()", ex.Message, false);
				Logger.Log("AddInFunctions::GetUserProfilePath()", ex.StackTrace, false);
				return null;
			}
		}

		/// <summary>
		/// NTAccount.Translate throws for a name that cannot be mapped, and that case is logged and
		/// returns null instead of a SID string.
		/// </summary>
		private string GetUserSID(string userName)
		{
			try
			{
				Logger.Log("AddInFunctions::GetUserSID()", "Started for user: " + userName, true);

				var user = new System.Security.Principal.NTAccount(userName);
				var userSID = (System.Security.Principal.SecurityIdentifier)user.Translate(typeof(System.Security.Principal.SecurityIdentifier));
				Logger.Log("AddInFunctions::GetUserSID()", "Successfully ended with SID: " + userSID.ToString() + " for user: " + userName, true);

				return userSID.ToString();
			}
			catch (Exception ex)
			{
				Logger.Log("AddInFunctions::GetUserSID()", "Exception occured", false);
				Logger.Log("AddInFunctions::GetUserSID()", ex.Message, false);
				Logger.Log("AddInFunctions::GetUserSID()", ex.StackTrace, false);
				return null;
			}
		}
	}
}
