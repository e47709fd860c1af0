// Stand-in for the PDM server's client API: the server's macro that works on calculation objects.
// Each calculation object is a folder <DOCS_SERVER_DIR>/<its Guid>/ holding calculation.txt (name, then denotation),
// its initial files in initial/ and its attached results in results/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TFlex.DOCs.Model.Macros;

namespace TFlex.DOCs.Model.References.Macros
{
    public class MacroReference
    {
        public Macro Find(string name)
        {
            return name == "Интеграция с Engee 1D Lite" ? new Macro() : null;
        }
    }

    public class Macro
    {
        public object Run(MacroContext context, string entryPoint, params object[] parameters)
        {
            string dataDirectory = context.Connection.DataDirectory;
            switch (entryPoint)
            {
                case "GetAllCalculations":
                    return Directory.GetDirectories(dataDirectory)
                        .Where(folder => Guid.TryParse(Path.GetFileName(folder), out _) && File.Exists(Path.Combine(folder, "calculation.txt")))
                        .ToDictionary(folder => Guid.Parse(Path.GetFileName(folder)),
                                      folder => File.ReadLines(Path.Combine(folder, "calculation.txt")).FirstOrDefault() ?? "");
                case "GetAllInitialFiles":
                    string initialFolder = Path.Combine(dataDirectory, parameters[0].ToString(), "initial");
                    return Directory.Exists(initialFolder) ? Directory.GetFiles(initialFolder) : new string[] { };
                case "CreateNewCalculationsObject":
                    string name = (string)parameters[0];
                    if (string.IsNullOrEmpty(name))
                    {
                        return (Guid.Empty, "The calculation needs a name");
                    }
                    Guid id = Guid.NewGuid();
                    string folder = Path.Combine(dataDirectory, id.ToString());
                    Directory.CreateDirectory(folder);
                    File.WriteAllLines(Path.Combine(folder, "calculation.txt"), new[] { name, (string)parameters[1] ?? "" });
                    return (id, "");
                case "AttachResultsToCalculationsObject":
                    string calculationFolder = Path.Combine(dataDirectory, parameters[0].ToString());
                    if (!Directory.Exists(calculationFolder))
                    {
                        return (false, "No calculation object " + parameters[0]);
                    }
                    string resultsFolder = Directory.CreateDirectory(Path.Combine(calculationFolder, "results")).FullName;
                    foreach (string file in (string[])parameters[1])
                    {
                        File.Copy(file, Path.Combine(resultsFolder, Path.GetFileName(file)), true);
                    }
                    return (true, "");
                default:
                    throw new ArgumentException("The macro has no entry point " + entryPoint);
            }
        }
    }
}

namespace TFlex.DOCs.Model.Macros
{
    public class MacroContext
    {
        public ServerConnection Connection { get; }

        public MacroContext(ServerConnection connection)
        {
            Connection = connection;
        }
    }
}
