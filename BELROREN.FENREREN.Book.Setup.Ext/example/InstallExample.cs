using System;
using System.Collections;
using System.Configuration.Install;

namespace BELROREN.FENREREN.Book.Setup.Ext.Example
{
    /// <summary>
    /// Plays Windows Installer's part for SetupExt: fills the two parameters the installer would
    /// pass and runs the before-install step, then the committed step.
    /// Usage: InstallExample.exe &lt;targetdir&gt; &lt;AssemblyPath&gt;
    /// </summary>
    public class InstallExample : SetupExt
    {
        public static void Main(string[] args)
        {
            Run(args[0], args[1]);
        }

        public static void Run(string targetdir, string assemblyPath)
        {
            var setup = new InstallExample { Context = new InstallContext() };
            setup.Context.Parameters["targetdir"] = targetdir;
            setup.Context.Parameters["AssemblyPath"] = assemblyPath;
            setup.OnBeforeInstall(new Hashtable());
            setup.OnCommitted(new Hashtable());
        }
    }
}
