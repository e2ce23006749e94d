using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace AddIn.Service.AddIn
{
    /// <summary>
    /// Init Tags class for Mail
    /// </summary>
    public class AddInEmailTags
    {
        #region Private Fields
        private List<int> _link_mismatch;
        private List<string> _suspicious_words_in_mail;
        private List<int> _links_in_pictures;
        private bool _first_time_seen;
        private List<LinkNumberInAttachmentType> _link_number_in_attachment;
        private bool _spf_fail;
        private bool _dkim_fail;
        private bool _dmarc_fail;
        private bool _ip_out_of_range;
        private List<int> _suspicious_domains_by_extension;
        private List<int> _suspicious_attachments;
        private List<int> _suspicious_attachments_by_commands;
        private bool _suspicious_sender_domain_by_extension;
        private bool _risky_category_in_first_email;
        private bool _form_or_shortener_in_first_email;
        private bool _form_or_shortener_in_any_email;
        private List<int> _suspicious_domains_by_category;
        private List<int> _malicious_domains_by_category;
        private bool _macro_analysis;
        private bool _html_form_analysis;
        private bool _html_attachment_form_analysis;
        private bool _reported_by_user;
        private bool _reported_by_addin;
        private bool _risky_email;
        #endregion Private Fields

        #region Constructors
        /// <summary>
        /// This class should be created for every email that is analyzed regardless of its rating by Cylance, 
        /// since the tags might be the reason for the rating
        /// </summary>
        public AddInEmailTags()
        {

            // Every list starts empty rather than null, so code that adds to or serializes the
            // tags can use them without null checks; this holds only until a setter is given null.
            link_mismatch = new List<int>();
            suspicious_words_in_mail = new List<string>();
            links_in_pictures = new List<int>();
            // An email is treated as first seen unless the analysis sets this to false, which
            // matters for the tags that only apply to a first email.
            first_time_seen = true;
            link_number_in_attachment = new List<LinkNumberInAttachmentType>();
            // This starts as true, so an email counts as out of range until the analysis proves
            // otherwise and clears it.
            ip_out_of_range = true;

            suspicious_domains_by_extension = new List<int>();
            suspicious_attachments = new List<int>();
            suspicious_attachments_by_commands = new List<int>();
            suspicious_domains_by_category = new List<int>();
            malicious_domains_by_category = new List<int>();
        }
        #endregion Constructors
        #region Public Methods
        #region AnalyzeEmailForTags
        /// <summary>
        /// Analyze the email and initialize the object accordingly.
        /// </summary>
        /// <param name="emailProperties">Properties</param>
        public void AnalyzeEmailForTags(AddInEmailProperties emailProperties)
        {
            // Any failure is logged and swallowed, so the caller always gets control back and the
            // tags keep whatever values they held before the call.
            try
            {
                // With null properties the method does nothing and risky_email keeps its current
                // value, so the caller cannot tell a skipped analysis from a clean result.
                if (emailProperties != null)
                {

                    // Only the three sender-authentication flags and the notification-domain
                    // category set the flag here; the list tags such as link_mismatch or
                    // suspicious_attachments do not make the email risky in this method. The flags
                    // must be filled in before this call, because a fresh object has all three at
                    // false.
                    if (this.spf_fail || this.dkim_fail || this.dmarc_fail || emailProperties.isNotificationDomainCategoryFound == true)
                    {
                        // The flag is only ever raised here, never cleared, so calling this again
                        // on the same object cannot turn a risky email back to not risky.
                        this.risky_email = true;
                    }

                }
            }

            catch (Exception ex)
            {
                //log error
                Logger.Log("AnalyzeEmailForTags", AddInGlobals.ANALYZE_EMAIL_FOR_TAGS_EXECUTION_FAILED, false);
                // The null checks keep the logging calls from being passed a null message or stack
                // trace; an empty string is logged instead.
                Logger.Log("MESSAGE", ex.Message != null ? ex.Message : "", false);
                Logger.Log("STACKTRACE", ex.StackTrace != null ? ex.StackTrace : "", false);
            }
        }

	#endregion AnalyzeEmailForTags

        #endregion Public Methods

        #region Public Properties

        /// <summary>
        /// one or more links didn't show their real value
        /// </summary>
        public List<int> link_mismatch
        {
            // The setter swaps the whole list, so a caller can replace the empty list from the
            // constructor with null or with a shared list.
            get { return _link_mismatch; }
            set { _link_mismatch = value; }
        }



        /// <summary>
        /// List of the suspicious words the cylance've found
        /// </summary>
        public List<string> suspicious_words_in_mail
        {
            get { return _suspicious_words_in_mail; }
            set { _suspicious_words_in_mail = value; }
        }


        public List<int> links_in_pictures
        {
            get { return _links_in_pictures; }
            set { _links_in_pictures = value; }
        }

        /// <summary>
        /// is this email seen for the first time
        /// </summary>
        public bool first_time_seen
        {
            get { return _first_time_seen; }
            set { _first_time_seen = value; }
        }

        /// <summary>
        /// will be saved with the attachment index in the email, and number of links in the attachment:
        /// {attachment_index:x,count:y}
        /// </summary>
        public List<LinkNumberInAttachmentType> link_number_in_attachment
        {
            // Each entry pairs an attachment index with the link count found in it, for example
            // attachment 2 with 5 links gives {attachment_index:2,count:5}.
            get { return _link_number_in_attachment; }
            set { _link_number_in_attachment = value; }
        }

        /// <summary>
        /// SPF Fail in sender's email
        /// </summary>
        public bool spf_fail
        {
            get { return _spf_fail; }
            set { _spf_fail = value; }
        }

        /// <summary>
        /// DKIM fail in sender's email
        /// </summary>
        public bool dkim_fail
        {
            get { return _dkim_fail; }
            set { _dkim_fail = value; }
        }

        /// <summary>
        /// DMARC fail in sender's email
        /// </summary>
        public bool dmarc_fail
        {
            get { return _dmarc_fail; }
            set { _dmarc_fail = value; }
        }

        /// <summary>
        /// IP is out of range of pre defined IP list
        /// </summary>
        public bool ip_out_of_range
        {
            get { return _ip_out_of_range; }
            set { _ip_out_of_range = value; }
        }

        /// <summary>
        /// Returns list of indexes of links in attachment that have suspicious extensions
        /// </summary>
        public List<int> suspicious_domains_by_extension
        {
            // Entries are indexes of links, not of attachments, unlike suspicious_attachments.
            get { return _suspicious_domains_by_extension; }
            set { _suspicious_domains_by_extension = value; }
        }

        /// <summary>
        /// Returns list of attachment indexes that have suspicious extensions
        /// </summary>
        public List<int> suspicious_attachments
        {
            // Entries are attachment indexes, matching attachment_index in
            // link_number_in_attachment.
            get { return _suspicious_attachments; }
            set { _suspicious_attachments = value; }
        }

        /// <summary>
        /// Returns list of attachment indexes that have macros that will open cmd window
        /// </summary>
        public List<int> suspicious_attachments_by_commands
        {
            get { return _suspicious_attachments_by_commands; }
            set { _suspicious_attachments_by_commands = value; }
        }

        /// <summary>
        /// Suspicious sender's email address by extensions
        /// </summary>
        public bool suspicious_sender_domain_by_extension
        {
            get { return _suspicious_sender_domain_by_extension; }
            set { _suspicious_sender_domain_by_extension = value; }
        }

        /// <summary>
        /// Tag for emails that arrive for the first time from email or domain,
        /// and has categories such as gambling or porn
        /// </summary>
        public bool risky_category_in_first_email
        {
            get { return _risky_category_in_first_email; }
            set { _risky_category_in_first_email = value; }
        }

        /// <summary>
        /// Tag for emails that arrive for the first time from email or domain,
        /// and has url shortener or a forms
        /// </summary>
        public bool form_or_shortener_in_first_email
        {
            get { return _form_or_shortener_in_first_email; }
            set { _form_or_shortener_in_first_email = value; }
        }

        /// <summary>
        /// Tag for emails that arrive at any time from email or domain,
        /// and has url shortener or a forms
        /// </summary>
        public bool form_or_shortener_in_any_email
        {
            get { return _form_or_shortener_in_any_email; }
            set { _form_or_shortener_in_any_email = value; }
        }

        /// <summary>
        /// Tag for emails that arrive at any time from email or domain,
        /// and has risky categories such as porn, gambling
        /// </summary>
        public List<int> suspicious_domains_by_category
        {
            get { return _suspicious_domains_by_category; }
            set { _suspicious_domains_by_category = value; }
        }

        /// <summary>
        /// Emails are send from domains that have malicious categories
        /// </summary>
        public List<int> malicious_domains_by_category
        {
            get { return _malicious_domains_by_category; }
            set { _malicious_domains_by_category = value; }
        }
        /// <summary>
        /// If within the file were found a symbols inside of a code
        /// </summary>
        public bool macro_analysis
        {
            get { return _macro_analysis; }
            set { _macro_analysis = value; }
        }

        /// <summary>
        /// after processing the html code, a form was found or a submit button, this tag will anaylize it 
        /// </summary>
        public bool html_form_analysis
        {
            get { return _html_form_analysis; }
            set { _html_form_analysis = value; }
        }

        /// <summary>
        /// after processing the html code in an attachment, a form was found or a submit button, this tag will anaylize it 
        /// </summary>
        public bool html_attachment_form_analysis
        {
            get { return _html_attachment_form_analysis; }
            set { _html_attachment_form_analysis = value; }
        }

        /// <summary>
        /// Indicates if the email was reported by user. for analytic reports
        /// </summary>
        public bool reported_by_user
        {
            get { return _reported_by_user; }
            set { _reported_by_user = value; }
        }

        /// <summary>
        /// Indicates if the email was reported by addin. for analytic reports
        /// </summary>
        public bool reported_by_addin
        {
            get { return _reported_by_addin; }
            set { _reported_by_addin = value; }
        }

        /// <summary>
        /// Default value - should not be sent to modifier calculator.
        /// if false, report on analytics.
        /// </summary>
        [JsonIgnore]
        public bool risky_email
        {
            // JsonIgnore leaves this value out of the serialized tags, so it stays on the object
            // and is not sent along with the other tags.
            get { return _risky_email; }
            set { _risky_email = value; }
        }

        #endregion Public Properties
    }

    /// <summary>
    /// Holds one attachment index and its link count; the property names give the JSON keys
    /// attachment_index and count.
    /// </summary>
    public class LinkNumberInAttachmentType
    {
        #region Private Fields
        /// <summary>
        /// Both values start at zero, so an entry that nobody filled in reads as attachment 0 with
        /// 0 links.
        /// </summary>
        private int _attachment_index;
        private int _count;
        #endregion Private Fields

        #region Public Properties
        /// <summary>
        /// attachment index
        /// </summary>
        public int attachment_index
        {
            get { return this._attachment_index; }
            set { this._attachment_index = value; }
        }
        /// <summary>
        /// count
        /// </summary>
        public int count
        {
            get { return this._count; }
            set { this._count = value; }
        }
		#endregion Public Properties
		#region Constructor

		////<summary>
		////Constructor
		////</summary>
		public LinkNumberInAttachmentType()
        {
        }
        #endregion Constructor

    }
}
