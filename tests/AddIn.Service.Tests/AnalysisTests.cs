using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AddIn.Service.AddIn;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AddIn.Service.Tests
{
    public class AnalysisTests : IDisposable
    {
        public void Dispose()
        {
            TestFiles.StopTimers();
        }

        [Fact]
        public void QueuedEmailGetsCategoriesFlagsTagsFormsAndResultFiles()
        {
            string url = TestFiles.StartEmailSecStandIn();
            AddInFunctions functions = TestFiles.InitializeProcess();

            // An email as the add-in queues it, loaded as GetEmailsToAnalyzeFromJsonFiles loads it.
            string queued = @"{""domains"":[
                {""domain"":""127.0.0.1"",""category"":"""",""links"":[
                    {""href"":""URLlogin.html"",""domain"":""127.0.0.1"",""category"":""""},
                    {""href"":""URLplain.html"",""domain"":""127.0.0.1"",""category"":""""}]},
                {""domain"":""www.malware.example"",""category"":"""",""links"":[
                    {""href"":""http://www.malware.example/x"",""domain"":""www.malware.example"",""category"":""""}]},
                {""domain"":""trusted.example"",""category"":"""",""links"":[
                    {""href"":""http://mail.trusted.example/"",""domain"":""mail.trusted.example"",""category"":""""}]},
                {""domain"":""casino.example"",""category"":"""",""isSenderDomain"":true}]}".Replace("URL", url);
            var email = new AddInEmailProperties();
            JsonConvert.PopulateObject(queued, email);
            // Each run gets a new folder, so the result files read below can only come from this
            // run.
            email.emailAnalysisPath = TestFiles.NewFolder();
            email.emailItemId = "mail1";

            email.StartAnalysisProcess(functions.GlobalServerSettings);

            Dictionary<string, AddInDomainType> domains = email.domains.ToDictionary(d => d.domain);
            Assert.Equal("Business", domains["127.0.0.1"].category);
            Assert.Equal("Malicious Sites", domains["www.malware.example"].links[0].category);
            Assert.Equal("Malicious Sites", domains["www.malware.example"].category);
            Assert.Equal("Trusted", domains["trusted.example"].links[0].category);
            Assert.Equal("Trusted", domains["trusted.example"].category);
            // casino.example has no links, so the test expects its category to come from the
            // sender-domain entry alone.
            Assert.Equal("Gambling", domains["casino.example"].category);
            Assert.True(email.isHarmfulDomainCategoryFound);
            Assert.True(email.isNotificationDomainCategoryFound);
            Assert.True(email.tags.risky_email);
            // Only login.html is expected to be flagged by the form check; plain.html, from the
            // same host, is expected to stay unflagged.
            Assert.True(domains["127.0.0.1"].links[0].isLinkHtmlSuspiciousByTag);
            Assert.False(domains["127.0.0.1"].links[1].isLinkHtmlSuspiciousByTag);

            // The same link reads false in the T_ file and true in the F_ file, so the T_ file is
            // expected to hold the state before the form check and the F_ file the state after it.
            // Index 3 in the final file is casino.example, which shows the queued order is kept.
            JObject temporary = JObject.Parse(File.ReadAllText(Path.Combine(email.emailAnalysisPath, "T_mail1_result.json")));
            JObject final = JObject.Parse(File.ReadAllText(Path.Combine(email.emailAnalysisPath, "F_mail1_result.json")));
            Assert.Equal("Gambling", (string)final["domains"][3]["category"]);
            Assert.False((bool)temporary["domains"][0]["links"][0]["isLinkHtmlSuspiciousByTag"]);
            Assert.True((bool)final["domains"][0]["links"][0]["isLinkHtmlSuspiciousByTag"]);
        }

        [Fact]
        public void UnknownAndEmptyServerCategoriesStayNotInGtiDatabase()
        {
            TestFiles.StartEmailSecStandIn();
            AddInFunctions functions = TestFiles.InitializeProcess();
            var email = new AddInEmailProperties();
            JsonConvert.PopulateObject(@"{""domains"":[{""domain"":""unrated.example"",""category"":"""",""isSenderDomain"":true,""links"":[
                {""href"":""http://unknown.example/"",""domain"":""unknown.example"",""category"":""""}]}]}", email);

            // GetCategories is called on its own, with the trusted-domain list and the timeout
            // from the settings that InitializeProcess loaded.
            email.GetCategories(functions.GlobalServerSettings.phishing_email_addin_trusted_domains, functions.GlobalServerSettings.queryTimeout);

            Assert.Equal("Not in GTI database yet", email.domains[0].category);
            Assert.Equal("Not in GTI database yet", email.domains[0].links[0].category);
        }

        [Fact]
        public void CategoryFlagsIgnoreCaseAndSkipExceptedDomains()
        {
            // No server is needed, because the flags come only from the two lists passed in.
            // a.example matches Malicious Sites apart from case, but it is in the exception list
            // and raises no flag. b.example matches Gambling in upper case and sets the
            // notification flag.
            var email = new AddInEmailProperties();
            email.domains.Add(new AddInDomainType { domain = "a.example", category = "malicious sites", isInExceptionList = true });
            email.domains.Add(new AddInDomainType { domain = "b.example", category = "GAMBLING" });

            email.CheckForHarmfulAndNotificationCatagories(new List<string> { "Malicious Sites" }, new List<string> { "Gambling" });

            Assert.False(email.isHarmfulDomainCategoryFound);
            Assert.True(email.isNotificationDomainCategoryFound);
        }

        [Fact]
        public void FormCheckIsSkippedForSafeSendersAndEmailsOverTheUrlLimit()
        {
            // The first call has two links against a limit of 1. The second call sets the limit to
            // 0 and marks the sender safe. Neither call is expected to analyze any link.
            var settings = new AddInSettings { html_form_analysis_S = true, hunterMaximumURLCountToPerformFormAnalysis = 1 };
            var email = new AddInEmailProperties();
            var domain = new AddInDomainType { domain = "a.example" };
            domain.links.Add(new AddInLinkType { href = "http://a.example/1", domain = "a.example" });
            domain.links.Add(new AddInLinkType { href = "http://a.example/2", domain = "a.example" });
            email.domains.Add(domain);

            email.AnalyzeURLSForHtmlForm(settings);
            settings.hunterMaximumURLCountToPerformFormAnalysis = 0;
            email.isSenderSafe = true;
            email.AnalyzeURLSForHtmlForm(settings);

            Assert.DoesNotContain(domain.links, l => l.isUrlAnalyzed);
        }
    }
}
