/*
 * Writes every message both to a text file named after the current process and to a Windows event
 * log. File lines are prefixed with the time, the assembly version and the level. The file is
 * moved to a time-stamped archive once it grows past the size limit. One lock object per file path
 * serializes writes within the process, while a separate lock guards creating the file and
 * registering its lock.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace PelviNix.UploaderCore
{
    public static class PelviNixEventLog
    {
        private static EventLog eventLog;
        private static readonly ConcurrentDictionary<string, object> fileLocks;
        private static readonly object fileLocksLock;
        private static string version;

        /// <summary>
        /// Runs once before first use. It registers the event source if it is missing, which needs
        /// administrative rights, then binds the event log to that source and log name.
        /// </summary>
        static PelviNixEventLog()
        {
            fileLocks = new ConcurrentDictionary<string, object>();
            fileLocksLock = new object();
            version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            eventLog = new EventLog();
            if (!EventLog.SourceExists(Constants.PELVINIX))
            {
                EventLog.CreateEventSource(Constants.PELVINIX, Constants.PELVINIX_LOG);
            }

            eventLog.Source = Constants.PELVINIX;
            eventLog.Log = Constants.PELVINIX_LOG;
        }

        public static void Log(string message)
        {
            WriteEntry(message, EventLogEntryType.Information);
        }

        /// <summary>
        /// When the switch is on, a warning is written first, so each sensitive entry is flagged in
        /// the log.
        /// </summary>
        public static void Sensitive(string message)
        {
            if (Constants.SENSITIVE_ENABLED)
            {
                Warn("Logging sensitive entry");
                Log("SENSITIVE:" + message);
            }
        }

        public static void Warn(string message)
        {
            WriteEntry(message, EventLogEntryType.Warning);
        }

        public static void Error(string message)
        {
            WriteEntry(message, EventLogEntryType.Error);
        }

        [Obsolete("Error(message, exception) should be used instead")]
        public static void Error(Exception ex)
        {
            Error("An error has occurred, but no specific message was given.", ex);
        }

        public static void Error(string message, Exception ex)
        {
            // Joins the message, the exception message and the stack trace with blank lines; inner
            // exceptions are not included.
            WriteEntry(message + "\n\n" + ex.Message + "\n\n" + ex.StackTrace, EventLogEntryType.Error);
        }

        private static void WriteEntry(string message, EventLogEntryType level)
        {
            // create a text file to log to.
            string dirPath = "C:\\temp";

            // Get the name of the current process
            string processName = Process.GetCurrentProcess().ProcessName;

            // Create the file name based on the process name
            string fileName = processName + "-log.txt";
            string filePath = Path.Combine(dirPath, fileName);

            // A writer that finds the file missing registers the path's lock, creates the
            // directory if needed, and writes a new file with its header. A failed TryAdd means a
            // lock already existed, as when the file was deleted while running.
            if (!File.Exists(filePath))
            {
                lock (fileLocksLock)
                {
                    if (!fileLocks.TryAdd(filePath, new object()))
                    {
                        eventLog.WriteEntry("Could not add lock for file " + filePath + ", it may already exists (Did you delete the log file?) ", EventLogEntryType.Warning);
                    }
                    eventLog.WriteEntry("Creating log file", EventLogEntryType.Information);
                    if (!Directory.Exists(dirPath))
                    {
                        Directory.CreateDirectory(dirPath);
                    }
                    using (StreamWriter sw = File.CreateText(filePath))
                    {
                        writeFileHeader(filePath, sw);
                    }
                }
            }

            // Covers a file that already existed at startup, whose lock is registered on first
            // use; the recheck inside the lock avoids a needless second TryAdd.
            if (!fileLocks.ContainsKey(filePath))
            {
                lock (fileLocksLock)
                {
                    // only need to check again for file locks if the file didn't exist at the start and we didn't create the lock.
                    if (!fileLocks.ContainsKey(filePath))
                    {
                        if (!fileLocks.TryAdd(filePath, new object()))
                        {
                            Error("Could not add lock for file " + filePath);
                        }
                    }
                }
            }
            // All writes to one path from this process share one lock object, so rotation and
            // appends don't interleave.
            lock (fileLocks[filePath])
            {
                try
                {
                    // verify the size of the file
                    FileInfo fileInfo = new FileInfo(filePath);
                    // Example: at the 10 MB limit, a file one byte larger is moved to an archive
                    // named with the current time to the second. A fresh file with a header is
                    // started before this message is appended.
                    if (fileInfo.Length > Constants.MAX_LOG_FILE_SIZE)
                    {
                        // rotate the file
                        string archivePath = Path.Combine(dirPath, processName + "-" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss") + "-log.txt");
                        File.Move(filePath, archivePath);
                        using (StreamWriter sw = File.CreateText(filePath))
                        {
                            writeFileHeader(filePath, sw);
                        }
                    }

                    // write this event to the file
                    using (StreamWriter sw = File.AppendText(filePath))
                    {
                        sw.WriteLine(DateTime.Now.ToString() + " (" + version + ") " + level + ": " + message);
                    }
                }
                catch (Exception e)
                {
                    // File errors go to the event log only, so a broken log file doesn't stop the
                    // event-log entry below.
                    eventLog.WriteEntry("Error writing to log file: " + e.Message, EventLogEntryType.Error);
                }
            }

            // write to event log in addition to text file
            eventLog.WriteEntry(message, level);
        }

        private static void writeFileHeader(string fullFilePath, StreamWriter sw)
        {
            sw.WriteLine(DateTime.Now.ToString() + " (" + version + ") CHD LOG - " + fullFilePath);
        }
    }
}
