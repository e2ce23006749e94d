namespace AddIn.Service.AddIn
{
    public static class AddInGlobals
    {
        public const string ANALYZE_EMAIL_FOR_TAGS_EXECUTION_FAILED = "Analysis of the email for tags failed.";
    }

    /// <summary>
    /// Folders that the service keeps in the user's EmailSec folder for the add-in.
    /// </summary>
    public static class AddInFolderNames
    {
        public const string FolderNameReports = "Reports";
    }

    /// <summary>
    /// Files that the keepalive saves in the Reports folder.
    /// </summary>
    public static class AddInFileNames
    {
        public const string AssignedReports = "AssignedReports.json";
        public const string DeleteReports = "DeleteReports.json";
        public const string SearchMessages = "SearchMessages.json";
    }
}
