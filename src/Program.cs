/*
 * Parses the command line, then either installs silently with an exit code or shows the setup
 * window. Silent mode refuses to install over a running copy (exit 2), returns 1 with the message
 * on standard error when Install throws, and 0 on success. Otherwise it turns on DPI awareness
 * before any window exists and runs MainForm until it closes.
 */
using System;
using System.Windows.Forms;

namespace MIVELIA.StandaloneInstaller
{
    /// <summary>
    /// Entry point for the standalone installer: a silent command-line install
    /// or the setup window.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Tries each DPI API from newest to oldest and stops at the first success. The value -4 is
        /// the per-monitor V2 awareness context, and 2 with a zero (S_OK) return is per-monitor
        /// awareness. An entry point missing on older Windows throws, and the catch moves on to the
        /// next method.
        /// </summary>
        private static void EnableHighDpi()
        {
            // Per-monitor DPI V2 (Win10 1703+) renders at the native device size;
            // fall back through the older mechanisms, then to an OS-scaled bitmap.
            try
            {
                if (SetProcessDpiAwarenessContext(new IntPtr(-4))) { return; }
            }
            catch { }

            try
            {
                if (SetProcessDpiAwareness(2) == 0) { return; }
            }
            catch { }

            try
            {
                SetProcessDPIAware();
            }
            catch { }
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr dpiFlag);

        [System.Runtime.InteropServices.DllImport("shcore.dll")]
        private static extern int SetProcessDpiAwareness(int value);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [STAThread]
        static int Main(string[] args)
        {
            bool isSilent = false;
            bool createShortcuts = true;
            string targetDir = null;
            string lang = null;

            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                // Switches match case-insensitively, but values are cut from the original arg so a
                // path keeps its case.
                string argLower = arg.ToLowerInvariant();

                if (argLower == "/s" || argLower == "/silent" || argLower == "-s" || argLower == "--silent" || argLower == "/q" || argLower == "-q")
                {
                    isSilent = true;
                }
                else if (argLower == "/noshortcut" || argLower == "--noshortcut")
                {
                    createShortcuts = false;
                }
                else if (argLower == "/norun" || argLower == "--norun")
                {
                    // NoRun is handled implicitly in silent mode, and explicitly via checkbox in GUI mode.
                }
                else if (argLower.StartsWith("/target:") || argLower.StartsWith("-target:"))
                {
                    // Eight is the length of "/target:" or "-target:". For example,
                    // /TARGET:D:\Tools gives D:\Tools, with any surrounding quotes trimmed.
                    targetDir = arg.Substring(8).Trim('"');
                }
                else if (argLower == "/target" || argLower == "-target")
                {
                    if (i + 1 < args.Length)
                    {
                        // The folder may also follow as the next argument. That argument is
                        // consumed, and a trailing /target with nothing after it is ignored.
                        targetDir = args[++i].Trim('"');
                    }
                }
                else if (argLower.StartsWith("/lang:") || argLower.StartsWith("-lang:"))
                {
                    // Six is the length of "/lang:" or "-lang:".
                    lang = arg.Substring(6).Trim('"').Trim();
                }
            }

            // Only listed UI languages are accepted; anything else is rejected.
            if (lang != null && !UiLanguage.IsOption(lang))
            {
                lang = null;
            }

            if (isSilent)
            {
                InstallerEngine.IsSilentMode = true;
                try
                {
                    // A missing or empty target falls back to the default install folder.
                    string resolvedTarget = string.IsNullOrEmpty(targetDir) ? Config.DefaultTarget : targetDir;
                    if (InstallerEngine.RunningCopies(resolvedTarget).Count > 0)
                    {
                        return 2; // App running in the chosen folder — install refused.
                    }
                    // Progress reports are discarded in silent mode.
                    InstallerEngine.Install(resolvedTarget, createShortcuts, lang, (p, s) => { });
                    return 0;
                }
                catch (Exception ex)
                {
                    try
                    {
                        // Failures while writing the message are swallowed, so exit code 1 is
                        // still returned.
                        Console.Error.WriteLine(ex.Message);
                    }
                    catch { }
                    return 1;
                }
            }
            else
            {
                // DPI awareness is set before the first window is created. MainForm then measures
                // the resulting DPI for its own scaling.
                EnableHighDpi();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
                return 0;
            }
        }
    }
}
