extern alias runas003;

using System;
using System.IO;
using System.Text.RegularExpressions;
using UserRunas;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// UserRunas classes called in the test process; what they print is read from the console.
    /// </summary>
    public class InProcessRunasTests
    {
        private static string Console(Action action)
        {
            var previous = System.Console.Out;
            var writer = new StringWriter();
            System.Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                // Restored in finally, so a throwing action does not leave the console redirected
                // for later tests.
                System.Console.SetOut(previous);
            }
            return writer.ToString();
        }

        /// <summary>
        /// Covers /a:b, --a=b and -a b; a bare flag reads "true", and quotes around a value are
        /// removed.
        /// </summary>
        [Theory]
        [InlineData("b", "/a:b")]
        [InlineData("b", "--a=b")]
        [InlineData("b", "-a", "b")]
        [InlineData("true", "-a")]
        [InlineData("b c", "-a", "\"b c\"")]
        [InlineData(@"C:\scripts\run.ps1", "-a", @"C:\scripts\run.ps1")]
        public void CArgumentsReadsTheFormsItDocuments(string value, params string[] args)
        {
            Assert.Equal(value, new CArguments(args)["a"]);
        }

        [Fact]
        public void GetFileContentOfAMissingFileReportsItAndReturnsNothing()
        {
            string content = null;
            var output = Console(() => content = CFunctions.GetFileContent("/no/such/script.ps1"));
            // A missing file gives an empty string, not null.
            Assert.Equal("", content);
            Assert.Contains("[REPORT_ERROR] ERROR : ### File not found : /no/such/script.ps1", output);
        }

        [Fact]
        public void PowershellRunasSourceRunsAScriptOnce()
        {
            var script = Programs.Script("\"run by powershell_runas_source\"");
            var output = Console(() => new runas003::UserRunas.CUserRunasPSPowerShell("DOMAIN\\user", "secret", script, false));
            // Building the object runs the script; exactly one match means it ran once.
            Assert.Single(Regex.Matches(output, "run by powershell_runas_source"));
        }
    }
}
