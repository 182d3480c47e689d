namespace UserRunas {
    using System;
    using System.Linq;
    using System.Text;
    using System.Management.Automation.Runspaces;
    using System.Management.Automation;
    using System.Security.Principal;
    using System.Threading;

    /// <summary>
    /// Asynchronous variant built on the PowerShell class. Output and errors are printed as they
    /// arrive, and the script is stopped once it exceeds the timeout.
    /// </summary>
    public class CUserRunasPSPowerShellAsync {
        WindowsImpersonationContext _impersonationContext;
        bool _isDisplayDebugMessages;
        int _maxPipeRuntimeMS;
        int _currentPipeRuntimeMS;

        public CUserRunasPSPowerShellAsync() { }

        public CUserRunasPSPowerShellAsync(String p_user, String p_password, String p_PSScriptPath, bool p_DisplayDebugMessages, int p_TimeoutSec) {
            String psScriptFileContent = "";
            _isDisplayDebugMessages = p_DisplayDebugMessages;
            _maxPipeRuntimeMS = p_TimeoutSec * 1000;
            if (_isDisplayDebugMessages)
                Console.WriteLine(string.Format("{0} INFO : CUserRunasPSPowerShellAsync()", "[REPORT_ERROR]"));
            if (_isDisplayDebugMessages)
                Console.WriteLine(string.Format("{0} INFO : Timeout {1} sec", "[REPORT_ERROR]", p_TimeoutSec));
            if (_isDisplayDebugMessages)
                Console.WriteLine(string.Format("{0} INFO : Username: {1}", "[REPORT_ERROR]", p_user));
            // Get PowerShell Script content from PS file
            psScriptFileContent = CFunctions.GetFileContent(p_PSScriptPath);
            // An empty or whitespace-only script is rejected before any impersonation starts.
            if (string.IsNullOrEmpty(psScriptFileContent) || string.IsNullOrWhiteSpace(psScriptFileContent)) {
                Console.WriteLine(string.Format("{0} ERROR : Content of file '{1}' is empty", "[REPORT_ERROR]", p_PSScriptPath));
                return;
            }
            // Impersonation
            CFunctions.BeginImpersonation(p_user, p_password, ref _impersonationContext, _isDisplayDebugMessages);
            using (PowerShell ps = PowerShell.Create()) {
                CFunctions.SetupExecutionPolicy(ps.Runspace, _isDisplayDebugMessages);

                ps.AddCommand("Out-Default");

                ps.AddScript(psScriptFileContent);

                // A separate output collection makes DataAdded fire as each object is written,
                // instead of only after the script finishes.
                PSDataCollection<PSObject> outputCollection = new PSDataCollection<PSObject>();
                outputCollection.DataAdded += output_DataAdded;

                ps.Streams.Error.DataAdded += Error_DataAdded;

                ps.InvocationStateChanged += powerShellInstance_InvocationStateChanged;

                // invoke execution on the pipeline (collecting output)
                IAsyncResult async = ps.BeginInvoke<PSObject, PSObject>(null, outputCollection);
                // Exits once the invocation completes or leaves Running. Time is counted in 100 ms
                // sleep steps, so real elapsed time can exceed the timeout.
                while (true) {
                    if (async.IsCompleted)
                        break;
                    if (ps.InvocationStateInfo.State != PSInvocationState.Running) {
                        break;
                    }
                    // Pause the current thread to allow the Windows PowerShell pipeline to run.
                    System.Threading.Thread.Sleep(100);
                    _currentPipeRuntimeMS = _currentPipeRuntimeMS + 100;
                    if (_currentPipeRuntimeMS > _maxPipeRuntimeMS &&
                        ps.InvocationStateInfo.State == PSInvocationState.Running) {
                        // The script has been running longer than the timeout; stop the pipeline.
                        Console.WriteLine(string.Format("{0} ERROR : Stopping PS Execution, running too long, more than {1} sec. State: {2}", "[REPORT_ERROR]", _maxPipeRuntimeMS / 1000, ps.InvocationStateInfo.State));
                        // Stop blocks until the invocation has stopped, and the next pass of the
                        // loop then sees a state other than Running.
                        ps.Stop();
                        System.Threading.Thread.Sleep(100);
                    }
                }
            }
            CFunctions.EndImpersonation(ref _impersonationContext);
        }

        /// <summary>
        /// ReadAll drains the collection so each record is printed once. Several records read
        /// together are joined on one line.
        /// </summary>
        private void Error_DataAdded(Object sender, DataAddedEventArgs e) {
            StringBuilder sbOut = new StringBuilder();
            // do something with the item added to the collection
            foreach (ErrorRecord err in (sender as PSDataCollection<ErrorRecord>).ReadAll()) {
                sbOut.Append("[REPORT_ERROR]");
                sbOut.Append(' ');
                sbOut.Append(err.ToString());
            }
            Console.WriteLine(sbOut.ToString());
        }

        /// <summary>
        /// Items read together are concatenated with no separator and printed as one line.
        /// </summary>
        private void output_DataAdded(object sender, DataAddedEventArgs e) {
            StringBuilder sbOut = new StringBuilder();
            String readData = String.Empty;
            // do something with the item added to the collection
            foreach (PSObject item in (sender as PSDataCollection<PSObject>).ReadAll()) {
                readData = String.Empty;
                readData = item.ToString();
                sbOut.Append(readData);
            }
            readData = sbOut.ToString();
            Console.WriteLine(readData);
        }

        /// <summary>
        /// Reason is read only in the Failed state.
        /// </summary>
        private void powerShellInstance_InvocationStateChanged(object sender, PSInvocationStateChangedEventArgs e) {
            if (_isDisplayDebugMessages)
                Console.WriteLine(string.Format("{0} INFO : PowerShell object state changed: state: {1}\n"
                    , "[REPORT_ERROR]", e.InvocationStateInfo.State));
            switch (e.InvocationStateInfo.State) {
                case PSInvocationState.Completed:
                    if (_isDisplayDebugMessages)
                        Console.WriteLine(string.Format("{0} INFO : Processing completed"
                            , "[REPORT_ERROR]"));
                    break;
                case PSInvocationState.Failed:
                    if (_isDisplayDebugMessages)
                        Console.WriteLine(string.Format("{0} INFO : Processing Failed"
                            , "[REPORT_ERROR]"));
                    Console.WriteLine(string.Format("{0} ERROR : {1}", "[REPORT_ERROR]", e.InvocationStateInfo.Reason.Message));
                    break;
            }
        }
        /// <summary>
        /// AddScript appends to the commands the shell already holds, so the shell passed in needs
        /// no pending commands. The result is true when the module is listed as available.
        /// </summary>
        private bool IsADInstalled(PowerShell shell) {
            String ADModuleName = "ActiveDirectory";
            // Checking if Active Directory module is available.
            shell.AddScript(String.Format("Get-Module -ListAvailable -Name {0}", ADModuleName));
            return (shell.Invoke().Count > 0);
        }

    }
}
