/*
 * Registers a .NET assembly for COM from the command line, resolving a relative path against the
 * executable's folder, loading the assembly, and reporting whether registration succeeded.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace MelleVan
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("Usage: {0} assembly_path", Path.GetFileName(Assembly.GetEntryAssembly().Location));
                return;
            }

            string assemblyPath = args[0];
            // A relative path is resolved against the executable's directory, not the working
            // directory; for example, Lib.dll beside C:\Tools\MelleVan.exe becomes
            // C:\Tools\Lib.dll.
            if (!Path.IsPathRooted(assemblyPath))
            {
                assemblyPath = Path.GetDirectoryName(
                    Assembly.GetEntryAssembly().Location)
                    + @"\" + args[0];
            }
            // LoadFile requires an absolute path, so relative paths must be resolved first.
            Assembly assembly = Assembly.LoadFile(assemblyPath);

            //register the assembly
            if (new RegistrationServices()
                    .RegisterAssembly(assembly, AssemblyRegistrationFlags.SetCodeBase))
                Console.WriteLine("Successfully registered assembly: {0}", Path.GetFileName(assemblyPath));
            else
                Console.WriteLine("Failed to register assembly: {0}", Path.GetFileName(assemblyPath));
        }
    }
}
