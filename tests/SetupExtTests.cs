/*
 * Runs the installer extension's Run against a temporary tree of shell scripts placed under the
 * installers' file names, then checks the side effects: the driver script's working directory, the
 * cache flag in the Personal folder, and a mark file the print-service script creates. Scripts are
 * marked executable with chmod and start with a sh line, so these tests need a Unix-like host.
 */
using BELROREN.FENREREN.Book.Setup.Ext.Example;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Tests
{
    public class SetupExtTests
    {
        /// <summary>
        /// Writes an executable shell script that the installer steps start in place of the
        /// vendor's installers.
        /// </summary>
        static void Script(string path, string body)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            // Waited for, so the script is executable before Run tries to start it.
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
        }

        [Fact]
        public void BeforeInstallRunsDriverScriptUnderTargetDirLessTwoCharacters()
        {
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string mark = Path.Combine(root, "driver.mark");
            Script(Path.Combine(root, "CCSDKLib/driver/autosetupdrv.bat"), "pwd > \"" + mark + "\"");
            Script(Path.Combine(root, "app/lib/CLodop.exe"), "true");

            // Two backslash characters are appended; the driver script's working directory must
            // still be the driver folder.
            InstallExample.Run(root + "\\\\", Path.Combine(root, "app/Setup.Ext.dll"));

            Assert.Equal(Path.Combine(root, "CCSDKLib/driver"), File.ReadAllText(mark).Trim());
        }

        [Fact]
        public void CommittedWritesFlagAndStartsPrintServiceInstaller()
        {
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string mark = Path.Combine(root, "clodop.mark");
            Script(Path.Combine(root, "CCSDKLib/driver/autosetupdrv.bat"), "true");
            Script(Path.Combine(root, "app/lib/CLodop.exe"), "touch \"" + mark + "\"");
            DateTime before = DateTime.Now;

            InstallExample.Run(root + "\\\\", Path.Combine(root, "app/Setup.Ext.dll"));

            string flag = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "BELROREN.FENREREN.Pad.Edge", "clear-cache.flag");
            // The flag holds a round-trip timestamp that must fall between one second before the
            // test began and now.
            DateTime written = DateTime.Parse(File.ReadAllText(flag), null, System.Globalization.DateTimeStyles.RoundtripKind);
            Assert.InRange(written, before.AddSeconds(-1), DateTime.Now);
            // Polls up to 5 s (50 × 100 ms) for the mark, since the print-service script may
            // finish after Run returns.
            for (int i = 0; i < 50 && !File.Exists(mark); i++) Thread.Sleep(100);
            Assert.True(File.Exists(mark));
        }
    }
}
