// Stand-in for the PDM server's client API: loads the assemblies the runtime can't find from the registered folders.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace TFlex.PdmFramework.Resolve
{
    public class AssemblyResolver
    {
        public static AssemblyResolver Instance { get; } = new AssemblyResolver();

        private readonly List<string> _directories = new List<string>();

        private AssemblyResolver()
        {
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
        }

        public void AddDirectory(string directory)
        {
            _directories.Add(directory);
        }

        private Assembly Resolve(object sender, ResolveEventArgs args)
        {
            string fileName = new AssemblyName(args.Name).Name + ".dll";
            foreach (string directory in _directories)
            {
                string path = Path.Combine(directory, fileName);
                if (File.Exists(path))
                {
                    return Assembly.LoadFrom(path);
                }
            }
            return null;
        }
    }
}
