/*
 * Plain data holders: AddInDomainType records one domain with a category, three flags, a source
 * and its AddInLinkType list, and AddInDomains gathers such records in a public list. Nothing here
 * validates or cross-checks the values; callers fill them in.
 */
using System.Collections.Generic;

namespace AddIn.Service.AddIn
{
    public class AddInDomainType
    {
        private string _domain;
        private string _category;
        private bool _isPictureDomain;
        private bool _isSenderDomain;
        private bool _isInExceptionList;
        private string _source;
        private List<AddInLinkType> _links;

        public string domain { get { return _domain; } set { _domain = value; } }
        public string category { get { return _category; } set { _category = value; } }
        public bool isPictureDomain { get { return _isPictureDomain; } set { _isPictureDomain = value; } }
        public bool isSenderDomain { get { return _isSenderDomain; } set { _isSenderDomain = value; } }
        public bool isInExceptionList { get { return _isInExceptionList; } set { _isInExceptionList = value; } }
        public string source { get { return _source; } set { _source = value; } }
        public List<AddInLinkType> links { get { return _links; } set { _links = value; } }

        /// <summary>
        /// Starts with empty strings, the category "not listed", an empty link list and all flags
        /// false, so reads see non-null values until a setter assigns null.
        /// </summary>
        public AddInDomainType()
        {
            _domain = "";
            _category = "not listed";
            _source = "";
            _links = new List<AddInLinkType>();
        }
    }

    public class AddInDomains
    {
        public List<AddInDomainType> domains;

        /// <summary>
        /// Starts with an empty list rather than null, so callers can add records at once.
        /// </summary>
        public AddInDomains()
        {
            domains = new List<AddInDomainType>();
        }
    }
}
