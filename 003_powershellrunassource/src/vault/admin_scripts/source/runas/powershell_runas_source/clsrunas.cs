using System;
using System.Management.Automation;
using System.Security.Principal;
using System.Collections.ObjectModel;


namespace UserRunas
{
    /// <summary>
    /// Runs powershell scripts using launching user identity
    /// </summary>
    public class CUserRunasPSPowerShell
    {
        // security variables
        private WindowsImpersonationContext _impersonationContext;

        // debug control
        private bool _isDisplayDebugMessages;
       

        /// <summary>
        /// CUserRunasPSPowerShell constructor : do nothing
        /// </summary>
        public CUserRunasPSPowerShell()
        {
        }


        /// <summary>
        /// CUserRunasPSPowerShell constructor : runs powershell
        /// </summary>
        /// <param name="p_user">user to use for runas thread</param>
        /// <param name="p_password">user's password</param>
        /// <param name="p_PSScriptPath">power shell script</param>
        /// <param name="p_DisplayDebugMessages">flag to print debug messages</param>
        public CUserRunasPSPowerShell(string p_user, string p_password, string p_PSScriptPath, bool p_DisplayDebugMessages)
        {
            string l_PSScriptContent = "";


            // set debug flag
            _isDisplayDebugMessages = p_DisplayDebugMessages;

            // Only the user name is printed; the password is never written to the console.
            if(_isDisplayDebugMessages)
            {
                Console.WriteLine("{0} INFO : Username: {1}",SConstants.PS_REPORT_ERROR,p_user);
            }

            // SECURITY : start run as current user
            // we did not do this in a function as we might loose security context for the whole program
            CFunctions.BeginImpersonation(p_user, p_password, ref _impersonationContext, _isDisplayDebugMessages);
            
            // read input file
            l_PSScriptContent = CFunctions.GetFileContent(p_PSScriptPath);

            // The PowerShell instance is created after impersonation begins and is disposed before
            // it ends, so the script runs entirely under the given user's identity.
            using (PowerShell l_PSInstance = PowerShell.Create())
            {
                // The execution policy is applied to this instance's runspace before any command
                // is added, so it governs the script that runs below.
                CFunctions.SetupExecutionPolicy(l_PSInstance.Runspace, _isDisplayDebugMessages);

                l_PSInstance.AddCommand("Out-Default");
                l_PSInstance.AddScript(l_PSScriptContent);
                
                Collection<PSObject> l_PowershellResults = l_PSInstance.Invoke();

                // deal with powershell warnings and errors
                if (l_PSInstance.Streams.Error.Count > 0)
                {
                    // ReadAll drains the error stream, so the errors are printed once and before
                    // the results.
                    Collection<ErrorRecord> l_errors = l_PSInstance.Streams.Error.ReadAll();
    
                    foreach (ErrorRecord r in l_errors)
                    {   
                        Console.WriteLine(r.ToString());
                    }
                }


                // display powershell results
                foreach (PSObject r in l_PowershellResults)
                {                    
                    Console.WriteLine(r.ToString());
                }

                l_PSInstance.Dispose();
            }

            // end impersonation and revent back to original account(stored in _impersonationContext)
            CFunctions.EndImpersonation(ref _impersonationContext);
        }
    }

    public struct SConstants
    {
        public const string PS_REPORT_ERROR = "[REPORT_ERROR]";
        /// <summary>
        /// 3600 seconds is one hour.
        /// </summary>
        public const int PS_REPORT_MAX_TIMEOUT = 3600;    // max timeout (seconds)
    }
}
