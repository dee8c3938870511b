// Inlocuitor pentru System.Runtime.Loader.AssemblyLoadContext, care lipseste din net48 si din Mono.
// Are doar ce foloseste EasyRetailApp: Default, evenimentul Resolving si LoadFromAssemblyPath,
// predate mai departe la AppDomain.AssemblyResolve si Assembly.LoadFrom.
using System;
using System.Reflection;

namespace System.Runtime.Loader
{
    internal class AssemblyLoadContext
    {
        public static AssemblyLoadContext Default { get; } = new AssemblyLoadContext();

        public event Func<AssemblyLoadContext, AssemblyName, Assembly?> Resolving
        {
            add { AppDomain.CurrentDomain.AssemblyResolve += (sender, args) => value(this, new AssemblyName(args.Name)); }
            remove { throw new NotSupportedException(); }
        }

        public Assembly LoadFromAssemblyPath(string assemblyPath)
        {
            return Assembly.LoadFrom(assemblyPath);
        }
    }
}
