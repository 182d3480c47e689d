using System;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace Backend.Tests
{
    /// <summary>
    /// The e-mail settings where EmailSender looks for them: Mono's registry, kept in a folder of the tests,
    /// names the folder whose SMTP_CONFIG.TXT it reads. Its tests run one at a time.
    /// </summary>
    internal static class EmailSettings
    {
        /// <summary>
        /// Collection name shared by every test class that writes these settings.
        /// </summary>
        public const string Collection = "E-mail settings";

        private static readonly string AspFolder = Path.Combine(Path.GetTempPath(), "backend-tests-asp");

        static EmailSettings()
        {
            // Points the registry at the tests' folder before Write opens it.
            Programs.UseTestRegistry();
        }

        /// <param name="contents">The contents of SMTP_CONFIG.TXT, or null for no such file</param>
        public static void Write(string contents, bool registered = true)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\PELVATRA\PelvatraReports"))
            {
                if (registered)
                {
                    key.SetValue("CLASSIC_ASP_PATH", AspFolder);
                }
                else
                {
                    // false: no exception when the value is already gone.
                    key.DeleteValue("CLASSIC_ASP_PATH", false);
                }
                key.Flush();
            }
            var file = AspFolder + @"\EMAIL\SMTP_CONFIG.TXT";
            // Deleting removes the previous test's file, so null leaves none.
            File.Delete(file);
            if (contents != null)
            {
                File.WriteAllText(file, contents, Encoding.GetEncoding("ISO-8859-1"));
            }
        }
    }
}
