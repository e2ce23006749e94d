/*
 * Defines the log source names that a log writer can be created for.
 */
namespace AddIn.Service
{
    public enum LogSource
    {
        AddInFunctions
    }
}
