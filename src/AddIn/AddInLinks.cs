/*
 * Holds the links of one email: AddInLinks wraps a list, and each AddInLinkType carries a link's
 * text fields and analysis flags. The string fields start empty and category starts as "unknown".
 */
namespace AddIn.Service.AddIn
{
	using System.Collections.Generic;
	
	// This class would contain all links in email and all properties
	public class AddInLinks
	{
		public List<AddInLinkType> links; 

		public AddInLinks()
		{
			links = new List<AddInLinkType>();
		}
	}

	public class AddInLinkType
	{
		string _href;
		string _name;
		string _source;
		string _domain;
		string _category;
		
		bool _isUrlAnalyzed;
		bool _isPictureLink;
		bool _isDomainInExceptionList;
		bool _isLinkHtmlSuspiciousByTag;

		public AddInLinkType()
		{
			_href = "";
			_name = "";
			_source = "";
			_domain = "";
			_category = "unknown";
		}

		/// <summary>
		/// Two links are equal when their href strings match exactly (ordinal, case-sensitive), so
		/// list Contains and Remove treat links with the same href as duplicates.
		/// </summary>
		public override bool Equals(object obj)
		{
			AddInLinkType compare = obj as AddInLinkType;
			if (compare == null)
			{
				return false;
			}
			return href.Equals(compare.href);
		}

		/// <summary>
		/// The hash uses href alone to stay consistent with Equals, and a null href makes both
		/// methods throw.
		/// </summary>
		public override int GetHashCode()
		{
			return href.GetHashCode();
		}

		public string href
		{
			get => _href;
			set => _href = value;
		}

		public string name
		{
			get => _name;
			set => _name = value;
		}

		public string source
		{
			get => _source;
			set => _source = value;
		}

		public string domain
		{
			get => _domain;
			set => _domain = value;
		}

		public string category
		{
			get => _category;
			set => _category = value;
		}

		public bool isUrlAnalyzed
		{
			get => _isUrlAnalyzed;
			set => _isUrlAnalyzed = value;
		}

		public bool isPictureLink
		{
			get => _isPictureLink;
			set => _isPictureLink = value;
		}

		public bool isDomainInExceptionList
		{
			get => _isDomainInExceptionList;
			set => _isDomainInExceptionList = value;
		}

		public bool isLinkHtmlSuspiciousByTag
		{
			get => _isLinkHtmlSuspiciousByTag;
			set => _isLinkHtmlSuspiciousByTag = value;
		}
	}
}
