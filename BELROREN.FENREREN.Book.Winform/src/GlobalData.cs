/*
 * Loads the application settings once, on first use of GlobalData, and writes changes back. The
 * first time, the shipped Config\Settings.json is copied to a per-user file under the Documents
 * folder. Both files are then read and passed to ObjectEx.YdmMapTo, and the result becomes the
 * shared Settings. SaveSetting replaces that object and rewrites only the user file.
 */
using System;
using Newtonsoft.Json;
using System.IO;
using BELROREN.FENREREN.Book.Winform.Utils;

namespace BELROREN.FENREREN.Book.Winform
{
    public class GlobalData
    {
        public static Settings Settings { get;private set; }

        static GlobalData()
        {
            string exeRrootDir = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;

            string exeSettingFile = Path.Combine(exeRrootDir, @"Config\Settings.json");

            string userDir = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            string userFile = userDir + "/BELROREN.FENREREN.Book.Winform/CWSettings.json";

            var userFileDir = Path.GetDirectoryName(userFile);
            // The folder is created here, and the static constructor runs before SaveSetting can
            // execute, so SaveSetting writes without checking for it.
            if (!Directory.Exists(userFileDir))
            {
                Directory.CreateDirectory(userFileDir);
            }
            if (!File.Exists(userFile))
            {
                File.Copy(exeSettingFile,userFile);
            }
            Settings exeSettings = JsonConvert.DeserializeObject<Settings>(File.ReadAllText(exeSettingFile));

            Settings userSettings = JsonConvert.DeserializeObject<Settings>(File.ReadAllText(userFile));

            Settings = ObjectEx.YdmMapTo(userSettings, exeSettings);
        }

        /// <summary>
        /// 保存配置表
        /// </summary>
        public static void SaveSetting(Settings settings)
        {
            Settings = settings;

            string userDir = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            string userFile = userDir + "/BELROREN.FENREREN.Book.Winform/CWSettings.json";

            File.WriteAllText(userFile,JsonConvert.SerializeObject(settings));
        }
    }
}
