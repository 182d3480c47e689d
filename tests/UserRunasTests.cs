using System;
using System.Diagnostics;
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
        [InlineData("-PSV2 true -Timeout 60", "CUserRunasPS")]
        [InlineData("-PSV2 true -Timeout 9999", "")]
        public void RunProgramRunsTheScriptThroughTheClassItPicks(string options, string runner)
        {
            var output = UserRunas($"-Username \"DOMAIN\\user\" -Password secret -File:{Programs.Script("\"ran in $($PSVersionTable.PSEdition)\"")} -Debug {options}");
            Assert.Contains("ran in Core", output);
            var runners = Regex.Matches(output, @"INFO : (CUserRunas\w+)\(\)").Cast<Match>().Select(match => match.Groups[1].Value);
            Assert.Equal(runner, string.Join(",", runners));
        }

        [Fact]
        public void AScriptThatOutlivesTheTimeoutIsStopped()
        {
            var watch = Stopwatch.StartNew();
            var output = UserRunas($"-Username \"DOMAIN\\user\" -Password secret -File:{Programs.Script("Start-Sleep 60\n\"finished\"")} -Timeout 2");
            Assert.Contains("[REPORT_ERROR] ERROR : Stopping PS Execution, running too long, more than 2 sec.", output);
            Assert.DoesNotContain("finished", output);
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30));
        }

        [Fact]
        public void AnErrorRecordOfTheScriptIsPrinted()
        {
            var output = UserRunas($"-Username \"DOMAIN\\user\" -Password secret -File:{Programs.Script("Write-Error \"disk is full\"")} -PSV2 true");
            Assert.Contains("[REPORT_ERROR] disk is full", output);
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
            Assert.DoesNotContain("the script ran", output);
        }
    }
}
