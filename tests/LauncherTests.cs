/*
 * Runs UILauncher.exe under mono in a fresh temporary working folder and checks, from its standard
 * output and its log, that it went on to run UploaderUI.exe without logging an error.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace UploaderTests
{
    public class LauncherTests
    {
        [Fact]
        public void LauncherStartsTheSettingsWindowFromItsOwnFolder()
        {
            string workingFolder = StandInFixture.NewFolder();
            var launcher = Process.Start(new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UILauncher.exe"))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = workingFolder
            });
            // Reading all output before WaitForExit keeps the launcher from blocking on a full
            // redirected output buffer.
            string output = launcher.StandardOutput.ReadToEnd();
            launcher.WaitForExit();

            // UploaderUI.exe itself ran: it stops at its entry point, as WPF is not part of Mono.
            Assert.Contains("PresentationFramework", output);
            // On Mono "C:\\temp" is not a rooted path, so Path.Combine makes it a single folder
            // named C:\temp inside the working folder, and each run's log stays in its own fresh
            // folder.
            string log = File.ReadAllText(Path.Combine(workingFolder, "C:\\temp", "UILauncher-log.txt"));
            Assert.Contains("Starting UI after install", log);
            Assert.DoesNotContain("Error", log);
        }
    }
}
