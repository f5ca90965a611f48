/*
 * Runs the settings window of an uploader that runs as a Windows service: it lists watched folders
 * with their upload types, holds the auth key, and saves both through the property retriever
 * before restarting the service. Two timers on pool threads marshal onto the dispatcher, one
 * refreshing the service status label every three seconds and one polling for a newer release. The
 * constructor must resolve the REST handler and property retriever before InitializeComponent,
 * because OnInitialized loads the saved settings and calls the server. Closing only hides the
 * window, and the tray icon brings it back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autofac;
using SysWin = System.Windows.Forms;
using UploaderCore;
using PelviNix.UploaderCore;

namespace BeldaRex {
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window {

        #region -field members

        private SysWin.NotifyIcon notifyIcon;
        /// <summary>
        /// Tray icons keyed by name; only the "QuickLaunch" entry is ever added or read.
        /// </summary>
        private Dictionary<string, System.Drawing.Icon> IconHandles;
        /// <summary>
        /// Replaced wholesale by InitializeComponent's parse when a stored configuration exists, so
        /// the grid's ItemsSource must be bound after that.
        /// </summary>
        private FolderConfigurations configs = new FolderConfigurations();
        private readonly IPropertyRetriever propertyRetriever;
        private readonly RestHandler restHandler;
        private Timer serviceCheckTimer;
        private Timer checkForUpdateTimer;
        private const int CHECK_FOR_UPDATE_TIMER_INTERVAL = 300000; // 5 min
        /// <summary>
        /// Kept from the most recent version check so the label click handler can open its
        /// DownloadURL.
        /// </summary>
        private VersionResponse lastVersionResponse;
        #endregion

        #region -constructor

        /// <summary>
        /// Initializes a new instance of the MainWindow class.
        /// </summary>
        public MainWindow() {
            var appConfig = new ApplicationConfiguration();
            var container = appConfig.GetConfigurationContainer();
            this.propertyRetriever = container.Resolve<IPropertyRetriever>();
            this.restHandler = container.Resolve<RestHandler>();

            // WPF calls OnInitialized while loading the XAML here, and that override already uses
            // propertyRetriever and restHandler.
            this.InitializeComponent();

            App.MainWindowInstance = this;
        }
        #endregion

        #region -private methods

        protected override void OnInitialized(EventArgs e) {
            this.IconHandles = new Dictionary<string, System.Drawing.Icon>();
            // The icon is read from assets\favicon.ico beside the entry assembly; the Icon
            // constructor throws if that file is absent.
            string iconFileLocation = Path.Combine(
                    Path.GetDirectoryName(
                        Assembly.GetEntryAssembly().Location),
                    @"assets\favicon.ico");
            this.IconHandles.Add("QuickLaunch", new System.Drawing.Icon(iconFileLocation));

            this.notifyIcon = new SysWin.NotifyIcon();
            this.notifyIcon.Click += notifyIcon_AnyClick;
            this.notifyIcon.DoubleClick += notifyIcon_AnyClick;
            this.notifyIcon.Icon = this.IconHandles["QuickLaunch"];
            this.Loaded += OnLoaded;
            this.StateChanged += OnStateChanged;
            this.Closed += OnClosed;

            this.InitializeFormControls();
            this.PopulateTypeSelector();

            // System.Timers.Timer with AutoReset left true, so the status check repeats every 3000
            // ms until the process ends.
            this.serviceCheckTimer = new Timer(3000);
            this.serviceCheckTimer.Elapsed += ServiceCheckTimer_Elapsed;
            this.serviceCheckTimer.Start();

            this.checkForUpdateTimer = new Timer(CHECK_FOR_UPDATE_TIMER_INTERVAL);
            this.checkForUpdateTimer.Elapsed += CheckForUpdateTimer_Elapsed;
            this.checkForUpdateTimer.Start();

            base.OnInitialized(e);
        }        

        private void CheckForUpdateTimer_Elapsed(object sender, ElapsedEventArgs e) {
            // Elapsed fires on a pool thread, and CheckForUpdates touches labels and shows message
            // boxes, so it is run synchronously on the UI thread.
            this.Dispatcher.Invoke(() => CheckForUpdates());
        }

        private void ServiceCheckTimer_Elapsed(object sender, ElapsedEventArgs e) {
            this.Dispatcher.Invoke(() => {
                try {
                    // The constructor or the Status read throws if the named service is not
                    // installed or cannot be queried; the catch below then shows that exception's
                    // message in red.
                    using (ServiceController sc = new ServiceController(Constants.SERVICE_NAME)) {
                        if (sc.Status != ServiceControllerStatus.Running) {
                            SetLabelTextWithColor("The service is currently not running. It has a status of " + sc.Status, ServiceStatusLabel, Brushes.Red);
                        } else {
                            SetLabelTextWithColor("The service is currently running.", ServiceStatusLabel, Brushes.Green);
                        }
                    }
                } catch (Exception ex) {
                    SetLabelTextWithColor(ex.Message, ServiceStatusLabel, Brushes.Red);
                }
            });
        }

        private void SetLabelTextWithColor(string text, Label label, SolidColorBrush color) {
            label.Foreground = color;
            label.Content = text;
        }

        private void PopulateTypeSelector() {            
            try {
                if (this.restHandler.VerifyAuthKey(this.authKeyPasswordBox.Password).Successful) {
                    // Cleared first because this runs again on every successful auth key focus
                    // loss, which would otherwise duplicate entries. If the key does not verify,
                    // the existing list is left untouched.
                    TypeSelector.Items.Clear();
                    foreach (UploadType type in this.restHandler.GetUploadTypes()) {
                        TypeSelector.Items.Add(type);
                    }
                }
            } catch (Exception ex) {
                PelviNixEventLog.Error("Problem listing upload types", ex);
                MessageBox.Show(
                    "There was a problem getting the list of valid upload types for your account. If you continue to have problems, please contact your PelviNix representative.\n\nError: " + ex.Message,
                    "Problem Listing Types",
                    MessageBoxButton.OK);
            }
        }

        private void AddButton_Click(object sender, RoutedEventArgs e) {
            // Passing true rejects a path already in the list as well as any folder nested inside,
            // or containing, a configured one.
            if (this.CheckForValidFolder(this.FolderSelectionTextBox.Text, true)) {
                if (TypeSelector.SelectedItem == null) {
                    MessageBox.Show("Please select a upload type", "No Upload Type Selected", MessageBoxButton.OK);
                    return;
                }

                // Only the in-memory list changes here; nothing is persisted until Save writes it
                // out.
                this.configs.Add(new FolderConfiguration() { Path = this.FolderSelectionTextBox.Text, Type = (TypeSelector.SelectedItem as UploadType) });
                this.FolderSelectionTextBox.Text = "";
                TypeSelector.SelectedIndex = -1;
                // Refreshed by hand so the grid redraws the changed collection.
                this.dataGrid.Items.Refresh();
            }
        }

        private void DeleteClick(object sender, RoutedEventArgs e) {
            Button button = sender as Button;
            // Each delete button sits in a grid row whose DataContext is that row's
            // FolderConfiguration.
            this.configs.Remove(button.DataContext as FolderConfiguration);
            this.dataGrid.Items.Refresh();
        }

        private void InitializeFormControls() {
            string folderConfigurationString = this.propertyRetriever.GetPelviNixString(Constants.FOLDER_CONFIGURATION);
            if (!string.IsNullOrWhiteSpace(folderConfigurationString)) {
                // Parse is the counterpart of the ToString output written by
                // SaveConfigurationFields.
                this.configs = FolderConfigurations.Parse(folderConfigurationString);
            }

            this.authKeyPasswordBox.Password = this.propertyRetriever.GetPelviNixString(Constants.CHD_AUTH_KEY);
            this.dataGrid.ItemsSource = configs;
            this.dataGrid.Items.Refresh();

            // Runs on the UI thread during initialization, so the first version check happens
            // before the five-minute timer first fires.
            this.CheckForUpdates();
        }

        private void CheckForUpdates() {
            PelviNixEventLog.Log("UI Checking for updates");
            SetLabelTextWithColor("Checking for Updates...", LatestVersionLabel, Brushes.Black);
            try {
                // A network failure here lands in the catch below, which shows a dialog and leaves
                // the label reading the error.
                this.lastVersionResponse = restHandler.CheckForLatestVersion();
                this.Dispatcher.Invoke(() => {
                    // The branches treat zero as equal, negative as the running version being
                    // older, and positive as it being newer than the published one.
                    int comparison = Utils.CompareVersionStrings(Constants.CURRENT_VERSION, this.lastVersionResponse.LatestVersion);
                    if (comparison == 0) {
                        SetLabelTextWithColor(
                            "Latest version running (" + Constants.CURRENT_VERSION + ")", 
                            LatestVersionLabel, 
                            Brushes.Green);
                        // In the equal case the label becomes unclickable again, so it does not
                        // keep a stale download link from an earlier check.
                        LatestVersionLabel.Cursor = null;
                        LatestVersionLabel.MouseDown -= LatestVersionLabel_MouseDown;
                    } else if (comparison < 0) {
                        SetLabelTextWithColor("Newer version available (" + this.lastVersionResponse.LatestVersion + "), please click here to update", LatestVersionLabel, Brushes.Red);
                        LatestVersionLabel.Cursor = System.Windows.Input.Cursors.Hand;
                        // Removing before adding keeps exactly one handler attached even when this
                        // branch runs on repeated checks.
                        LatestVersionLabel.MouseDown -= LatestVersionLabel_MouseDown;
                        LatestVersionLabel.MouseDown += LatestVersionLabel_MouseDown;
                        if (this.checkForUpdateTimer != null) {
                            // Polling stops once a mismatch is found; only the equal case keeps
                            // the five-minute checks going.
                            this.checkForUpdateTimer.Stop();
                        }
                    } else {
                        SetLabelTextWithColor("You are running a newer version (" + Constants.CURRENT_VERSION + ") than is publically available (" + this.lastVersionResponse.LatestVersion + ")", LatestVersionLabel, Brushes.Orange);
                        LatestVersionLabel.Cursor = System.Windows.Input.Cursors.Hand;
                        LatestVersionLabel.MouseDown -= LatestVersionLabel_MouseDown;
                        LatestVersionLabel.MouseDown += LatestVersionLabel_MouseDown;
                        if (this.checkForUpdateTimer != null) {
                            this.checkForUpdateTimer.Stop();
                        }
                    }
                });
            } catch (Exception ex) {
                PelviNixEventLog.Error("Error determining current version", ex);
                MessageBox.Show(
                    "There was a problem checking for the latest version. If you continue to have problems, please contact your PelviNix representative.\n\nError: " + ex.Message,
                    "Problem Checking for Version",
                    MessageBoxButton.OK);
                SetLabelTextWithColor("Error checking version", LatestVersionLabel, Brushes.Red);
            }
        }

        private void LatestVersionLabel_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            // UseShellExecute lets the shell open the URL with its default handler.
            Process.Start(new ProcessStartInfo() { FileName = this.lastVersionResponse.DownloadURL, UseShellExecute = true });
        }

        #endregion

        #region -event handlers

        public void ShowUI() {
            // Restores from Minimized first, since Show alone would leave a minimized window
            // minimized.
            this.WindowState = WindowState.Normal;
            this.Show();
        }

        private void notifyIcon_AnyClick(object sender, EventArgs e) {
            this.ShowUI();
        }

        private void OpenFileButton_Click(object sender, RoutedEventArgs e) {
            SysWin.FolderBrowserDialog dialog = new SysWin.FolderBrowserDialog();
            SysWin.DialogResult result = dialog.ShowDialog();
            if (result == SysWin.DialogResult.OK) {
                this.FolderSelectionTextBox.Text = dialog.SelectedPath;
            }
        }

        private void OnStateChanged(object sender, EventArgs e) {
            // Minimizing hides the taskbar entry so the tray icon becomes the only way back;
            // restoring brings the window to the front as topmost.
            if (this.WindowState == WindowState.Minimized) {
                this.Topmost = false;
                this.ShowInTaskbar = false;
                this.notifyIcon.Visible = true;
            } else {
                this.notifyIcon.Visible = true;
                this.ShowInTaskbar = true;
                this.Topmost = true;
            }

        }

        private void OnClosed(object sender, EventArgs e) {
            // Disposing the icon removes it from the tray; the field is nulled so a repeated call
            // skips the dispose.
            try {
                if (this.notifyIcon != null) {
                    this.notifyIcon.Visible = false;
                    this.notifyIcon.Dispose();
                    this.notifyIcon = null;
                }
            } catch (Exception ex) {
                PelviNixEventLog.Error("Exception encountered on closing UI", ex);
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs e) {
            this.notifyIcon.Visible = true;
        }


        protected override void OnClosing(System.ComponentModel.CancelEventArgs e) {
            // Cancelling turns the close button into a hide, so the window object and its timers
            // stay alive and the tray icon can reopen it.
            this.Hide();
            e.Cancel = true;
        }

        private void btnSave_Click(object sender, RoutedEventArgs e) {
            // The button stays disabled until Save_Timer_Elapsed restores it, either from the
            // one-shot timer or from the direct calls on failure.
            this.btnSave.Content = "Saving...";
            this.btnSave.IsEnabled = false;

            this.ServiceStatusLabel.Content = "Checking Uploader Service Status...";
            this.ServiceStatusLabel.Foreground = Brushes.Black;

            try {
                if (this.VerifyForm()) {
                    this.SaveConfigurationFields();

                    // AutoReset false makes this fire once, re-enabling the button one second
                    // after it starts.
                    var timer = new Timer(1000);
                    timer.AutoReset = false;
                    timer.Elapsed += Save_Timer_Elapsed;
                    timer.Start();

                    // Runs on the UI thread and can block for up to 30 seconds while waiting for
                    // the stop. A failure or timeout falls into the catch, which reports it and
                    // re-enables the button.
                    RestartService();
                } else {
                    //Re-enable the save button
                    Save_Timer_Elapsed(null, null);
                }
            } catch (Exception ex) {
                PelviNixEventLog.Error("Error saving changes", ex);
                MessageBox.Show("There was a problem saving your changes. If you continue to have problems, please contact your PelviNix representative.\n\nError: " + ex.Message,
                "Problem Saving",
                MessageBoxButton.OK);
                Save_Timer_Elapsed(null, null);
            }
        }

        private static void RestartService() {
            PelviNixEventLog.Log("Restart service event called from UI");
            using (ServiceController sc = new ServiceController(Constants.SERVICE_NAME)) {
                // Stop is skipped when the service is already stopped or stopping, because calling
                // it then throws; the wait below covers a stop that is still pending.
                if (sc.Status != ServiceControllerStatus.Stopped && sc.Status != ServiceControllerStatus.StopPending) {
                    sc.Stop();
                }
                // Throws System.ServiceProcess.TimeoutException if the service has not stopped
                // within 30 seconds, so Start is then never reached.
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                sc.Start();
            }
        }

        private bool VerifyForm() {
            // Rechecks saved folders without the duplicate test, since each entry is compared
            // against itself and would otherwise fail. A folder deleted from disk since it was
            // added fails here.
            foreach (FolderConfiguration config in this.configs) {
                if (!this.CheckForValidFolder(config.Path, false)) {
                    return false;
                }
            }


            AuthKeyVerification res = this.restHandler.VerifyAuthKey(this.authKeyPasswordBox.Password);
            if (res.Successful) {
                // The success dialog appears before the caller writes the settings and restarts
                // the service.
                MessageBox.Show("Configuration saved for " + res.Name,
                    "Setup Complete",
                    MessageBoxButton.OK);

            } else {
                PelviNixEventLog.Warn("Tried saving invalid setup configuration");
                MessageBox.Show("The key entered is invalid, please try again. If you continue to have problems, please contact your PelviNix representative.\n\nError: " + res.Errors,
                    "Invalid Key",
                    MessageBoxButton.OK);
                return false;
            }

            return true;
        }

        private bool CheckForValidFolder(string path, bool checkForDuplicates) {
            if (!this.FolderIsValid(path, checkForDuplicates)) {
                MessageBox.Show("The selected folder \"" + path + "\" is invalid. Please make sure it exists, and it is not a sub folder or parent folder of another configured folder.",
                    "Invalid Folder Selected",
                MessageBoxButton.OK);
                return false;
            }

            return true;
        }

        private bool FolderIsValid(string path, bool checkForDuplicates) {
            if (Directory.Exists(path)) {
                // The trailing separator makes the prefix test work on whole folder names. For
                // example, "C:\Data" becomes "c:\data\" and does not prefix "c:\data2\", but it
                // does prefix "c:\data\sub\", so the nested folder is rejected.
                string folder = path.ToLower().TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                foreach (FolderConfiguration config in this.configs) {
                    // Comparison is on the raw lowercased strings. "C:\Data\" and "C:\Data"
                    // therefore count as different here, and the prefix test below rejects them
                    // instead.
                    if (config.Path.ToLower() == path.ToLower() && checkForDuplicates) {
                        return false;
                    }

                    // Skips the entry equal to path, so VerifyForm's self-comparison passes when
                    // duplicates are not checked.
                    if ((config.Path.ToLower() != path.ToLower())) {
                        string configFolder = config.Path.ToLower().TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                        if (folder.StartsWith(configFolder) || configFolder.StartsWith(folder)) {
                            return false;
                        }
                    }
                }
            } else {
                // A null, empty, or nonexistent path fails here before any list comparison.
                return false;
            }
            return true;
        }

        private void SaveConfigurationFields() {
            // Written as the string form that FolderConfigurations.Parse reads back in
            // InitializeFormControls.
            propertyRetriever.SetPelviNixString(Constants.FOLDER_CONFIGURATION, this.configs.ToString());
            propertyRetriever.SetPelviNixString(Constants.CHD_AUTH_KEY, this.authKeyPasswordBox.Password);
        }

        private void Save_Timer_Elapsed(object sender, ElapsedEventArgs e) {
            // Dispatched because the one-shot timer calls this from a pool thread; the direct
            // calls with null arguments come from the UI thread.
            this.Dispatcher.Invoke(() => {

                this.btnSave.Content = "Save Changes and Restart Service";
                this.btnSave.IsEnabled = true;
            });
        }


        private void authKeyPasswordBox_LostFocus(object sender, RoutedEventArgs e) {
            // A verified key is stored at once, before any Save, and the type list is reloaded for
            // the account it belongs to. PopulateTypeSelector verifies the key a second time.
            if (this.restHandler.VerifyAuthKey(this.authKeyPasswordBox.Password).Successful) {
                this.propertyRetriever.SetPelviNixString(Constants.CHD_AUTH_KEY, this.authKeyPasswordBox.Password);
                this.PopulateTypeSelector();
            }
        }
        #endregion
    }
}
