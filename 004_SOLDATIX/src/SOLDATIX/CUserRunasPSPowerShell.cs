namespace UserRunas {
    using System;
    using System.Linq;
    using System.Collections.ObjectModel;
    using System.Management.Automation.Runspaces;
    using System.Management.Automation;
    using System.Security.Principal;

    /// <summary>
    /// Synchronous variant built on the PowerShell class. Here impersonation begins before the file
    /// is read, so the file is opened as the target user.
    /// </summary>
    public class CUserRunasPSPowerShell {
        WindowsImpersonationContext _impersonationContext;
        bool _isDisplayDebugMessages;

        public CUserRunasPSPowerShell() { }

        public CUserRunasPSPowerShell(String p_user, String p_password, String p_PSScriptPath, bool p_DisplayDebugMessages) {
            String psScriptFileContent = "";
            _isDisplayDebugMessages = p_DisplayDebugMessages;
            if (_isDisplayDebugMessages)
                Console.WriteLine(string.Format("{0} INFO : Username: {1}", "[REPORT_ERROR]", p_user));
            // Impersonation
            CFunctions.BeginImpersonation(p_user, p_password, ref _impersonationContext, _isDisplayDebugMessages);
            // Get PowerShell Script content from PS file
            psScriptFileContent = CFunctions.GetFileContent(p_PSScriptPath);
            using (PowerShell ps = PowerShell.Create()) {
                // PowerShell.Create supplies its own runspace, and the policy is set on that
                // runspace.
                CFunctions.SetupExecutionPolicy(ps.Runspace, _isDisplayDebugMessages);

                ps.AddCommand("Out-Default");

                ps.AddScript(psScriptFileContent);
                Collection<PSObject> results = ps.Invoke();

                // check the other output streams (for example, the error stream)
                if (ps.Streams.Error.Count > 0) {
                    // error records were written to the error stream.

                    // do something with the items found.
                    foreach (ErrorRecord err in ps.Streams.Error.ReadAll()) {
                        Console.WriteLine(err.ToString());
                    }
                }
                foreach (PSObject result in results) {
                    Console.WriteLine(result.ToString());
                }
                ps.Dispose();
            }
            CFunctions.EndImpersonation(ref _impersonationContext);
        }
    }
}
