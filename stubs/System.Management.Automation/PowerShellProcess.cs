// Stand-in for the Windows PowerShell engine (System.Management.Automation for .NET Framework), which no
// registry serves and which cannot run under Mono. It is no engine: each invocation is handed to a real
// PowerShell, the pwsh of the PowerShell .NET tool, started as a child process that runs the commands as one
// pipeline and answers in CLIXML. The environment variable PWSH_PATH names that pwsh; without it, pwsh is
// looked up on PATH. A runspace keeps no state between two invocations.
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace System.Management.Automation
{
    internal sealed class PowerShellProcess
    {
        private static readonly Dictionary<string, Func<string, object>> Primitives = new Dictionary<string, Func<string, object>>
        {
            { "S", s => s },
            { "C", s => (char)XmlConvert.ToUInt16(s) },
            { "B", s => XmlConvert.ToBoolean(s) },
            { "I32", s => XmlConvert.ToInt32(s) },
            { "U32", s => XmlConvert.ToUInt32(s) },
            { "I64", s => XmlConvert.ToInt64(s) },
            { "Db", s => XmlConvert.ToDouble(s) },
            { "D", s => XmlConvert.ToDecimal(s) },
            { "DT", s => XmlConvert.ToDateTime(s, XmlDateTimeSerializationMode.RoundtripKind) },
        };

        private readonly object sync = new object();
        private Process process;

        public bool Stopped { get; private set; }

        public static string Script(string script)
        {
            return "& {" + Environment.NewLine + script + Environment.NewLine + "}";
        }

        /// <summary>
        /// Runs the commands as one pipeline and hands on each output object and error record.
        /// </summary>
        /// <returns>The reason of a failure, or null</returns>
        public Exception Run(IEnumerable<string> commands, Action<PSObject> output, Action<ErrorRecord> error)
        {
            string stdout, stderr;
            try
            {
                var command = Convert.ToBase64String(Encoding.Unicode.GetBytes(string.Join(" | ", commands)));
                var startInfo = new ProcessStartInfo(Environment.GetEnvironmentVariable("PWSH_PATH") ?? "pwsh",
                    "-NoProfile -NonInteractive -OutputFormat xml -EncodedCommand " + command)
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };
                lock (sync)
                {
                    Stopped = false;
                    process = Process.Start(startInfo);
                }
                process.StandardInput.Close();
                var stderrTask = process.StandardError.ReadToEndAsync();
                stdout = process.StandardOutput.ReadToEnd();
                stderr = stderrTask.Result;
                process.WaitForExit();
            }
            catch (Exception e)
            {
                return e;
            }
            if (Stopped)
            {
                return null;
            }
            // A script ends with a terminating error when pwsh exits with an error record: its last one
            var records = Records(stdout).Concat(Records(stderr)).ToList();
            var errors = records.Where(record => (string)record.Attribute("S") == "Error").Select(Text).ToList();
            Exception failure = null;
            if (process.ExitCode != 0 && errors.Count > 0)
            {
                failure = new Exception(errors.Last());
                errors.RemoveAt(errors.Count - 1);
            }
            foreach (var record in records.Where(record => (string)record.Attribute("S") == "Output"))
            {
                output(ToPSObject(record));
            }
            foreach (var message in errors)
            {
                error(new ErrorRecord(message));
            }
            return failure;
        }

        public void Stop()
        {
            lock (sync)
            {
                if (process != null && !process.HasExited)
                {
                    Stopped = true;
                    // pwsh of the .NET tool runs PowerShell in a child process of its own: end that one first
                    using (var children = Process.Start("pkill", "-KILL -P " + process.Id))
                    {
                        children.WaitForExit();
                    }
                    process.Kill();
                }
            }
        }

        private static IEnumerable<XElement> Records(string clixml)
        {
            return clixml.Split(new[] { "#< CLIXML" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(document => document.Trim())
                .Where(document => document.StartsWith("<Objs", StringComparison.Ordinal))
                .SelectMany(document => XElement.Parse(document).Elements());
        }

        private static string Text(XElement record)
        {
            var text = record.Element(record.Name.Namespace + "ToString");
            return XmlConvert.DecodeName((text ?? record).Value);
        }

        private static PSObject ToPSObject(XElement record)
        {
            var value = record.Name.LocalName == "Obj"
                ? record.Elements().FirstOrDefault(element => Primitives.ContainsKey(element.Name.LocalName))
                : record;
            var text = Text(record);
            if (value == null || !Primitives.ContainsKey(value.Name.LocalName))
            {
                return new PSObject(text, text);
            }
            return new PSObject(Primitives[value.Name.LocalName](XmlConvert.DecodeName(value.Value)), text);
        }
    }
}
