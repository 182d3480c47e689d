using System;
using Microsoft.Win32;
using Xunit;

namespace Backend.Tests
{
    public class MelleVanTests
    {
        private const string Clsid = "{9DF251C4-41C2-4A4D-846D-29647308CED1}";

        static MelleVanTests()
        {
            // Programs started by the tests inherit this variable, so MelleVan writes into the
            // tests' registry too.
            Programs.UseTestRegistry();
        }

        [Fact]
        public void WithoutExactlyOneArgumentItPrintsItsUsage()
        {
            Assert.Equal("Usage: MelleVan.exe assembly_path", Programs.Run("mono", Programs.Exe("MelleVan.exe")).Trim());
        }

        [Fact]
        public void ItRegistersTheComClassesOfAnAssembly()
        {
            // Removed first so the checks below see only this run's registration; false avoids an
            // exception when the key is absent.
            Registry.ClassesRoot.DeleteSubKeyTree("BrivoTec.SerialNumber", false);
            Registry.ClassesRoot.DeleteSubKeyTree(@"CLSID\" + Clsid, false);
            var brivoTec = Programs.Exe("BrivoTec.dll");

            Assert.Equal("Successfully registered assembly: BrivoTec.dll", Programs.Run("mono", Programs.Exe("MelleVan.exe") + " " + brivoTec).Trim());
            Assert.Equal(Clsid, Registry.GetValue(@"HKEY_CLASSES_ROOT\BrivoTec.SerialNumber\CLSID", "", null));
            using (var server = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + Clsid + @"\InprocServer32"))
            {
                Assert.Equal("BrivoTec.SerialNumber", server.GetValue("Class"));
                // CodeBase holds the assembly path as a file URI.
                Assert.Equal(new Uri(brivoTec).AbsoluteUri, server.GetValue("CodeBase"));
            }
        }

        [Fact]
        public void AnAssemblyWithoutComClassesFailsToRegister()
        {
            // MelleVan.exe is given to itself as an assembly with no COM classes.
            Assert.Equal("Failed to register assembly: MelleVan.exe", Programs.Run("mono", Programs.Exe("MelleVan.exe") + " " + Programs.Exe("MelleVan.exe")).Trim());
        }
    }
}
