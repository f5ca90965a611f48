using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Timers;

namespace PelviNix.UploaderCore
{
    public class FileStateManager
    {
        public delegate void FileCallback(String filename);

        private readonly int timerWaitTime;

        private ConcurrentDictionary<string, Tuple<Timer, FileCallback>> fileTimers = new ConcurrentDictionary<string, Tuple<Timer, FileCallback>>();
        private readonly object fileTimerLock = new object();

        public FileStateManager(IPropertyRetriever propertyRetriever)
        {
            var fileTimerWaitTime = propertyRetriever.GetPelviNixInt(Constants.FILE_TIMER_WAIT_TIME);
            if (!fileTimerWaitTime.HasValue)
            {
                fileTimerWaitTime = 20000; // 20 seconds
                PelviNixEventLog.Log("File timer wait time not set, defaulting to 20 seconds");
            }
            else
            {
                PelviNixEventLog.Log("File timer wait time set to " + fileTimerWaitTime.Value + " ms");
            }
            this.timerWaitTime = fileTimerWaitTime.Value;
        }

        /// <returns>True if this file has initiated a new thread of handling</returns>
        public bool HandleFile(String filename, FileCallback callback)
        {
            if (!fileTimers.ContainsKey(filename))
            {
                var fileTimer = new Timer(timerWaitTime);
                fileTimer.Elapsed += (sender, e) => HandleTimerEvent(sender, e, filename);
                var newFileTimer = new Tuple<Timer, FileCallback>(fileTimer, callback);

                // Worst case here is that you start two threads, neither will invoke callback too early, 
                // it just might invoke too many times. Lock just in case though
                lock (fileTimerLock)
                {
                    if (!fileTimers.ContainsKey(filename))
                    {
                        PelviNixEventLog.Log("Starting timer for " + filename + ", waiting until done writing");
                        fileTimers.TryAdd(filename, newFileTimer);
                        fileTimer.Start();
                        return true;
                    }
                }
            }

            PelviNixEventLog.Log("Timer already exists for " + filename + ", not starting a new one");
            return false;
        }

        private void HandleTimerEvent(Object sender, ElapsedEventArgs e, string filename)
        {
            FileCallback callback = null;
            try
            {
                // Check if it's written done.
                if (FileIsReady(filename))
                {
                    // It is, remove it and callback
                    if (fileTimers.ContainsKey(filename))
                    {
                        lock (fileTimerLock)
                        {
                            if (fileTimers.ContainsKey(filename))
                            {
                                Tuple<Timer, FileCallback> fileTimer = this.fileTimers[filename];
                                fileTimer.Item1.Stop();
                                callback = fileTimer.Item2;

                                PelviNixEventLog.Log("File " + filename + " is ready, stopping timer");
                                fileTimers.TryRemove(filename, out _);
                            }
                        }
                    }

                    PelviNixEventLog.Log("File " + filename + " is ready, invoking callback");
                    if (callback != null) // This would only be null if no timer existed for this file and if it hasn't been added back to the queue below. It can't be that way, but just in case
                    {
                        callback(filename);
                    }
                }
                // If it's not ready, leave it be, we'll wait for next interval
            }
            catch (Exception exception)
            {
                PelviNixEventLog.Error("Exception handling file timer", exception);
                lock (fileTimerLock)
                {
                    if (!fileTimers.ContainsKey(filename))
                    {
                        // The timer is already removed, but something must have gone wrong
                        // Honestly the FileNotFoundException is the only one that should, but rethrow just in case
                        if (callback == null)
                        {
                            PelviNixEventLog.Warn("Callback delegate is null, can not add file back to queue, rethrowing exception");
                            throw exception;
                        }
                        PelviNixEventLog.Warn("Adding " + filename + " back to queue to attempt rehandling");
                        HandleFile(filename, callback);
                    }

                    // We probably don't want to continually try to call back, but at least handle the FileNotFound case
                    if (exception is FileNotFoundException || exception is DirectoryNotFoundException)
                    {
                        PelviNixEventLog.Warn("File " + filename + " no longer not found, removing from queue");
                        this.fileTimers[filename].Item1.Stop();
                        this.fileTimers.TryRemove(filename, out _);
                    }
                }
            }

        }

        private bool FileIsReady(string filename)
        {
            PelviNixEventLog.Log("Checking if " + filename + " is fully written");
            try
            {
                // If we can't open the file, it's probably because it's still being written
                using (var stream = new FileStream(filename, FileMode.Open))
                {
                    PelviNixEventLog.Log(filename + " is fully written");
                }

                // If it finishes opening the stream, we're good
                return true;
            }
            catch (IOException io) when (io is DirectoryNotFoundException || io is FileNotFoundException)
            {
                // If neither the directory nor file were found, just throw the exception to be dealt with at a higher level
                throw io;
            }
            catch (IOException io)
            {
                // The file is probably still being written. If it's not locked still, this should throw at least at some point
                PelviNixEventLog.Log("IOException thrown, which probably just means " + filename + " is not fully written yet");
                PelviNixEventLog.Log(io.Message);

                return false;   // Will try again in a few seconds
            }
        }

    }
}
