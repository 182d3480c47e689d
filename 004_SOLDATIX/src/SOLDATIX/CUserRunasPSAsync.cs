namespace UserRunas {
    using System;
    using System.IO;
    using System.Management.Automation.Runspaces;
    using System.Management.Automation;
    using System.Security.Principal;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// Runs a script asynchronously and polls it, stopping it once it exceeds a timeout given in
    /// seconds.
    /// </summary>
    public class CUserRunasPSAsync {
        WindowsImpersonationContext _impersonationContext;
        Runspace _thisRunspace;
        Pipeline _thisPipeline;
        int _maxPipeRuntimeMS;
        /// <summary>
        /// Wait time added up in 100 ms steps. Execute never resets it, so it starts from zero only
        /// on a new instance.
        /// </summary>
        int _currentPipeRuntimeMS;
        bool _isDisplayDebugMessages;

        public CUserRunasPSAsync() { }

        public CUserRunasPSAsync(String p_user, String p_password, String p_PSScriptPath) {
            Execute(p_user, p_password, p_PSScriptPath, false, SConstants.PS_REPORT_MAX_TIMEOUT);
        }

        public CUserRunasPSAsync(String p_user, String p_password, String p_PSScriptPath, bool p_DisplayDebugMessages) {
            Execute(p_user, p_password, p_PSScriptPath, p_DisplayDebugMessages, SConstants.PS_REPORT_MAX_TIMEOUT);
        }

        public CUserRunasPSAsync(String p_user, String p_password, String p_PSScriptPath, bool p_DisplayDebugMessages, int p_TimeoutSec) {
            Execute(p_user, p_password, p_PSScriptPath, p_DisplayDebugMessages, p_TimeoutSec);
        }

        public void Execute(String p_user, String p_password, String p_PSScriptPath, bool p_DisplayDebugMessages, int p_TimeoutSec) {
            _isDisplayDebugMessages = p_DisplayDebugMessages;
            if (_isDisplayDebugMessages)
                Console.WriteLine(string.Format("{0} INFO : CUserRunasPSAsync()", "[REPORT_ERROR]"));
            // Seconds are converted to milliseconds, for example 30 becomes 30000.
            _maxPipeRuntimeMS = p_TimeoutSec * 1000;
            if (_isDisplayDebugMessages)
                Console.WriteLine(string.Format("{0} INFO : Timeout {1} sec", "[REPORT_ERROR]", p_TimeoutSec));
            String psScriptFileContent = "";

            if (_isDisplayDebugMessages)
                Console.WriteLine(string.Format("{0} INFO : Username: {1}", "[REPORT_ERROR]", p_user));

            // Get PowerShell Script content from PS file
            psScriptFileContent = CFunctions.GetFileContent(p_PSScriptPath);

            RunspaceConfiguration runspaceConfiguration = RunspaceConfiguration.Create();
            // Impersonation
            CFunctions.BeginImpersonation(p_user, p_password, ref _impersonationContext, p_DisplayDebugMessages);
            using (_thisRunspace = RunspaceFactory.CreateRunspace(runspaceConfiguration)) 
            {
                try {
                    _thisRunspace.Open();
                    CFunctions.SetupExecutionPolicy(_thisRunspace, _isDisplayDebugMessages);
                    using (_thisPipeline = _thisRunspace.CreatePipeline()) {
                        // The handler is attached before InvokeAsync so no state change is missed.
                        // Output is printed from the handler, not from this method.
                        _thisPipeline.StateChanged += new EventHandler<PipelineStateEventArgs>(thisPipeline_StateChanged);

                        _thisPipeline.Commands.Add("Out-Default");

                        _thisPipeline.Commands.AddScript(psScriptFileContent);
                        // Mandatory to close the Pipe
                        _thisPipeline.Input.Close();
                        
                        // Input was closed above; with input left open, the pipeline keeps waiting
                        // for input and never leaves Running.
                        _thisPipeline.InvokeAsync();
                        // The loop ends on any state other than Running, such as Completed, Failed
                        // or Stopped. Time is counted in sleep steps, so real elapsed time can run
                        // longer than the timeout.
                        while (_thisPipeline.PipelineStateInfo.State == PipelineState.Running) {
                            // Pause the current thread to allow the Windows PowerShell pipeline to run.
                            System.Threading.Thread.Sleep(100);
                            _currentPipeRuntimeMS = _currentPipeRuntimeMS + 100;
                            if (_currentPipeRuntimeMS > _maxPipeRuntimeMS) {
                                // The script has been running longer than the timeout; stop the pipeline.
                                if (_thisPipeline.PipelineStateInfo.State == PipelineState.Running) {
                                    Console.WriteLine(string.Format("{0} ERROR : Stopping PS Execution, running too long, more than {1} sec. State: {2}", "[REPORT_ERROR]", _maxPipeRuntimeMS / 1000, _thisPipeline.PipelineStateInfo.State));
                                    // StopAsync returns at once; the loop keeps polling until the
                                    // state leaves Running.
                                    _thisPipeline.StopAsync();
                                    System.Threading.Thread.Sleep(100);
                                }
                            }
                        }
                    }
                } catch (Exception e) {
                    Console.Write(string.Format("{0} ERROR : {1}", "[REPORT_ERROR]", e.ToString()));
                } finally {
                    _thisRunspace.Close();
                    _thisRunspace.Dispose();
                    CFunctions.EndImpersonation(ref _impersonationContext);
                }
            }
        }

        /// <summary>
        /// Raised on the pipeline's thread, not on the thread running Execute.
        /// </summary>
        private void thisPipeline_StateChanged(Object sender, PipelineStateEventArgs e) {
            if (_isDisplayDebugMessages)
                Console.WriteLine(string.Format("{0} INFO : PS Pipeline State {1}.", "[REPORT_ERROR]", e.PipelineStateInfo.State.ToString()));
            switch (e.PipelineStateInfo.State) {
                case PipelineState.Failed:
                    Exception ex = e.PipelineStateInfo.Reason;
                    Console.WriteLine(string.Format("{0} ERROR : {1}","[REPORT_ERROR]", ex.Message));
                    _thisPipeline.StopAsync();
                    break;
                case PipelineState.Completed:
                    if (_isDisplayDebugMessages)
                        Console.WriteLine(string.Format("{0} INFO : PS Script Completed", "[REPORT_ERROR]"));
                    StringBuilder sbOutput = new StringBuilder();
                    // Output is drained only once, after completion, so nothing is printed while
                    // the script runs.
                    foreach (PSObject result in _thisPipeline.Output.ReadToEnd()) {
                        sbOutput.AppendLine(result.ToString());
                    }
                    Console.Write(sbOutput.ToString());
                    break;
                default:
                    break;
            }
    }
    }
}
