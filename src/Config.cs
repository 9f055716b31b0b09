/*
 * Holds the installer's fixed settings: the identity and version strings written to the bundle
 * record, the executable and shortcut names, the payload hash, and the language-file settings that
 * UiLanguage reads. DefaultTarget builds the per-user fallback folder under local application
 * data, Programs and a vendor folder, which Install uses when it is given no target.
 */
using System;
using System.IO;

namespace MIVELIA.StandaloneInstaller
{
    internal static class Config
    {
        public const string AppCode = "APE";
        public const string AppName = "MIVELIA PDF Editor";
        public const string AppVersion = "0.21.1.2";
        public const string InstallFolder = "MIVELIA PDF Editor";
        public const string Exe = "MIVELIAPdfEditor.exe";
        public const string ShortcutName = "MIVELIA PDF Editor";
        public const string Description = "MIVELIA PDF Editor (miễn phí) – bản sửa đổi của PdfCraft (MIT OR Apache-2.0)";
        public const string PayloadSha256 = "9E26D44DC6EE7C396904278FEC31108F405E175B78F242CE2BA02ED7DED50063";
        public const bool Free = true;
        public const string LangFile = @"PdfCraftData\app.ron";
        public const string LangStorageKey = "pdfcraft";
        /// <summary>
        /// Pipe-separated code=label pairs read by UiLanguage.Options. The "auto" code is also what
        /// ReadCurrent reports when the stored language is null.
        /// </summary>
        public const string LangOptions = "vi=Tiếng Việt|en=English|auto=Theo ngôn ngữ Windows|zh-hans=简体中文|ja=日本語|fr=Français|de=Deutsch|es=Español|ru=Русский";
        public const string LangDefault = "vi";

        public static string DefaultTarget
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "MIVELIA", InstallFolder);
            }
        }
    }
}
