using System;
using Microsoft.Win32; //Registry views

namespace Simulator
{
    // The emulator's values under HKEY_LOCAL_MACHINE\SOFTWARE\BS, read anew at every access because
    // the deploy tools change them while an API is alive.
    public class RegistryInfo
    {
        public int Compatible
        {
            get { return Convert.ToInt32(ReadValue("Compatible", -1)); }
        }

        public string Version
        {
            get { return (string)ReadValue("Version", string.Empty); }
        }

        public string InstallDir
        {
            get { return (string)ReadValue("InstallDir", string.Empty); }
        }

        public int FrontendServerPort
        {
            get { return Convert.ToInt32(ReadValue("FrontendServerPort", 0)); }
        }

        private object ReadValue(String name, object absent)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (RegistryKey key = baseKey.OpenSubKey("SOFTWARE\\BS"))
            {
                return key == null ? absent : key.GetValue(name, absent);
            }
        }
    }
}
