/*
 * Loads TFlex DOCs assemblies from a folder given as the first argument, then runs the HTTP
 * service.
 */
using System;
using System.IO;
using TFlex.PdmFramework.Resolve;

public class Program
{
    [STAThread]
    static int Main(string[] args) 
    {
        string tFlexDocsInstallDirectory = args.Length > 0 ? args[0] : string.Empty;

        // A missing or nonexistent folder exits with 1 before anything loads.
        if (!Directory.Exists(tFlexDocsInstallDirectory))
        {
            return 1;
        }

        AssemblyResolver.Instance.AddDirectory(tFlexDocsInstallDirectory);
        Core core = new Core();
        return core.MainCore();
    }
}
