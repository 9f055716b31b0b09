// Stand-in for the Windows shell's link object (CLSID_ShellLink), built in place of
// src/ShellLinkCoClass.cs where the OS is not Windows: Save writes the
// link's path, working folder, icon and description as plain text lines.
using System;
using System.IO;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace MIVELIA.StandaloneInstaller
{
    internal class ShellLinkCoClass : IShellLinkW, IPersistFile
    {
        private string path;
        private string workingDirectory;
        private string iconLocation;
        private string description;

        public void SetPath(string file)
        {
            path = file;
        }

        public void SetWorkingDirectory(string dir)
        {
            workingDirectory = dir;
        }

        public void SetIconLocation(string path, int index)
        {
            iconLocation = path + "," + index;
        }

        public void SetDescription(string name)
        {
            description = name;
        }

        /// <summary>
        /// Writes four UTF-8 text lines without a byte order mark and ignores remember. The real
        /// shell link object saves a binary .lnk file instead.
        /// </summary>
        public void Save(string fileName, bool remember)
        {
            File.WriteAllText(fileName, string.Format("Path={0}\nWorkingDirectory={1}\nIconLocation={2}\nDescription={3}\n",
                path, workingDirectory, iconLocation, description), new UTF8Encoding(false));
        }

        /// <summary>
        /// This getter and every method below it throw NotSupportedException here, while the real
        /// shell link object carries them out.
        /// </summary>
        public void GetPath(StringBuilder file, int cch, IntPtr data, int flags) { throw new NotSupportedException(); }
        public void GetIDList(out IntPtr pidl) { throw new NotSupportedException(); }
        public void SetIDList(IntPtr pidl) { throw new NotSupportedException(); }
        public void GetDescription(StringBuilder name, int cch) { throw new NotSupportedException(); }
        public void GetWorkingDirectory(StringBuilder dir, int cch) { throw new NotSupportedException(); }
        public void GetArguments(StringBuilder args, int cch) { throw new NotSupportedException(); }
        public void SetArguments(string args) { throw new NotSupportedException(); }
        public void GetHotkey(out short hotkey) { throw new NotSupportedException(); }
        public void SetHotkey(short hotkey) { throw new NotSupportedException(); }
        public void GetShowCmd(out int show) { throw new NotSupportedException(); }
        public void SetShowCmd(int show) { throw new NotSupportedException(); }
        public void GetIconLocation(StringBuilder path, int cch, out int index) { throw new NotSupportedException(); }
        public void SetRelativePath(string path, int reserved) { throw new NotSupportedException(); }
        public void Resolve(IntPtr hwnd, int flags) { throw new NotSupportedException(); }
        public void GetClassID(out Guid classId) { throw new NotSupportedException(); }
        public int IsDirty() { throw new NotSupportedException(); }
        public void Load(string fileName, int mode) { throw new NotSupportedException(); }
        public void SaveCompleted(string fileName) { throw new NotSupportedException(); }
        public void GetCurFile(out string fileName) { throw new NotSupportedException(); }
    }
}
