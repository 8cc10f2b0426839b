using System.Windows.Forms;
using Microsoft.Win32;

namespace PelveTra
{
    /// <summary>Starts the program at logon (HKCU Run key; Mono keeps a registry of its own).</summary>
    public static class AutoStartUtil
    {
        private const string RUN_KEY = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public static void EnableAutoStart()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RUN_KEY))
            {
                key.SetValue("PelveTra", "\"" + Application.ExecutablePath + "\"");
            }
        }
    }
}
