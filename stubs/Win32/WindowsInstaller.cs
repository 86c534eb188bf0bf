// Stand-in for Windows Installer (PELDEBEX.Utils.Win32): there is no installer database here, so
// the install location of every product is read from the environment variable
// PRODUCT_INSTALL_LOCATION.
using System;

namespace PELDEBEX.Utils.Win32
{
    public interface IWindowsInstaller
    {
        string GetInstallLocation(string productCode);
    }

    public class WindowsInstaller : IWindowsInstaller
    {
        public const string InstallLocationVariable = "PRODUCT_INSTALL_LOCATION";

        public string GetInstallLocation(string productCode)
        {
            return Environment.GetEnvironmentVariable(InstallLocationVariable) ?? string.Empty;
        }
    }
}
