using System;

namespace AddIn.Service
{
    /// <summary>
    /// Writes every line of the service through one LogWriter, whose source is AddInFunctions.
    /// Debug-only lines are kept only while debug.dfl says yes.
    /// </summary>
    public static class Logger
    {
        static readonly LogWriter writer = new LogWriter(LogSource.AddInFunctions.ToString());

        public static void Log(string title, string message, bool onlyIfDebug = false)
        {
            writer.Log(title + " " + message + Environment.NewLine, onlyIfDebug);
        }
    }
}
