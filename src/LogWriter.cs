/*
 * Buffers log lines in memory and has a background thread append them every two seconds to one
 * text file per day, kept in a per-source folder under FSHelper.LogsDir. Callers only append under
 * a lock. Each pass of the thread also re-reads the debug switch. Old files are pruned by creation
 * age at construction and by name when the date changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace AddIn.Service
{
    public class LogWriter
    {
        /// <summary>
        /// Pending text shared between callers of Log and the writer thread, guarded by sync.
        /// </summary>
        StringBuilder sb;
        object sync;
        string source;
        Thread t;
        /// <summary>
        /// Written by the writer thread and read by callers of Log, hence volatile. It is false
        /// until the first poll, so debug-only messages logged before then are dropped.
        /// </summary>
        volatile bool debug;
        /// <summary>
        /// Name of the file last written. It is empty until the first save, which lets Save detect
        /// a change of date.
        /// </summary>
        string fileName;

        public LogWriter(string sourceName)
        {
            sync = new object();
            source = sourceName;
            sb = new StringBuilder();
            var logsForSourcePath = Path.Combine(FSHelper.LogsDir, source);
            if (!Directory.Exists(logsForSourcePath))
            {
                try
                {
                    Directory.CreateDirectory(logsForSourcePath);
                }
                catch { }
            }
            // If creating the folder failed, listing it throws and the helper swallows the
            // exception.
            DeleteOlderLogFiles(logsForSourcePath);

            t = new Thread(new ThreadStart(Run));
            t.IsBackground = true;
            t.Name = "Logging_" + sourceName;
            t.Start();
        }

        void Run()
        {
            // Exceptions are swallowed so the loop keeps polling and flushing.
            while (true)
            {
                try
                {
                    debug = IsDebugEnabled();
                    Save();
                }
                catch { }
                Thread.Sleep(2000);
            }
        }

        void Save()
        {
            string s = null;
            // Take and clear the buffer under the lock so the file write happens outside it and
            // callers never wait on disk I/O.
            lock (sync)
            {
                s = sb.ToString();
                sb.Clear();
            }

            if (String.IsNullOrWhiteSpace(s))
            {
                return;
            }

            string currentFileName = GetFileName();

            var logFileNames = new List<string>();
            logFileNames.Add(currentFileName);
            // Keeps today's name plus the six preceding days, seven names in all. Any other file
            // in the folder is deleted on a date change.
            for (int i = 0; i < 6; i++)
            {
                logFileNames.Add(source + "_" + DateTime.Now.AddDays(-(i + 1)).ToString("yyyy-MM-dd") + ".txt");
            }

            

            // Runs only when the date has changed since the last save, not on the first save. It
            // scans the source subfolder.
            if (!string.IsNullOrEmpty(fileName) && fileName != currentFileName)
            {
                #region delete old logs
                var ld = new DirectoryInfo(Path.Combine(FSHelper.LogsDir, source));
                foreach (var fi in ld.GetFiles())
                {
                    if (!logFileNames.Contains(fi.Name))
                    {
                        try
                        {
                            fi.Delete();
                        }
                        catch { }
                    }
                }
                #endregion
                fileName = currentFileName;
            }
            else
            {
                fileName = currentFileName;
            }



            var f = Path.Combine(Path.Combine(FSHelper.LogsDir, source), fileName);

            try
            {
                File.AppendAllText(f, s);
            }
            catch { }
        }

        private void DeleteOlderLogFiles(string logsPath)
        {
            try
            {
                string[] logFiles = Directory.GetFiles(logsPath);
                DateTime twoDaysAgo = DateTime.Now.AddDays(-2);

                foreach (var file in logFiles)
                {
                    var fileInfo = new FileInfo(file);
                    // Uses creation time, not the date in the name: a file created more than 48
                    // hours before now is removed.
                    if (fileInfo.CreationTime < twoDaysAgo)
                        fileInfo.Delete();
                }
            }
            catch (Exception)
            {
            }
        }

        private string GetFileName()
        {
            return source + "_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt";
        }

        public void Log(string message, bool onlyIfDebug)
        {
            if (onlyIfDebug && !debug)
            {
                return;
            }

            string s = "[" + DateTime.Now.ToString("HH:mm:ss") + "]: ";
            if (source != null)
            {
                s = s + source + " - ";
            }

            s = s + message;
            lock (sync)
            {
                sb.Append(s);
            }
        }

        bool IsDebugEnabled()
        {
            bool ret = false;
            try
            {
                var dfl = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "debug.dfl");
                // Debug is on only when debug.dfl beside the executable contains yes, ignoring
                // case and surrounding whitespace. Any error reads as off.
                ret = File.Exists(dfl) && File.ReadAllText(dfl).Trim().ToLower() == "yes";
            }
            catch
            {
            }
            return ret;
        }
    }
}
