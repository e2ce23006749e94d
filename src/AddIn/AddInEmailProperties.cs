/*
 * Runs a link and domain risk analysis for one email and writes the result to JSON files.
 * StartAnalysisProcess is the entry point. It first fills in the missing categories for domains
 * and links from a server lookup, then sets the harmful and notification flags from those
 * categories and saves a first snapshot. Next it lets the tags object inspect this instance and
 * optionally fetches link pages to look for form inputs, then saves a final snapshot. The domains
 * list, with its links, is the shared state: each step reads or updates the categories and flags
 * that earlier steps left on it.
 */
using HtmlAgilityPack;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace AddIn.Service.AddIn
{
    public class AddInEmailProperties
    {
        /// <summary>
        /// Folder and item id that locate the result files; both are kept out of the serialized
        /// JSON.
        /// </summary>
        string _emailAnalysisPath;
        string _emailItemId;
        bool _isSenderSafe;
        List<AddInDomainType> _domains;
        bool _isHarmfulDomainCategoryFound;
        bool _isNotificationDomainCategoryFound;
        AddInEmailTags _tags;

        /// <summary>
        /// Starts strings as empty and collections as empty lists so later lookups and
        /// serialization never meet null; the boolean flags start false.
        /// </summary>
        public AddInEmailProperties()
        {
            _emailAnalysisPath = "";
            _emailItemId = "";
            _domains = new List<AddInDomainType>();
            _tags = new AddInEmailTags();
        }

        /// <summary>
        /// The three ignored members (path, item id and sender-safe flag) drive the analysis but
        /// are not written to the result files.
        /// </summary>
        [JsonIgnore]
        public string emailAnalysisPath { get => _emailAnalysisPath; set => _emailAnalysisPath = value; }
        [JsonIgnore]
        public string emailItemId { get => _emailItemId; set => _emailItemId = value; }
        [JsonIgnore]
        public bool isSenderSafe { get => _isSenderSafe; set => _isSenderSafe = value; }
        public List<AddInDomainType> domains { get => _domains; set => _domains = value; }
        public bool isHarmfulDomainCategoryFound { get => _isHarmfulDomainCategoryFound; set => _isHarmfulDomainCategoryFound = value; }
        public bool isNotificationDomainCategoryFound { get => _isNotificationDomainCategoryFound; set => _isNotificationDomainCategoryFound = value; }
        public AddInEmailTags tags { get => _tags; set => _tags = value; }

        public void StartAnalysisProcess(AddInSettings settings)
        {
            try
            {
                // Steps run in a fixed order: categories feed the harmful and notification flags,
                // and the tags step runs before form analysis because form analysis reads
                // tags.risky_email and tags.first_time_seen. Each step catches its own errors, so
                // one failing step does not stop the others; an exception thrown out of the tag
                // step skips form analysis and the final save.
                Logger.Log("AnalyzeEmail", "Started analysis for email item " + _emailItemId + ".", false);

                // "Not in GTI database yet" and the empty string both mark an item as
                // uncategorized throughout this method. At most two server requests are made.
                // After each request the counter drops by one if any domain is still
                // uncategorized, and goes to zero otherwise. It drops even when the request
                // returned nothing, so a failed first call still leaves exactly one retry.
                GetCategories(settings.phishing_email_addin_trusted_domains, settings.queryTimeout);

                CheckForHarmfulAndNotificationCatagories(settings.deleteCategories, settings.notifyCategories);

                SaveAnalysisResultToJsonFile(false);

                _tags.AnalyzeEmailForTags(this);

                AnalyzeURLSForHtmlForm(settings);

                SaveAnalysisResultToJsonFile(true);

                Logger.Log("AnalyzeEmail", _emailItemId + " email item analysis completed.", true);
            }
            catch (Exception ex)
            {
                Logger.Log("AnalyzeEmail", "An error occured during email analysis process.", false);
                Logger.Log("AnalyzeEmail", ex.Message ?? "", false);
                Logger.Log("AnalyzeEmail", ex.StackTrace ?? "", false);
            }
        }

        public void GetCategories(List<string> phishing_email_addin_trusted_domains, int queryTimeout)
        {
            try
            {
                Logger.Log("AnalyzeEmail", "Started to fetching categories from API.", true);

                //domains which are not categorized yet
                if (domains.Any(d => d.category == "Not in GTI database yet" || d.category == ""))
                {
                    //hunter server analysis request can be made twice
                    int maximumRequest = 2;
                    while (maximumRequest > 0)
                    {   
                        // The size check runs before each domain's batch of links is added, so one
                        // domain with many links can push the list past 50. Only links that are
                        // not trusted, not in the exception list and still uncategorized are sent,
                        // identified by their href.
                        List<string> requestListOfDomain = new List<string>();
                        //create link list for hunter server analysis request by adding untrusted uncategorized links until there are 50 items
                        foreach (var domainItem in domains)
                        {
                            if (requestListOfDomain.Count < 50)
                                requestListOfDomain.AddRange(domainItem.links.Where(l => !phishing_email_addin_trusted_domains.Any(t => l.domain.Equals(t) || l.domain.EndsWith("." + t)) && !l.isDomainInExceptionList && (l.category == "" || l.category == "Not in GTI database yet")).Select(link => link.href).ToList());
                            else
                                break;
                        }

                        //add the untrusted uncategorized sender domain to the request
                        AddInDomainType domainForSecondRequest = domains.Where(d => d.isSenderDomain && !phishing_email_addin_trusted_domains.Any(t => d.domain.Equals(t) || d.domain.EndsWith("." + t)) && (d.category == "" || d.category == "Not in GTI database yet")).FirstOrDefault();
                        // Only the first sender domain that is untrusted and uncategorized is
                        // added. Trusted matching is an exact match or a subdomain match, so with
                        // "example.com" trusted, "mail.example.com" matches and "badexample.com"
                        // does not.
                        if (domainForSecondRequest != null)
                            requestListOfDomain.Add(domainForSecondRequest.domain);

                        //hunter server analysis request
                        string jsonResult = AddInAPIFunctions.GetCategoriesFromServer(requestListOfDomain, queryTimeout);
                        //skip the response processing if any error occured on the server or connection
                        if (!string.IsNullOrEmpty(jsonResult))
                        {
                            //convert the response to json for key value readings
                            dynamic jsonObject = JToken.Parse(jsonResult);
                            //reads all the links and check their status
                            foreach (var domainItem in domains)
                                foreach (var linkItem in domainItem.links)
                                    if (linkItem.category == "" || linkItem.category == "Not in GTI database yet")
                                    {
                                        // The response is read as an object whose data member is
                                        // keyed by href for links and by domain name for domains,
                                        // each entry with a category. Trusted or excepted links
                                        // get "Trusted" locally without a server value, and links
                                        // missing from the response keep the uncategorized marker
                                        // so the second round requests them again.
                                        if (phishing_email_addin_trusted_domains.Any(t => linkItem.domain.Equals(t) || linkItem.domain.EndsWith("." + t)) || linkItem.isDomainInExceptionList)
                                        {
                                            linkItem.category = "Trusted";
                                        }
                                        else
                                        {
                                            //give the category from the server response or set it to unknown if not found
                                            linkItem.category = jsonObject.data[linkItem.href] != null ? jsonObject.data[linkItem.href].category : "Not in GTI database yet";
                                        }
                                    }
                            //reads all the domains and check their status
                            foreach (var domainItem in domains)
                            {
                                if (domainItem.category == "" || domainItem.category == "Not in GTI database yet")
                                {
                                    // Domains run after links on purpose: a domain absent from the
                                    // response takes the category of its first categorized link,
                                    // and "Trusted" counts as categorized here. For example, a
                                    // domain whose links are ("" , "Trusted") becomes "Trusted".
                                    if (phishing_email_addin_trusted_domains.Any(t => domainItem.domain.Equals(t) || domainItem.domain.EndsWith("." + t)) || domainItem.isInExceptionList)
                                    {
                                        domainItem.category = "Trusted";
                                        continue;
                                    }

                                    // A domain present in the response but with an empty category
                                    // falls back to the uncategorized marker rather than to its
                                    // links.
                                    if (jsonObject.data[domainItem.domain] != null)
                                    {
                                        //give the category from the server response or set it to unknown if it is empty
                                        if (jsonObject.data[domainItem.domain] == null || (jsonObject.data[domainItem.domain] != null && string.IsNullOrEmpty((string)jsonObject.data[domainItem.domain].category)))
                                            domainItem.category = "Not in GTI database yet";
                                        else
                                            domainItem.category = jsonObject.data[domainItem.domain].category;
                                    }
                                    else
                                    {
                                        //give the first categorized link category or set it to unknown if not found
                                        AddInLinkType categorizedLink = domainItem.links.Where(l => l.category != "" && l.category != "Not in GTI database yet").FirstOrDefault();
                                        domainItem.category = categorizedLink != null ? categorizedLink.category : "Not in GTI database yet";
                                    }
                                }
                            }
                        }

                        //decision whether the second request necessary or not
                        if (domains.Any(d => d.category == "Not in GTI database yet" || d.category == ""))
                            maximumRequest--;
                        else
                            maximumRequest = 0;
                    }
                }

                // Any parsing or network exception is logged and swallowed. Categories already
                // assigned before the failure stay in place.
                Logger.Log("AnalyzeEmail", "Categories fetch from API completed.", true);
            }
            catch (Exception ex)
            {
                Logger.Log("AnalyzeEmail", "An error occured during domains categorization.", false);
                Logger.Log("AnalyzeEmail", ex.Message ?? "", false);
                Logger.Log("AnalyzeEmail", ex.StackTrace ?? "", false);
            }
        }

        /// <summary>
        /// The flags are only ever set to true here, never reset, so a true value from an earlier
        /// call remains. Comparison ignores case through ToLower. Items in the exception list never
        /// count toward either flag.
        /// </summary>
        public void CheckForHarmfulAndNotificationCatagories(List<string> deleteCategories, List<string> notifyCategories)
        {
            try
            {
                Logger.Log("AnalyzeEmail", "Looking for if there is a harmful and notification categorized domain exists in email.", true);

                //check if there is a link which is harmful
                foreach (var deleteCategory in deleteCategories)
                {
                    // Once the harmful flag is set, the remaining delete categories skip the
                    // domain scan entirely. Both domain categories and link categories are checked
                    // against each category.
                    if (!isHarmfulDomainCategoryFound)
                        foreach (var domain in domains)
                        {
                            if (!domain.isInExceptionList && domain.category.ToLower() == deleteCategory.ToLower() && !isHarmfulDomainCategoryFound)
                            {
                                isHarmfulDomainCategoryFound = true;
                            }
                            foreach (var link in domain.links)
                                if (!link.isDomainInExceptionList && link.category.ToLower() == deleteCategory.ToLower() && !isHarmfulDomainCategoryFound)
                                    isHarmfulDomainCategoryFound = true;
                        }
                }

                //check if there is a link which is notification
                foreach (var notifyCategory in notifyCategories)
                {
                    // The same one-way scan runs for notification categories, independent of the
                    // harmful result.
                    if (!isNotificationDomainCategoryFound)
                        foreach (var domain in domains)
                        {
                            if (!domain.isInExceptionList && domain.category.ToLower() == notifyCategory.ToLower() && !isNotificationDomainCategoryFound)
                            {
                                isNotificationDomainCategoryFound = true;
                            }
                            foreach (var link in domain.links)
                                if (!link.isDomainInExceptionList && link.category.ToLower() == notifyCategory.ToLower() && !isNotificationDomainCategoryFound)
                                    isNotificationDomainCategoryFound = true;
                        }
                }

                Logger.Log("AnalyzeEmail", "Links checked for harmful and notification category domains.", true);

            }
            catch (Exception ex)
            {
                // A null category on a domain or link would throw from ToLower. That lands here,
                // and the flags stay as far as they had been set.
                Logger.Log("AnalyzeEmail", "An error occured during checking harmful and notification status.", false);
                Logger.Log("AnalyzeEmail", ex.Message ?? "", false);
                Logger.Log("AnalyzeEmail", ex.StackTrace ?? "", false);
            }
        }

        /// <summary>
        /// Fetches link pages and flags those whose HTML holds suspicious input fields, subject to
        /// settings and tag gates.
        /// </summary>
        public void AnalyzeURLSForHtmlForm(AddInSettings settings)
        {
            try
            {
                Logger.Log("AnalyzeEmail", "Looking for if there is a form fields within the URL HTML source code.", false);

                // Runs only for senders not marked safe and with the feature switched on. A
                // hunterMaximumURLCountToPerformFormAnalysis of 0 means no limit. Otherwise the
                // total link count across all domains must not exceed it: with a limit of 20, an
                // email with 21 links is skipped entirely.
                if (!isSenderSafe && settings.html_form_analysis_S == true && (settings.hunterMaximumURLCountToPerformFormAnalysis == 0 || (settings.hunterMaximumURLCountToPerformFormAnalysis > 0 && domains.Sum(d => d.links.Count) <= settings.hunterMaximumURLCountToPerformFormAnalysis)))
                {
                    // When the first-and-risky setting is on, only emails tagged risky or
                    // first-time-seen are analyzed.
                    if (settings.hunterPerformFormAnalysisForFirstAndRiskyEmails == false || (settings.hunterPerformFormAnalysisForFirstAndRiskyEmails == true && (tags.risky_email || tags.first_time_seen)))
                    {
                        // count advances for every link visited, including skipped or
                        // already-analyzed ones, so the check limit applies to link positions
                        // rather than to fetches. With hunterMaximumURLCheckCount 3 and five links
                        // in all, only the first three positions can be fetched and links four and
                        // five are marked analyzed and not suspicious. A limit of 0 fetches
                        // nothing.
                        int count = 0;
                        //URL goes one by one and if url analyzed then boolean flag is set
                        foreach (var domain in domains)
                        {
                            for (int i = 0; i < domain.links.Count; i++)
                            {
                                if (count <= settings.hunterMaximumURLCheckCount - 1)
                                {
                                    // Links already analyzed within the limit are left as they
                                    // are. This keeps an earlier result from being overwritten
                                    // when the method runs again.
                                    if (!domain.links[i].isDomainInExceptionList && !domain.links[i].isUrlAnalyzed)
                                    {
                                        //response for URL request API
                                        string response = AddInAPIFunctions.GetRequestResponseForURL(domain.links[i].href);
                                        //HTML parser and if it finds suspicious item then url flag is rised
                                        domain.links[i].isLinkHtmlSuspiciousByTag = CheckHtmlDocumentForSuspiciousTags(response, settings.hunterInputFieldTypes, settings.hunterInputFieldNames);
                                        domain.links[i].isUrlAnalyzed = true;
                                    }
                                    else if (domain.links[i].isDomainInExceptionList)
                                    {
                                        // Excepted links are marked analyzed and not suspicious
                                        // without any request.
                                        domain.links[i].isLinkHtmlSuspiciousByTag = false;
                                        domain.links[i].isUrlAnalyzed = true;
                                    }
                                }
                                else
                                {
                                    domain.links[i].isLinkHtmlSuspiciousByTag = false;
                                    domain.links[i].isUrlAnalyzed = true;
                                }
                                count++;
                            }
                        }
                    }
                    else
                        Logger.Log("AnalyzeEmail", "HTML form analysis is not active. Maybe it is turned off or this email sender domain is accepted safe or maximum URL count for analysis is reached.", false);
                }
                else
                {
                    Logger.Log("AnalyzeEmail", "HTML form analysis is not active. Maybe it is turned off or this email sender domain is accepted safe or maximum URL count for analysis is reached.", false);
                }

                Logger.Log("AnalyzeEmail", "Analysis completed for HTML forms.", false);
            }
            catch (Exception ex)
            {
                Logger.Log("AnalyzeEmail", "An error occured during checking URL form fields.", false);
                Logger.Log("AnalyzeEmail", ex.Message ?? "", false);
                Logger.Log("AnalyzeEmail", ex.StackTrace ?? "", false);
            }
        }

        /// <summary>
        /// JsonIgnore keeps the path, id and sender flag out of the file, so it holds the domains,
        /// the two flags and the tags. The prefix separates the two snapshots: for item id "abc",
        /// the first save writes "T_abc_result.json" and the final save writes "F_abc_result.json".
        /// Saving again overwrites the file of the same name.
        /// </summary>
        public void SaveAnalysisResultToJsonFile(bool isThisLastAnalysis)
        {
            try
            {
                string jsonResult = JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
                // CreateDirectory does nothing when the folder already exists, so repeated saves
                // are harmless.
                Directory.CreateDirectory(_emailAnalysisPath);
                string resultFileName = (isThisLastAnalysis ? ("F_" + _emailItemId) : ("T_" + _emailItemId)) + "_result.json";
                File.WriteAllText(Path.Combine(_emailAnalysisPath, resultFileName), jsonResult);

                Logger.Log("ResultToJson", "Analysis result succesfully written to json file for email item " + _emailItemId + ".", false);
            }
            catch (Exception ex)
            {
                // Write failures are only logged; the analysis continues without the file.
                Logger.Log("ResultToJson", "An error occured during saving analysis result to json file.", false);
                Logger.Log("ResultToJson", ex.Message ?? "", false);
                Logger.Log("ResultToJson", ex.StackTrace ?? "", false);
            }
        }

        /// <summary>
        /// Returns true at the first input element whose type or name attribute value contains a
        /// configured substring, compared case-insensitively. For example, a configured type
        /// "password" matches type="Password". The attribute names themselves must be exactly
        /// lowercase "type" or "name".
        /// </summary>
        private bool CheckHtmlDocumentForSuspiciousTags(string HTMLTextToExamine, List<string> hunterInputFieldTypes, List<string> hunterInputFieldNames)
        {
            try
            {
                var doc = new HtmlDocument();
                doc.LoadHtml(HTMLTextToExamine);
                //get all the input tags
                var InputNodes = doc.DocumentNode.SelectNodes("//input");
                //if the page contains any input tags, then look for suspicious tags
                if (!(InputNodes is null))
                {
                    foreach (HtmlNode node in InputNodes)
                    {
                        if (node.Attributes.Any(at => at.Name.Equals("type") && hunterInputFieldTypes.Any(ft => at.Value.ToLower().Contains(ft.ToLower()))) ||
                            node.Attributes.Any(at => at.Name.Equals("name") && hunterInputFieldNames.Any(fn => at.Value.ToLower().Contains(fn.ToLower()))))
                            return true;//found one url checking enough
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("AnalyzeEmail", "An error occured during looking for form fields.", false);
                Logger.Log("AnalyzeEmail", ex.Message ?? "", false);
                Logger.Log("AnalyzeEmail", ex.StackTrace ?? "", false);
            }
            // Reached when no input matched or parsing failed, so errors are reported as not
            // suspicious.
            return false;
        }
    }
}
