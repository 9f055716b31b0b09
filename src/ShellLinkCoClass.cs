using System;
using System.Runtime.InteropServices;

namespace MIVELIA.StandaloneInstaller
{
    // CLSID_ShellLink: the Windows shell's link object, created as IShellLinkW.
    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    internal class ShellLinkCoClass
    {
    }
}
