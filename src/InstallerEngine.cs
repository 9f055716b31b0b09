/*
 * Installs the app from a zip payload embedded as a manifest resource. Install resolves the target
 * folder and extracts each entry through ExtractWithShadowRename. It then deletes leftover renamed
 * files, writes a JSON bundle record, optionally creates shortcuts and finally sets the UI
 * language through UiLanguage. Progress goes to an optional callback at 3, then 3–88 during
 * extraction, then 90, 94, 97 and 100. The static OwnerWindow and IsSilentMode fields decide
 * whether a locked file prompts the user or throws. LanguageWarning is left for the caller to read
 * after Install returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;

namespace MIVELIA.StandaloneInstaller
{
    internal class InstallerEngine
    {
        /// <summary>
        /// Owner for the locked-file prompt. When it is null, or IsSilentMode is set, a file that
        /// can neither be overwritten nor moved aside makes extraction throw instead of asking.
        /// </summary>
        public static System.Windows.Forms.IWin32Window OwnerWindow;
        public static bool IsSilentMode;
        /// <summary>
        /// Set only when writing the UI language failed. Nothing here clears it, so a warning from
        /// one Install call stays visible after later calls.
        /// </summary>
        public static string LanguageWarning;

        /// <summary>
        /// Returns processes whose main module is the executable inside targetDir. Candidates are
        /// first narrowed by process name, then matched on the full module path,
        /// case-insensitively, so copies of the same program started from other folders are left
        /// out.
        /// </summary>
        public static List<Process> RunningCopies(string targetDir)
        {
            var list = new List<Process>();
            string targetExe = Path.GetFullPath(Path.Combine(targetDir, Config.Exe));
            var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Config.Exe));
            foreach (var p in processes)
            {
                try
                {
                    // Reading MainModule can throw, for example for processes that have exited or
                    // are not accessible. Such processes are skipped rather than failing the scan.
                    if (string.Equals(Path.GetFullPath(p.MainModule.FileName), targetExe, StringComparison.OrdinalIgnoreCase))
                    {
                        list.Add(p);
                    }
                }
                catch
                {
                    // Bỏ qua các tiến trình không truy cập được MainModule
                }
            }
            return list;
        }

        public delegate void ProgressCallback(int percent, string statusText);

        /// <summary>
        /// Runs the whole installation in order. Extraction must finish before CleanOldFiles and
        /// the bundle record, and the language file is edited last because it may itself come from
        /// the payload. Exceptions from extraction propagate to the caller. Shortcut and language
        /// failures do not.
        /// </summary>
        public static void Install(string targetDir, bool shortcuts, string language, ProgressCallback onProgress)
        {
            if (string.IsNullOrEmpty(targetDir)) targetDir = Config.DefaultTarget;
            targetDir = Path.GetFullPath(targetDir);

            Directory.CreateDirectory(targetDir);

            var assembly = Assembly.GetExecutingAssembly();
            using (Stream zipStream = assembly.GetManifestResourceStream("payload.zip"))
            {
                if (zipStream == null)
                {
                    throw new InvalidOperationException("Không tìm thấy gói dữ liệu cài đặt payload.zip bên trong bộ cài!");
                }

                using (ZipArchive archive = new ZipArchive(zipStream, ZipArchiveMode.Read))
                {
                    int totalEntries = archive.Entries.Count;
                    int currentEntry = 0;

                    if (onProgress != null) onProgress(3, "Đang chuẩn bị trích xuất tệp...");

                    // The trailing separator makes the containment check exact. With target C:\A,
                    // an entry resolving to C:\AB\x starts with "C:\A" but not with "C:\A\", so it
                    // is rejected.
                    string targetDirFull = targetDir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        currentEntry++;
                        
                        string relativePath = entry.FullName.Replace('/', Path.DirectorySeparatorChar);

                        // GetFullPath collapses ".." segments, so an entry such as "../x" resolves
                        // outside targetDir and fails the check below.
                        string destPath = Path.GetFullPath(Path.Combine(targetDir, relativePath));

                        if (!destPath.StartsWith(targetDirFull, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidDataException("Gói cài đặt có đường dẫn không hợp lệ: " + entry.FullName);
                        }

                        // Zip directory entries have an empty Name because their FullName ends in
                        // a slash. They only create the folder and count toward progress.
                        if (string.IsNullOrEmpty(entry.Name))
                        {
                            Directory.CreateDirectory(destPath);
                            continue;
                        }

                        Directory.CreateDirectory(Path.GetDirectoryName(destPath));
                        // Extraction spans 3–88 percent. With 10 entries, the 5th gives 3 +
                        // (int)(0.5 × 85) = 45 and the last gives 88.
                        int percent = 3 + (int)((double)currentEntry / totalEntries * 85.0);
                        if (onProgress != null) onProgress(percent, "Đang trích xuất: " + entry.FullName);

                        ExtractWithShadowRename(entry, destPath);
                    }
                }
            }

            // Removes files that ExtractWithShadowRename moved aside, during this run or earlier
            // ones. Those still held open stay behind for a later run.
            CleanOldFiles(targetDir);

            if (onProgress != null) onProgress(90, "Đang ghi thông tin cài đặt...");
            // Built by hand with Json() escaping each value. It is written without a byte-order
            // mark. InstalledAtUtc uses the round-trip "o" format.
            string bundleJson = "{\r\n" +
                "  \"AppCode\": " + Json(Config.AppCode) + ",\r\n" +
                "  \"BundleFolderName\": " + Json(Config.InstallFolder) + ",\r\n" +
                "  \"Version\": " + Json(Config.AppVersion) + ",\r\n" +
                "  \"InstalledAtUtc\": " + Json(DateTime.UtcNow.ToString("o")) + ",\r\n" +
                "  \"Sha256\": " + Json(Config.PayloadSha256) + ",\r\n" +
                "  \"MainCommand\": " + Json(Config.AppCode) + ",\r\n" +
                "  \"InstalledBy\": " + Json("APE_Setup.exe (MIVELIA Standalone Setup)") + "\r\n" +
                "}";
            File.WriteAllText(Path.Combine(targetDir, "mivelia.bundle.json"), bundleJson, new UTF8Encoding(false));

            if (shortcuts)
            {
                if (onProgress != null) onProgress(94, "Đang tạo lối tắt Desktop và Start Menu...");
                CreateShortcuts(targetDir);
            }

            // Explicit language always wins. With no explicit language, LangDefault is used only
            // when the file has no current value. An existing choice, including "auto", is kept.
            // Nothing is written when the effective code equals the current one, ignoring case.
            if (UiLanguage.Enabled)
            {
                string current = UiLanguage.ReadCurrent(targetDir);
                string effective = !string.IsNullOrEmpty(language) ? language : (current == null ? Config.LangDefault : null);
                if (!string.IsNullOrEmpty(effective) && !string.Equals(effective, current, StringComparison.OrdinalIgnoreCase))
                {
                    if (onProgress != null) onProgress(97, "Đang đặt ngôn ngữ giao diện...");
                    bool applied;
                    // A failed or throwing Apply does not abort the install. It only sets
                    // LanguageWarning so the user can change the language inside the app.
                    try { applied = UiLanguage.Apply(targetDir, effective); } catch { applied = false; }
                    if (!applied)
                        LanguageWarning = "Không ghi được ngôn ngữ giao diện; đổi trong ứng dụng ở Chỉnh sửa ▸ Tùy chọn….";
                }
            }

            if (onProgress != null) onProgress(100, "Cài đặt hoàn tất.");
        }

        private static string Json(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < 0x20) sb.AppendFormat("\\u{0:x4}", (int)c);
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        /// <summary>
        /// Creates a .lnk in a Start Menu programs subfolder and on the desktop, both pointing at
        /// the installed executable with the install folder as working directory. A failure in one
        /// folder is swallowed and the other is still tried. The returned list holds only the links
        /// actually saved.
        /// </summary>
        public static List<string> CreateShortcuts(string targetDir)
        {
            var created = new List<string>();
            string targetExe = Path.Combine(targetDir, Config.Exe);
            string shortcutName = Config.ShortcutName;
            // The shortcut name becomes a file name, so characters illegal in file names are
            // replaced with underscores.
            foreach (char c in Path.GetInvalidFileNameChars())
                shortcutName = shortcutName.Replace(c, '_');

            var shortcutDirs = new List<string>();
            shortcutDirs.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "MIVELIA"));
            shortcutDirs.Add(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));

            foreach (var dir in shortcutDirs)
            {
                if (!string.IsNullOrEmpty(dir))
                {
                    try
                    {
                        Directory.CreateDirectory(dir);
                        string lnkPath = Path.Combine(dir, shortcutName + ".lnk");
                        // The shell link COM object is configured through IShellLinkW and
                        // persisted through its IPersistFile interface. The true argument makes
                        // the saved path the object's current file.
                        var link = (IShellLinkW)new ShellLinkCoClass();
                        link.SetPath(targetExe);
                        link.SetWorkingDirectory(targetDir);
                        link.SetIconLocation(targetExe, 0);
                        link.SetDescription(Config.Description);
                        ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(lnkPath, true);
                        System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link);
                        created.Add(lnkPath);
                    }
                    catch { }
                }
            }
            return created;
        }

        /// <summary>
        /// Writes one zip entry, overwriting any existing file. If that fails, the existing file is
        /// renamed aside with a unique ".old_" suffix and the entry is extracted again. If the
        /// rename also fails, the user is asked to Abort, Retry or Ignore. In silent mode or
        /// without an owner window, it throws instead. The loop runs until a write succeeds, the
        /// user ignores the file, or an exception leaves.
        /// </summary>
        private static void ExtractWithShadowRename(ZipArchiveEntry entry, string destPath)
        {
            while (true)
            {
                try
                {
                    // ExtractToFile with overwrite fails on a read-only file, so that flag is
                    // cleared first.
                    if (File.Exists(destPath))
                    {
                        var attr = File.GetAttributes(destPath);
                        if ((attr & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                        {
                            File.SetAttributes(destPath, attr & ~FileAttributes.ReadOnly);
                        }
                    }

                    entry.ExtractToFile(destPath, true);
                    return;
                }
                catch (Exception ex)
                {
                    try
                    {
                        // The timestamp plus four hex characters from a new GUID keeps repeated
                        // renames of the same file from colliding. The "*.old_*" pattern in
                        // CleanOldFiles depends on this suffix.
                        string oldPath = destPath + ".old_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N").Substring(0, 4);
                        File.Move(destPath, oldPath);
                        entry.ExtractToFile(destPath, true);
                        return;
                    }
                    catch
                    {
                        // Nếu không thể đổi tên (bị khóa hoàn toàn)...
                    }

                    if (IsSilentMode || OwnerWindow == null)
                        throw new IOException("Không ghi được tệp đang bị khóa: " + destPath + " - " + ex.Message);

                    string fileName = Path.GetFileName(destPath);
                    System.Windows.Forms.DialogResult choice = System.Windows.Forms.DialogResult.Abort;

                    System.Windows.Forms.MethodInvoker showMessageBox = delegate
                    {
                        string msg = string.Format("Tệp sau đang bị {0} hoặc một chương trình khác khóa:\n\n{1}\n\nĐóng {0} rồi bấm 'Retry' để thử lại, hoặc 'Ignore' để bỏ qua tệp này.", Config.AppName, fileName);
                        choice = System.Windows.Forms.MessageBox.Show(OwnerWindow, msg, "Tệp đang bị khóa",
                            System.Windows.Forms.MessageBoxButtons.AbortRetryIgnore, System.Windows.Forms.MessageBoxIcon.Warning);
                    };

                    // Extraction may run on a worker thread. The prompt is marshalled to the
                    // owner's UI thread when needed, and Invoke blocks until the user answers, so
                    // choice is set before it is read below.
                    var formOwner = OwnerWindow as System.Windows.Forms.Control;
                    if (formOwner != null && formOwner.InvokeRequired)
                    {
                        formOwner.Invoke(showMessageBox);
                    }
                    else
                    {
                        showMessageBox();
                    }

                    // Retry waits half a second and runs the whole attempt again, including the
                    // read-only clear and the rename fallback. Ignore leaves the old file in
                    // place. Abort, or a closed dialog, throws and ends the install.
                    if (choice == System.Windows.Forms.DialogResult.Retry)
                    {
                        System.Threading.Thread.Sleep(500);
                        continue;
                    }
                    else if (choice == System.Windows.Forms.DialogResult.Ignore)
                    {
                        return;
                    }

                    throw new Exception("Cài đặt bị hủy do tệp bị khóa: " + destPath);
                }
            }
        }

        /// <summary>
        /// Deletes every "*.old_*" file under dir, recursively, one at a time. Each failure,
        /// including failure to list the folder, is ignored, so this never throws.
        /// </summary>
        private static void CleanOldFiles(string dir)
        {
            try
            {
                var files = Directory.GetFiles(dir, "*.old_*", SearchOption.AllDirectories);
                foreach (var f in files)
                {
                    try { File.Delete(f); } catch { }
                }
            }
            catch { }
        }
    }
}
