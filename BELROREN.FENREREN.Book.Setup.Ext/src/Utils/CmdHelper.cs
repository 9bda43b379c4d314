/*
 * Runs a batch file with its own folder as the working directory and blocks until it exits.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Permissions;

namespace BELROREN.FENREREN.Book.Setup.Ext.Utils
{
    public class CmdHelper
    {
        public static void RunBat(string batPath)
        {
            Process proc = new Process();
            FileInfo cmdFile = new FileInfo(batPath);
            // Relative paths inside the batch then resolve against the batch's own folder rather
            // than the caller's.
            proc.StartInfo.WorkingDirectory = cmdFile.Directory.FullName; //设置工作目录 
            proc.StartInfo.FileName = batPath;
            proc.StartInfo.CreateNoWindow = false;
            proc.Start();
            // The installer step waits here, so a batch that never exits stalls the setup.
            proc.WaitForExit();
            proc.Dispose();
        }
    }
}
