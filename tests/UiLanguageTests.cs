/*
 * Checks how the app's UI language is set in PdfCraftData/app.ron under the install folder, both
 * through silent installs and through UiLanguage.Apply. The window's language list must also
 * follow the code stored in that folder. In these files, "pdfcraft" maps to a JSON object escaped
 * inside a string, and only that object's language key may change while every other entry and all
 * formatting stay as they are. An unlisted code is ignored, and an unreadable file is left alone
 * without failing the install.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace MIVELIA.StandaloneInstaller.Tests
{
    public class UiLanguageTests
    {
        /// <summary>
        /// Passing non-null text creates the folder and writes the file, while passing null only
        /// reads. Either way the file's current contents are returned, and reading a missing file
        /// throws.
        /// </summary>
        private static string AppRon(string dir, string text)
        {
            string path = Path.Combine(dir, "PdfCraftData", "app.ron");
            if (text != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, text);
            }
            return File.ReadAllText(path);
        }

        [Fact]
        public void SilentLanguageKeepsEverythingElse()
        {
            string home = SilentInstallTests.NewDir(), dir = Path.Combine(home, "app"), error;
            // The pdfcraft object holds a null language between other keys, and the file ends with
            // a trailing comma.
            string before = "{\n    \"window\": \"{\\\"width\\\":800}\",\n" +
                "    \"pdfcraft\": \"{\\\"theme\\\":\\\"dark\\\",\\\"language\\\":null,\\\"recent\\\":[\\\"a.pdf\\\"]}\",\n" +
                "    \"zoom\": \"1.5\",\n}";
            AppRon(dir, before);
            // A null language reads back as "auto".
            Assert.Equal("auto", UiLanguage.ReadCurrent(dir));

            Assert.Equal(0, SilentInstallTests.Setup(home, out error, "/s", "/noshortcut", "/target:" + dir, "/lang:ja"));
            // "null" occurs once in before, so the expected text differs only in the escaped "ja"
            // that takes its place.
            Assert.Equal(before.Replace("null", "\\\"ja\\\""), AppRon(dir, null));
        }

        [Fact]
        public void UnlistedCodeIsIgnoredFirstInstallGetsDefaultAndFailureOnlyWarns()
        {
            string home = SilentInstallTests.NewDir(), dir = Path.Combine(home, "app"), error;
            // "xx" is not among the options, so the first install writes the default "vi" instead.
            Assert.Equal(0, SilentInstallTests.Setup(home, out error, "/s", "/noshortcut", "/target:" + dir, "/lang:xx"));
            Assert.Equal("vi", UiLanguage.ReadCurrent(dir));

            // After the file is made unreadable, the install still exits 0 and leaves the text
            // untouched.
            AppRon(dir, "not ron");
            Assert.Equal(0, SilentInstallTests.Setup(home, out error, "/s", "/noshortcut", "/target:" + dir, "/lang:en"));
            Assert.Equal("not ron", AppRon(dir, null));
        }

        [Fact]
        public void ApplyAddsWhatIsMissingAndKeepsTheRest()
        {
            string dir = SilentInstallTests.NewDir();
            AppRon(dir, "{\n    \"pdfcraft\": \"{\\\"theme\\\":\\\"dark\\\"}\",\n}");
            Assert.True(UiLanguage.Apply(dir, "fr"));
            // The missing language key is inserted ahead of the existing theme key.
            Assert.Equal("{\n    \"pdfcraft\": \"{\\\"language\\\":\\\"fr\\\",\\\"theme\\\":\\\"dark\\\"}\",\n}", AppRon(dir, null));

            AppRon(dir, "{\n    \"window\": \"{}\",\n}");
            Assert.True(UiLanguage.Apply(dir, "de"));
            // A file with no pdfcraft entry gets one added before the other entries.
            Assert.Equal("{\n    \"pdfcraft\": \"{\\\"language\\\":\\\"de\\\"}\",\n    \"window\": \"{}\",\n}", AppRon(dir, null));
        }

        [Fact]
        public void WindowSelectsFolderLanguageOrKeepsUnknownOne()
        {
            string dir = SilentInstallTests.NewDir();
            using (var form = new MainForm())
            {
                var lang = SetupWindowTests.Field<ComboBox>(form, "cboLang");
                SetupWindowTests.Field<TextBox>(form, "txtDestination").Text = dir;
                UiLanguage.Apply(dir, "ja");
                // FillLanguages reads the folder's stored code and uses it to pick the selected
                // item.
                SetupWindowTests.Call(form, "FillLanguages");
                Assert.Equal("日本語", lang.SelectedItem);

                UiLanguage.Apply(dir, "pt-br");
                SetupWindowTests.Call(form, "FillLanguages");
                // A code that no option lists is kept as one extra item that shows the code, so
                // the list grows by exactly one.
                Assert.Equal("Giữ nguyên (pt-br)", lang.SelectedItem);
                Assert.Equal(UiLanguage.Options().Count + 1, lang.Items.Count);
            }
        }
    }
}
