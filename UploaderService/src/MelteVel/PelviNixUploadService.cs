/*
 * Runs the upload service. At start it waits until the required settings exist, then for each
 * configured folder it queues the files already there and watches for new, changed or renamed
 * ones. Both paths pass the file path and UploadAndDelete to the FileStateManager, which calls
 * back to upload the file through the PresignedUrlUploader and delete it. The watcher list is
 * created in InitializeComponent, so it exists before OnStart runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;
using System.Timers;
using PelviNix.UploaderCore;
using UploaderCore;

namespace MelteVel
{
    public class PelviNixUploadService : ServiceBase
    {
        private readonly PresignedUrlUploader uploader;
        private readonly FileStateManager fileStateManager;
        private readonly IPropertyRetriever propertyRetriever;

        public PelviNixUploadService(IPropertyRetriever propertyRetriever, PresignedUrlUploader uploader)
        {
            this.uploader = uploader;
            this.propertyRetriever = propertyRetriever;
            this.fileStateManager = new FileStateManager(propertyRetriever);
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            // Logs exceptions that escape any thread, such as a timer or watcher callback, before
            // the process ends.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            PelviNixEventLog.Log("Uploader service starting up");
            SetupTimerElapsed(null, null);
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            PelviNixEventLog.Error("Unhandled exception", (Exception)e.ExceptionObject);
        }

        /// <summary>
        /// A null sender marks the first call from OnStart. If settings are missing at that point,
        /// a 30-second timer is created, and its ticks call back here with the timer as sender, so
        /// no second timer is made. Once settings are found, the ticking timer is stopped and
        /// watchers are set up. If settings are present at start, no timer is created at all.
        /// </summary>
        private void SetupTimerElapsed(object sender, ElapsedEventArgs e)
        {
            if (!propertyRetriever.RequiredFieldsDefined())
            {
                if (sender == null)
                {
                    // System.Timers.Timer repeats by default, so this check runs every 30 seconds
                    // until the settings appear.
                    Timer timer = new Timer(30 * 1000);
                    timer.Elapsed += SetupTimerElapsed;
                    timer.Start();
                }
            }
            else
            {
                if (sender != null)
                {
                    PelviNixEventLog.Log("Configuration found, stopping timer");
                    ((Timer)sender).Stop();
                }

                SetupFilewatchers();
            }
        }

        private void SetupFilewatchers()
        {
            try
            {
                // The caller has already checked, so this only guards direct calls; the process
                // exits with code 1 rather than watch without settings.
                if (!propertyRetriever.RequiredFieldsDefined())
                {
                    PelviNixEventLog.Error("Attempt made to setup file watcher before requirements were defined");
                    Environment.Exit(1);
                }

                string jsonConfiguration = propertyRetriever.GetPelviNixString(Constants.FOLDER_CONFIGURATION);

                var folderConfigurations = FolderConfigurations.Parse(jsonConfiguration);

                foreach (var folderConfiguration in folderConfigurations)
                {
                    try
                    {
                        PelviNixEventLog.Log($"Monitoring {folderConfiguration.Path} ({folderConfiguration.Type.name}|{folderConfiguration.Type.id})");

                        FileSystemWatcher fileSystemWatcher = new FileSystemWatcher(folderConfiguration.Path)
                        {
                            IncludeSubdirectories = true,
                            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite
                        };

                        fileSystemWatcher.Changed += FileSystemWatcher_Changed;
                        fileSystemWatcher.Created += FileSystemWatcher_Changed;
                        fileSystemWatcher.Renamed += FileSystemWatcher_Changed;

                        fileSystemWatcher.EnableRaisingEvents = true;

                        // Keeping each watcher in the list holds a reference to it after this method
                        // returns.
                        fileSystemWatchers.Add(fileSystemWatcher);

                        // Existing files are queued after events are enabled, so none made in between
                        // is missed; a file that also raises an event while still waiting is logged as
                        // already queued.
                        HandleExistingFiles(folderConfiguration);
                    }
                    catch (Exception exception)
                    {
                        // A folder that can't be watched, such as a missing path, is logged and
                        // skipped; the folders after it are still set up.
                        PelviNixEventLog.Error($"Problem setting up file watcher for {folderConfiguration.Path}", exception);
                    }
                }
                PelviNixEventLog.Log("Added all folders to monitor");
            }
            catch (Exception exception)
            {
                // An exception outside the folders, such as unreadable settings, is logged, not
                // rethrown.
                PelviNixEventLog.Error("Problem setting up file watchers", exception);
            }

        }

        private void HandleExistingFiles(FolderConfiguration folderConfiguration)
        {
            PelviNixEventLog.Log($"Checking for existing files in {folderConfiguration.Path}");
            foreach (string file in Directory.EnumerateFiles(folderConfiguration.Path, "*", SearchOption.AllDirectories))
            {
                PelviNixEventLog.Log($"Found {file} on service start");
                bool isFileAdded = fileStateManager.HandleFile(file, UploadAndDelete);

                if (isFileAdded)
                {
                    PelviNixEventLog.Log($"{file} found in folder and queued for uploading");
                }
                else
                {
                    PelviNixEventLog.Log($"{file} found in folder but already in queue");
                }
            }
            PelviNixEventLog.Log($"Done queuing existing files in {folderConfiguration.Path}");
        }

        /// <summary>
        /// Called back by the state manager with a queued path. Directories and hidden files are
        /// skipped, and the upload's true or false result only decides which log entry is written.
        /// </summary>
        private void UploadAndDelete(string filename)
        {
            PelviNixEventLog.Log("Preparing to upload " + filename);

            FileAttributes attributes = File.GetAttributes(filename);
            if (!attributes.HasFlag(FileAttributes.Directory) && !attributes.HasFlag(FileAttributes.Hidden))
            {
                if (uploader.UploadAndDelete(filename))
                    PelviNixEventLog.Log($"{filename} processed successfully");
                else
                    PelviNixEventLog.Error($"There was an error uploading {filename}");
            }
        }


        /// <summary>
        /// Handles Changed, Created and Renamed alike; for a rename, FullPath is the new name. One
        /// write often raises several events, and the queue check turns the repeats into "already
        /// in queue" entries.
        /// </summary>
        private void FileSystemWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            try
            {
                PelviNixEventLog.Log($"{e.ChangeType} {e.FullPath}");

                bool isFileAdded = fileStateManager.HandleFile(e.FullPath, UploadAndDelete);

                if (isFileAdded)
                {
                    PelviNixEventLog.Log($"{e.FullPath} queued for uploading");
                }
                else
                {
                    PelviNixEventLog.Log($"{e.FullPath} already in queue");
                }
            }
            catch (Exception exception)
            {
                // Catching here keeps an error on the watcher's thread from reaching the unhandled
                // exception handler.
                PelviNixEventLog.Error($"Error handling file {e.FullPath}", exception);
            }
            
        }

        /// <summary>
        /// Only logs; the watchers are not disabled here.
        /// </summary>
        protected override void OnStop()
        {
            PelviNixEventLog.Log("Uploader service shutting down");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components;

        private IList<FileSystemWatcher> fileSystemWatchers;

        /// <summary>
        /// Runs from the constructor, so the list exists before SetupFilewatchers adds to it.
        /// </summary>
        private void InitializeComponent()
        {
            fileSystemWatchers = new List<FileSystemWatcher>();

            this.CanPauseAndContinue = true;
            this.ServiceName = "PelviNixUploadService";
        }
    }
}
