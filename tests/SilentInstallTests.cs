/*
 * Runs the installer assembly under Mono as a separate process, giving each run a fresh temp
 * folder as both HOME and working folder, and checks its exit code, its standard error and the
 * files it leaves behind. The cases cover exit 0 for a successful install, exit 1 with a message
 * when the target cannot be written, and exit 2 when a copy of the app is running from the target.
 * They also accept several spellings of the silent switch, both the "/target:dir" and "/target
 * dir" forms, and a reinstall that keeps the language and removes earlier set-aside copies.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace MIVELIA.StandaloneInstaller.Tests
{
    public class SilentInstallTests
    {
        internal static string NewDir()
        {
            // Builds a unique path under the temp folder from a hyphen-free GUID without creating
            // it.
            return Path.Combine(Path.GetTempPath(), "ape-" + Guid.NewGuid().ToString("N"));
        }

        // APE_Setup.exe as a user runs it, with HOME and the working folder in a folder of the test's own.
        internal static int Setup(string home, out string error, params string[] args)
        {
            Directory.CreateDirectory(home);
            // Wraps each argument in quotes and joins them with a quoted space, so the args /s and
            // /lang:en become "<assembly>" "/s" "/lang:en".
            var info = new ProcessStartInfo("mono", "\"" + typeof(Config).Assembly.Location + "\" \"" + string.Join("\" \"", args) + "\"")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                WorkingDirectory = home
            };
            // Shortcut tests look for the Desktop folder under this directory.
            info.EnvironmentVariables["HOME"] = home;
            using (var process = Process.Start(info))
            {
                // Standard error is read to the end before WaitForExit, because a child that fills
                // the pipe would otherwise block while the parent waits.
                error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void SilentInstallWritesPayloadBundleAndLanguage()
        {
            string home = NewDir(), dir = Path.Combine(home, "app"), error;
            Assert.Equal(0, Setup(home, out error, "/s", "/noshortcut", "/target:" + dir, "/lang:en"));
            Assert.True(File.Exists(Path.Combine(dir, Config.Exe)));
            Assert.Contains("\"Version\": \"0.21.1.2\"", File.ReadAllText(Path.Combine(dir, "mivelia.bundle.json")));
            Assert.Equal("en", UiLanguage.ReadCurrent(dir));
            // With /noshortcut, nothing is created on the desktop.
            Assert.False(Directory.Exists(Path.Combine(home, "Desktop")));

            // A reinstall with no /lang keeps the language and cleans what an earlier one set aside.
            string old = Path.Combine(dir, Config.Exe + ".old_20260101_000000_abcd");
            File.WriteAllText(old, "");
            // The long --silent spelling is accepted as well.
            Assert.Equal(0, Setup(home, out error, "--silent", "/noshortcut", "/target:" + dir));
            Assert.False(File.Exists(old));
            Assert.Equal("en", UiLanguage.ReadCurrent(dir));
        }

        [Fact]
        public void ShortcutNamesInstalledExeAndFolder()
        {
            string home = NewDir(), dir = Path.Combine(home, "app"), error;
            // The folder is passed as a separate argument after /target, and without /noshortcut a
            // desktop link is written.
            Assert.Equal(0, Setup(home, out error, "/s", "/target", dir));
            // On non-Windows builds, the link object saves plain Path= and WorkingDirectory=
            // lines, and this test reads those lines.
            string link = File.ReadAllText(Path.Combine(home, "Desktop", "MIVELIA PDF Editor.lnk"));
            Assert.Contains("Path=" + Path.Combine(dir, Config.Exe) + "\n", link);
            Assert.Contains("WorkingDirectory=" + dir + "\n", link);
        }

        [Fact]
        public void FailuresExitOneWithMessage()
        {
            string home = NewDir(), error;
            Directory.CreateDirectory(home);
            string file = Path.Combine(home, "file");
            File.WriteAllText(file, "");
            // A target beneath an ordinary file cannot be created, so the run must fail with exit
            // 1 and a non-empty error.
            Assert.Equal(1, Setup(home, out error, "/s", "/noshortcut", "/target:" + Path.Combine(file, "app")));
            Assert.NotEqual("", error.Trim());

            // A payload file that can't be replaced nor set aside.
            string dir = Path.Combine(home, "app");
            Directory.CreateDirectory(Path.Combine(dir, Config.Exe));
            // -q is also accepted as a silent switch, and the error text must name the blocked
            // exe.
            Assert.Equal(1, Setup(home, out error, "-q", "/noshortcut", "/target:" + dir));
            Assert.Contains(Config.Exe, error);
        }

        [Fact]
        public void RunningAppIsRefusedAndWarned()
        {
            string dir = NewDir(), error;
            Directory.CreateDirectory(dir);
            string exe = Path.Combine(dir, Config.Exe);
            // A copy of sleep under the app's exe name gives a running process whose image lies in
            // the target folder. The argument 60 keeps it alive for a minute.
            File.Copy("/bin/sleep", exe);
            using (var app = Process.Start(new ProcessStartInfo(exe, "60") { UseShellExecute = false, WorkingDirectory = dir }))
            {
                try
                {
                    // Exit 2 tells a running app apart from the failure code 1.
                    Assert.Equal(2, Setup(NewDir(), out error, "/s", "/noshortcut", "/target:" + dir));
                    // The folder still holds only the exe, so nothing was written or set aside.
                    Assert.Equal(new[] { exe }, Directory.GetFileSystemEntries(dir));

                    using (var form = new MainForm())
                    {
                        SetupWindowTests.Field<TextBox>(form, "txtDestination").Text = dir;
                        // The private check is run for the chosen folder before the form is shown.
                        SetupWindowTests.Call(form, "UpdateRunningWarning");
                        form.Show();
                        Assert.True(SetupWindowTests.Field<Label>(form, "lblRunning").Visible);
                    }
                }
                finally
                {
                    // The copy is killed even when an assert fails, so it does not keep running
                    // after the test.
                    app.Kill();
                }
            }
        }
    }
}
