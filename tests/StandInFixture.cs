using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Autofac;
using MelteVel;
using Microsoft.Win32;
using PelviNix.UploaderCore;
using UploaderCore;
using Xunit;

namespace UploaderTests
{
    /// <summary>
    /// Starts the web API stand-in on a free loopback port, points the registry settings at it and
    /// puts them back afterwards, and builds ApplicationConfiguration's container as Program.Main does.
    /// </summary>
    public class StandInFixture : IDisposable
    {
        public const string KnownKey = "demo-key";
        /// <summary>
        /// The fixture writes only the base URL and wait time, but the tests write the folder
        /// configuration and key, so all four are saved and restored.
        /// </summary>
        private static readonly string[] settingNames = { Constants.CHD_BASE_URL, Constants.CHD_AUTH_KEY, Constants.FOLDER_CONFIGURATION, Constants.FILE_TIMER_WAIT_TIME };

        private readonly object[] savedSettings = new object[settingNames.Length];
        private readonly Process standIn;

        public string BaseUrl { get; }
        public string UploadFolder { get; } = NewFolder();
        public IContainer Container { get; }

        public StandInFixture()
        {
            RegistryKey key = Settings;
            for (int i = 0; i < settingNames.Length; i++)
            {
                savedSettings[i] = key.GetValue(settingNames[i]);
            }

            int port = FreePort();
            BaseUrl = "http://127.0.0.1:" + port + "/";
            standIn = Process.Start(new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebApiStandIn.exe") + " " + port + " " + UploadFolder)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            standIn.StandardOutput.ReadLine();

            key.SetValue(Constants.CHD_BASE_URL, BaseUrl);
            key.SetValue(Constants.FILE_TIMER_WAIT_TIME, 300);
            Container = new ApplicationConfiguration().GetConfigurationContainer(builder =>
            {
                // The service type is registered only here, so the upload tests can resolve it
                // while WindowCallsTests, which builds its own container, cannot.
                builder.RegisterType<PelviNixUploadService>();
            });
        }

        /// <summary>
        /// CreateSubKey opens the key if it exists or creates it, and each read of this property
        /// opens a new handle.
        /// </summary>
        public static RegistryKey Settings => Registry.LocalMachine.CreateSubKey(Constants.PELVINIX_SUBKEY);

        public static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "uploader-tests", Guid.NewGuid().ToString())).FullName;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Polls every 100 ms until the deadline, then checks once more, so a condition that turns
        /// true just as time runs out still counts; with 20 seconds that is about 200 checks.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(100))
            {
                if (condition())
                {
                    return true;
                }
            }
            return condition();
        }

        public void Dispose()
        {
            standIn.Kill();
            RegistryKey key = Settings;
            for (int i = 0; i < settingNames.Length; i++)
            {
                if (savedSettings[i] == null)
                {
                    // A value that was absent before the run is deleted, and false makes a value
                    // that is already missing not throw.
                    key.DeleteValue(settingNames[i], false);
                }
                else
                {
                    key.SetValue(settingNames[i], savedSettings[i]);
                }
            }
        }
    }

    /// <summary>
    /// xUnit creates one StandInFixture for every class marked [Collection("Registry")] and runs
    /// those classes one after another, so no two tests change the shared registry values at once.
    /// </summary>
    [CollectionDefinition("Registry")]
    public class RegistryCollection : ICollectionFixture<StandInFixture>
    {
    }
}
