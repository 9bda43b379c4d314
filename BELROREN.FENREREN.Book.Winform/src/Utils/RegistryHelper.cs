/*
 * Adds the running assembly to the current user's Run key for start at logon, naming the value
 * after the assembly file without extension and storing its full path.
 */
using Microsoft.Win32;
using System.IO;
using System.Reflection;

namespace BELROREN.FENREREN.Book.Winform.Utils
{
    /// <summary>
    /// 开机自动启动（HKCU\Software\Microsoft\Windows\CurrentVersion\Run）
    /// </summary>
    public static class RegistryHelper
    {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        static string ExePath => Assembly.GetExecutingAssembly().Location;

        static string AppName => Path.GetFileNameWithoutExtension(ExePath);

        public static bool IsExistApplicationKey()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RunKey))
            {
                // A missing Run key opens as null and counts as not registered.
                return key?.GetValue(AppName) != null;
            }
        }

        public static void SetAutoStart()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                key.SetValue(AppName, ExePath);
            }
        }
    }
}
