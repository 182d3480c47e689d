using System;
using System.Diagnostics;
using System.IO;

namespace Backend.Tests
{
    /// <summary>
    /// Runs the programs of the solution as their users run them.
    /// </summary>
    internal static class Programs
    {
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);

        public static string Exe(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
        }

        /// <summary>
        /// Keeps Mono's registry, of the tests and of the programs they run, in a folder of the tests.
        /// </summary>
        public static void UseTestRegistry()
        {
            // Child processes inherit the variable, so they use the same registry folder.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "backend-tests-registry"));
        }

        /// <returns>The path of a new PowerShell script file</returns>
        public static string Script(string contents)
        {
            // A GUID name keeps scripts of concurrent tests apart.
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ps1");
            File.WriteAllText(file, contents);
            return file;
        }

        /// <returns>What the program printed, output then errors</returns>
        public static string Run(string fileName, string arguments)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (var process = Process.Start(startInfo))
            {
                // Errors are read in the background while the output is read; reading both streams
                // one after the other can hang when the program fills the pipe that is not being
                // read.
                var errors = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Output and errors are joined whole, not interleaved.
                return output + errors.Result;
            }
        }

        private static string FindRoot(string folder)
        {
            // The base directory ends with '/', which is trimmed so that GetDirectoryName returns
            // the parent folder.
            return File.Exists(Path.Combine(folder, "Backend.sln")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/')));
        }
    }
}
