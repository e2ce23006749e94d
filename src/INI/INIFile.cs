using System;
using System.IO;

namespace AddIn.Service.INI
{
    /// <summary>
    /// Reads [Section] and key=value lines with managed code rather than kernel32, so that it
    /// works under Mono too. Section and key names ignore case, as on Windows.
    /// </summary>
    public class INIFile
    {
        string path;

        public INIFile(string INIPath)
        {
            path = INIPath;
        }

        /// <summary>
        /// Returns the key's value, or defaultValue when the file, the section or the key is missing.
        /// </summary>
        public string INIReadValue(string section, string key, string defaultValue)
        {
            if (!File.Exists(path))
                return defaultValue;

            string currentSection = null;
            foreach (string fileLine in File.ReadAllLines(path))
            {
                string line = fileLine.Trim();
                int separator = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    currentSection = line.Substring(1, line.Length - 2).Trim();
                else if (separator > 0 && string.Equals(currentSection, section, StringComparison.OrdinalIgnoreCase) &&
                         string.Equals(line.Substring(0, separator).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(separator + 1).Trim();
            }
            return defaultValue;
        }
    }
}
