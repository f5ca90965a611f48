using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Autofac;
using MelteVel;
using PelviNix.UploaderCore;
using UploaderCore;
using Xunit;

namespace UploaderTests
{
    [Collection("Registry")]
    public class UploadServiceTests
    {
        private readonly StandInFixture fixture;

        public UploadServiceTests(StandInFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>Writes the settings the window saves: one watched folder of the given type, and the key.</summary>
        private static void Configure(string folder, string typeId)
        {
            var configurations = new FolderConfigurations { new FolderConfiguration { Path = folder, Type = new UploadType { id = typeId, name = "type " + typeId } } };
            StandInFixture.Settings.SetValue(Constants.FOLDER_CONFIGURATION, configurations.ToString());
            StandInFixture.Settings.SetValue(Constants.CHD_AUTH_KEY, StandInFixture.KnownKey);
        }

        /// <summary>Starts the service as the service host does: OnStart on the instance the container resolves.</summary>
        private void StartService()
        {
            var service = fixture.Container.Resolve<PelviNixUploadService>();
            // OnStart is protected on ServiceBase, so it is reached through reflection; invoking
            // the base method's MethodInfo still runs the service's override, and the empty array
            // stands for no start arguments.
            typeof(ServiceBase).GetMethod("OnStart", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, new object[] { new string[0] });
        }

        private static string WriteFile(string folder, string name, int size)
        {
            string path = Path.Combine(folder, name);
            // The bytes are all zero; only the size and the extension matter to the service's
            // rules.
            File.WriteAllBytes(path, new byte[size]);
            return path;
        }

        private string Uploaded(string typeId, string name)
        {
            return Path.Combine(fixture.UploadFolder, typeId, name);
        }

        /// <summary>
        /// Covers files present before the start, files added afterwards and a file in a subfolder
        /// created before the start; the 7000-byte length check shows the whole content arrived,
        /// not just a created file.
        /// </summary>
        [Fact]
        public void UploadsExistingAndNewFilesUnderTheirTypeAndDeletesThem()
        {
            string folder = StandInFixture.NewFolder();
            Configure(folder, "1");
            string existing = WriteFile(folder, "existing.dcm", 6000);
            string second = WriteFile(folder, "second.dcm", 6000);
            Directory.CreateDirectory(Path.Combine(folder, "sub"));

            StartService();
            string added = WriteFile(folder, Path.Combine("sub", "added.dcm"), 7000);

            Assert.True(StandInFixture.WaitFor(() => File.Exists(Uploaded("1", "existing.dcm")) && File.Exists(Uploaded("1", "second.dcm")) && File.Exists(Uploaded("1", "added.dcm")), 20));
            Assert.Equal(7000, new FileInfo(Uploaded("1", "added.dcm")).Length);
            Assert.True(StandInFixture.WaitFor(() => !File.Exists(existing) && !File.Exists(second) && !File.Exists(added), 5));
        }

        /// <summary>
        /// With no folder configuration and no key the service must leave the file alone; after the
        /// two-second wait the settings are written, and the 40-second limit allows for the
        /// interval at which the service checks again.
        /// </summary>
        [Fact]
        public void WaitsForSettingsThenStartsWithinItsNextCheck()
        {
            StandInFixture.Settings.DeleteValue(Constants.FOLDER_CONFIGURATION, false);
            StandInFixture.Settings.DeleteValue(Constants.CHD_AUTH_KEY, false);
            string folder = StandInFixture.NewFolder();
            string waiting = WriteFile(folder, "waiting.dcm", 6000);

            StartService();
            Thread.Sleep(2000);
            Assert.True(File.Exists(waiting));

            Configure(folder, "2");
            Assert.True(StandInFixture.WaitFor(() => File.Exists(Uploaded("2", "waiting.dcm")) && !File.Exists(waiting), 40));
        }

        [Fact]
        public void SizeRuleDeletesSmallFilesUnsentButUploadsSmallTextFiles()
        {
            string folder = StandInFixture.NewFolder();
            Configure(folder, "1");
            StartService();

            // A file of exactly MIN_FILE_SIZE bytes counts as too small: the test expects it
            // deleted without being uploaded, while the 10-byte .txt file is uploaded despite its
            // size.
            string small = WriteFile(folder, "small.dcm", Constants.MIN_FILE_SIZE);
            string text = WriteFile(folder, "notes.txt", 10);

            Assert.True(StandInFixture.WaitFor(() => File.Exists(Uploaded("1", "notes.txt")) && !File.Exists(small) && !File.Exists(text), 20));
            Assert.False(File.Exists(Uploaded("1", "small.dcm")));
        }

        /// <summary>
        /// Nothing listens on the fresh free port, so every call to the API fails while the base
        /// URL points there; after three seconds the file must still be in the folder, and once the
        /// URL is restored it must be uploaded and then deleted.
        /// </summary>
        [Fact]
        public void FailedUploadLeavesTheFileQueuedUntilTheApiAnswers()
        {
            string folder = StandInFixture.NewFolder();
            Configure(folder, "1");
            StandInFixture.Settings.SetValue(Constants.CHD_BASE_URL, "http://127.0.0.1:" + StandInFixture.FreePort() + "/");
            try
            {
                StartService();
                string retried = WriteFile(folder, "retried.dcm", 6000);
                Thread.Sleep(3000);
                Assert.True(File.Exists(retried));

                StandInFixture.Settings.SetValue(Constants.CHD_BASE_URL, fixture.BaseUrl);
                Assert.True(StandInFixture.WaitFor(() => File.Exists(Uploaded("1", "retried.dcm")) && !File.Exists(retried), 20));
            }
            finally
            {
                // Restored in finally as well, so a failed assertion cannot leave the shared
                // fixture pointing at the dead port for later tests.
                StandInFixture.Settings.SetValue(Constants.CHD_BASE_URL, fixture.BaseUrl);
            }
        }

        [Fact]
        public void FileOutsideEveryConfiguredFolderHasNoConfiguration()
        {
            var configurations = FolderConfigurations.Parse("[{\"Type\":{\"id\":\"1\",\"name\":\"X-Ray\"},\"Path\":\"/data/xray\"}]");

            // A path differing from the configured folder only in letter case is expected to
            // match, and a path under no configured folder throws KeyNotFoundException instead of
            // returning null.
            Assert.Equal("1", configurations.GetFolderConfigurationForFile("/DATA/xray/scan.dcm").Type.id);
            Assert.Throws<KeyNotFoundException>(() => configurations.GetFolderConfigurationForFile("/data/other/scan.dcm"));
        }
    }
}
