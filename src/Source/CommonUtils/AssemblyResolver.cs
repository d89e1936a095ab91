using System;
using System.IO;
using System.Reflection;

namespace Talvavan.CommonUtils
{
    /// <summary>
    /// Resolves the application's assemblies from the folder of the executable.
    /// </summary>
    public static class AssemblyResolver
    {
        private static bool initialized = false;

        public static void Initialize()
        {
            if (initialized)
            {
                return;
            }
            initialized = true;
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
        }

        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            string assemblyFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, new AssemblyName(args.Name).Name + ".dll");
            return File.Exists(assemblyFile) ? Assembly.LoadFrom(assemblyFile) : null;
        }
    }
}
