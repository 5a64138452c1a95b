using Microsoft.Win32;

namespace BrilaLix.Common
{
    public static class Strings
    {
        /// <summary>
        /// The service name of the engine's driver.
        /// </summary>
        public const string BrilaLixDriverName = "BrilaLixDrv";
    }

    public static class RegistryStrings
    {
        /// <summary>
        /// The engine's install folder, which holds HD-Plus-Tool-Native.exe. The installer writes
        /// it to HKEY_LOCAL_MACHINE\SOFTWARE\BrilaLix, value InstallDir.
        /// </summary>
        public static string InstallDir
        {
            get
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\BrilaLix");
                return (string)key.GetValue("InstallDir");
            }
        }
    }
}
