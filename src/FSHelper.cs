using System.IO;
using AddIn.Service.AddIn;

namespace AddIn.Service
{
    public static class FSHelper
    {
        /// <summary>
        /// The logs folder, Logs under the service's EmailSec folder.
        /// </summary>
        public static readonly string LogsDir = Path.Combine(AddInFunctions.AddinGlobalAppPath, "Logs");
    }
}
