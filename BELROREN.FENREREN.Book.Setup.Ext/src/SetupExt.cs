/*
 * Runs custom steps around a Windows Installer setup. Before files are installed, it runs a driver
 * setup batch if a driver file is missing from the system drivers folder. After the install
 * commits, it drops a timestamped flag file in the user's Documents folder. It then starts either
 * a bundled print-service installer or the installed application, depending on whether that print
 * service is already present. The batch run blocks the install until it finishes, while both
 * post-commit launches return at once.
 */
using BELROREN.FENREREN.Book.Setup.Ext.Utils;
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;

namespace BELROREN.FENREREN.Book.Setup.Ext
{
    [RunInstaller(true)]
    public class SetupExt : Installer
    {
        private IContainer components = null;

        public SetupExt()
        {
            InitializeComponent();
        }

        protected override void OnBeforeInstall(IDictionary savedState)
        {
            // The value comes from the installer's custom action data, so a missing key makes
            // targetdir null and the Substring call below throws.
            string targetdir = Context.Parameters["targetdir"];

            if (!File.Exists(@"C:\WINDOWS\system32\drivers\TelmateW64.SYS"))
            {
                // The last two characters of targetdir are cut before joining the relative batch
                // path, so a value shorter than two characters throws here.
                CmdHelper.RunBat(Path.Combine(targetdir.Substring(0, targetdir.Length - 2), @"CCSDKLib\driver\autosetupdrv.bat"));
            }

            base.OnBeforeInstall(savedState);
        }

        protected override void OnCommitted(IDictionary savedState)
        {
            // The base commit runs first, so the extra steps below happen only after the install
            // itself is committed.
            base.OnCommitted(savedState);

            string path = Path.GetDirectoryName(Context.Parameters["AssemblyPath"]);

            string userDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "BELROREN.FENREREN.Pad.Edge");
            Directory.CreateDirectory(userDataDir);
            // The file holds the current time in round-trip "O" format, and each install
            // overwrites it.
            File.WriteAllText(Path.Combine(userDataDir, "clear-cache.flag"), DateTime.Now.ToString("O"));

            // The print-service installer is started only when its executable is absent from both
            // Program Files locations; otherwise the application is launched instead.
            if (!File.Exists(@"C:\Program Files (x86)\MountTaiSoftware\CLodop32\CLodopPrint32.exe") && !File.Exists(@"C:\Program Files\MountTaiSoftware\CLodop32\CLodopPrint32.exe"))
            {
                Process.Start(Path.Combine(path, @"lib\CLodop.exe"));
            }
            else
            {
                Process.Start(Path.Combine(path, "BELROREN.FENREREN.Pad.Edge.exe"));
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
        }
    }
}
