// A plain stand-in for Civil 3D, the CAD system that loads subassemblies; Civil 3D itself is not rebuilt.
// Usage: Civil3D.exe <assembly path> <class name> <routine>...
using System;
using System.Reflection;

namespace Civil3D
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            Assembly subassemblyAssembly = Assembly.LoadFrom(args[0]);
            Type subassemblyType = subassemblyAssembly.GetType(args[1], true);
            object subassembly = Activator.CreateInstance(subassemblyType);
            for (int i = 2; i < args.Length; i++)
            {
                subassemblyType.GetMethod(args[i]).Invoke(subassembly, null);
            }
        }
    }
}
