/*
 * Drives MainForm through reflection on its private controls and methods while pumping the
 * WinForms message loop, so work started by a click can report back before the asserts run. The
 * tests check a fresh form's defaults, a full install from the window with shortcuts and launch
 * switched off, and that the guide and website actions each start an explorer.exe found on PATH.
 * Parallel runs are turned off for the whole assembly because one test changes the process-wide
 * PATH, which any test running at the same time would also see.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MIVELIA.StandaloneInstaller.Tests
{
    public class SetupWindowTests
    {
        /// <summary>
        /// Reads a private instance field by name. A misspelled name makes GetField return null, so
        /// the call fails with NullReferenceException, and a wrong T fails the cast with
        /// InvalidCastException.
        /// </summary>
        internal static T Field<T>(MainForm form, string name)
        {
            return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        /// <summary>
        /// Invokes a parameterless private instance method, so an exception thrown inside it
        /// arrives wrapped in TargetInvocationException.
        /// </summary>
        internal static void Call(MainForm form, string name)
        {
            typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
        }

        /// <summary>
        /// Polls done about every 20 ms while handling queued window messages, and gives up after
        /// 30 seconds without failing, so a timeout shows up only in the caller's asserts.
        /// </summary>
        private static void PumpUntil(Func<bool> done)
        {
            DateTime until = DateTime.Now.AddSeconds(30);
            while (!done() && DateTime.Now < until)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        [Fact]
        public void NewUserSeesDefaultFolderLanguagesAndNoWarning()
        {
            using (var form = new MainForm())
            {
                form.Show();
                // Handles the messages queued by Show before the controls are read.
                Application.DoEvents();

                Assert.Equal(Config.DefaultTarget, Field<TextBox>(form, "txtDestination").Text);
                var lang = Field<ComboBox>(form, "cboLang");
                // Assert.Equal compares the sequences in order, so the combo box must list every
                // option's Value in the same order as UiLanguage.Options.
                Assert.Equal(UiLanguage.Options().Select(o => o.Value), lang.Items.Cast<string>());
                Assert.Equal("Tiếng Việt", lang.SelectedItem);
                Assert.False(Field<Label>(form, "lblRunning").Visible);
                Assert.True(Field<CheckBox>(form, "chkShortcuts").Checked);
                Assert.True(Field<CheckBox>(form, "chkRun").Checked);
            }
        }

        [Fact]
        public void InstallFromWindowReportsDoneAndCloses()
        {
            string dir = SilentInstallTests.NewDir();
            using (var form = new MainForm())
            {
                form.Show();
                Field<TextBox>(form, "txtDestination").Text = dir;
                Field<CheckBox>(form, "chkShortcuts").Checked = false;
                Field<CheckBox>(form, "chkRun").Checked = false;
                // The click only starts the install, so the test pumps messages until the status
                // text gets its check-mark prefix.
                Field<Button>(form, "btnInstall").PerformClick();
                var status = Field<Label>(form, "lblStatus");
                PumpUntil(() => status.Text.StartsWith("✓"));

                Assert.StartsWith("✓ Đã cài MIVELIA PDF Editor v0.21.1.2", status.Text);
                Assert.Equal(100, Field<ProgressBar>(form, "progressBar").Value);
                Assert.True(File.Exists(Path.Combine(dir, Config.Exe)));
                // The language written matches the Vietnamese item that a fresh form selects by
                // default.
                Assert.Equal("vi", UiLanguage.ReadCurrent(dir));
                var close = Field<Button>(form, "btnClose");
                Assert.Equal("Hoàn tất", close.Text);
                close.PerformClick();
                // Either closing outcome is accepted, whether the form was disposed or only
                // hidden.
                Assert.True(form.IsDisposed || !form.Visible);
            }
        }

        [Fact]
        public void GuideAndWebsiteGoToExplorer()
        {
            // NewDir only builds a path, so the folder must be created here.
            string bin = SilentInstallTests.NewDir();
            Directory.CreateDirectory(bin);
            string explorer = Path.Combine(bin, "explorer.exe"), record = Path.Combine(bin, "record");
            // The shell script appends its first argument as one line to record. Putting its
            // folder first on PATH makes it win over any other explorer.exe.
            File.WriteAllText(explorer, "#!/bin/sh\necho \"$1\" >> \"" + record + "\"\n");
            Process.Start("chmod", "+x " + explorer).WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
            try
            {
                using (var form = new MainForm())
                {
                    form.Show();
                    Field<Button>(form, "btnGuide").PerformClick();
                    // Finds the LinkLabel among the children of the form's own controls, looking
                    // two levels deep. Single throws if the guide click showed none or more than
                    // one.
                    var link = form.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).OfType<LinkLabel>().Single();
                    // OnLinkClicked is protected, so reflection is used to raise LinkClicked with
                    // the first link, as a user click would.
                    typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
                    // Waits for two lines, one per launch, because each launch may finish after
                    // its click returns.
                    PumpUntil(() => File.Exists(record) && File.ReadAllLines(record).Length == 2);
                }
                // Sorting makes the check independent of which of the two launches wrote first.
                Assert.Equal(new[] { "https://portal.example/editor", "https://portal.example/editor#guide" },
                    File.ReadAllLines(record).OrderBy(l => l));
            }
            finally
            {
                // PATH belongs to the whole process, so it is restored even when an assert fails.
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }
    }
}
