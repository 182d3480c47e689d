using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// The UserRunas program run as its users run it; the scripts run in pwsh (PWSH_PATH).
    /// </summary>
    public class UserRunasTests
    {
        private static string UserRunas(string arguments)
        {
            return Programs.Run("mono", Programs.Exe("UserRunas.exe") + " " + arguments);
        }

        [Theory]
        [InlineData("", "CUserRunasPSAsync")]
        [InlineData("-PSV2 true", "CUserRunasPSPowerShellAsync")]
        [InlineData("-PSV2 true -Timeout 60", "CUserRunasPSPowerShellAsync")]
        [InlineData("-PSV2 true -Timeout 9999", "")]
        public void RunProgramRunsTheScriptThroughTheClassItPicks(string options, string runner)
        {
            var output = UserRunas($"-Username \"DOMAIN\\user\" -Password secret -File:{Programs.Script("\"ran in $($PSVersionTable.PSEdition)\"")} -Debug {options}");
            // "Core" is the PSEdition of pwsh, so it shows pwsh ran the script.
            Assert.Contains("ran in Core", output);
            Assert.Contains("INFO : User Before Impersonation", output);
            // Runner names in printed order, joined by commas, so exactly one runner must appear.
            var runners = Regex.Matches(output, @"INFO : (CUserRunas\w+)\(\)").Cast<Match>().Select(match => match.Groups[1].Value);
            Assert.Equal(runner, string.Join(",", runners));
        }

        [Theory]
        [InlineData("")]
        [InlineData("-PSV2 true")]
        public void AScriptThatOutlivesTheTimeoutIsStopped(string options)
        {
            var watch = Stopwatch.StartNew();
            // The script would print "finished" only after sleeping 60 s; a 2 s timeout must stop
            // it first.
            var output = UserRunas($"-Username \"DOMAIN\\user\" -Password secret -File:{Programs.Script("Start-Sleep 60\n\"finished\"")} -Timeout 2 {options}");
            Assert.Contains("[REPORT_ERROR] ERROR : Stopping PS Execution, running too long, more than 2 sec.", output);
            Assert.DoesNotContain("finished", output);
            // Under 30 s shows the program did not wait for the sleep.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30));
        }

        [Theory]
        [InlineData("Write-Error \"disk is full\"", "[REPORT_ERROR] disk is full")]
        [InlineData("throw \"disk is full\"", "[REPORT_ERROR] ERROR : disk is full")]
        public void AnErrorOfTheScriptIsPrinted(string script, string error)
        {
            var output = UserRunas($"-Username \"DOMAIN\\user\" -Password secret -File:{Programs.Script(script)} -PSV2 true");
            Assert.Contains(error, output);
        }

        [Fact]
        public void AnInstalledPowerShellVersionIsReadWhateverTheCulture()
        {
            // A registry folder of its own, holding only a PowerShell engine key of version 5.1.
            var registry = Path.Combine(Path.GetTempPath(), "backend-tests-powershell-registry");
            var engine = Path.Combine(registry, "LocalMachine", "software", "microsoft", "powershell", "3", "powershellengine");
            Directory.CreateDirectory(engine);
            File.WriteAllText(Path.Combine(engine, "values.xml"), "<values><value name=\"PowerShellVersion\" type=\"string\">5.1.19041.1</value></values>");
            // env sets the variables for the child only; with a German locale the version prints
            // as "5,1" yet is still read as 5.1, which picks the PowerShellAsync runner without
            // -PSV2.
            var output = Programs.Run("env", $"MONO_REGISTRY_PATH={registry} LC_ALL=de_DE.UTF-8 mono {Programs.Exe("UserRunas.exe")} " +
                $"-Username \"DOMAIN\\user\" -Password secret -File:{Programs.Script("\"ran\"")} -Debug");
            Assert.Contains("INFO : PowerShell Version 5,1", output);
            Assert.Contains("INFO : CUserRunasPSPowerShellAsync()", output);
        }

        [Theory]
        [InlineData("-Password secret -File:{0}", "Username")]
        [InlineData("-Username \"DOMAIN\\user\" -File:{0}", "Password")]
        [InlineData("-Username \"DOMAIN\\user\" -Password secret", "File")]
        public void AMissingArgumentPrintsTheHelpAndRunsNothing(string arguments, string missing)
        {
            var output = UserRunas(string.Format(arguments, Programs.Script("\"the script ran\"")));
            Assert.Contains($"Parameter -{missing} not defined", output);
            Assert.Contains("-Username \"Domain\\User\" -Password \"password\" -File \"PowerShellScript.ps1\" [-Debug] [-Timeout number]", output);
            // A missing argument stops the program before the script runs.
            Assert.DoesNotContain("the script ran", output);
        }
    }
}
