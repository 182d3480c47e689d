namespace UserRunas {
    using System;
    using System.IO;
    using System.Management.Automation.Runspaces;
    using System.Management.Automation;
    using System.Security.Principal;
    using System.Text;

    /// <summary>
    /// Runs the content of a script file synchronously in a new runspace, as the given user when
    /// credentials are supplied.
    /// </summary>
    public class CUserRunasPS {
        WindowsImpersonationContext _impersonationContext;
        Runspace _thisRunspace;
        Pipeline _thisPipeline;
        bool _isDisplayDebugMessages;

        public CUserRunasPS() { }

        public CUserRunasPS(String p_user, String p_password, String p_PSScriptPath) {
            Execute(p_user, p_password, p_PSScriptPath, false);
        }

        public CUserRunasPS(String p_user, String p_password, String p_PSScriptPath, bool p_DisplayDebugMessages) {
            Execute(p_user, p_password, p_PSScriptPath, p_DisplayDebugMessages);
        }

        public void Execute(String p_user, String p_password, String p_PSScriptPath, bool p_DisplayDebugMessages) {
            _isDisplayDebugMessages = p_DisplayDebugMessages;
            if (_isDisplayDebugMessages)
                Console.WriteLine(string.Format("{0} INFO : CUserRunasPS()", "[REPORT_ERROR]"));
            String psScriptFileContent = "";

            if (_isDisplayDebugMessages)
                Console.WriteLine(string.Format("{0} Username: {1}", "[REPORT_ERROR]", p_user));
            if (p_DisplayDebugMessages) {
                Console.WriteLine(string.Format("INFO : Current User : {0}, Input user name : {1}", WindowsIdentity.GetCurrent().Name, p_user));
            }
            // Get PowerShell Script content from PS file
            psScriptFileContent = CFunctions.GetFileContent(p_PSScriptPath);

            RunspaceConfiguration runspaceConfiguration = RunspaceConfiguration.Create();
            // Impersonation
            CFunctions.BeginImpersonation(p_user, p_password, ref _impersonationContext, p_DisplayDebugMessages);
            using (_thisRunspace = RunspaceFactory.CreateRunspace(runspaceConfiguration)) {
                try {
                    _thisRunspace.Open();
                    CFunctions.SetupExecutionPolicy(_thisRunspace, _isDisplayDebugMessages);
                    using (_thisPipeline = _thisRunspace.CreatePipeline()) {
                        _thisPipeline.Commands.Add("Out-Default");

                        _thisPipeline.Commands.AddScript(psScriptFileContent);
                        StringBuilder strBld = new StringBuilder();
                        foreach (PSObject psObject in _thisPipeline.Invoke()) {
                            strBld.AppendLine(psObject.ToString());
                        }
                        Console.Write(strBld.ToString());

                        // Non-terminating script errors do not make Invoke throw. They are
                        // collected here and rethrown as one exception so they reach the catch
                        // below.
                        if (_thisPipeline.Error != null) {
                            if (_thisPipeline.Error.Count > 0) {
                                StringBuilder sbErrorText = new StringBuilder();
                                sbErrorText.AppendFormat("Calling PS Script Failed : ");
                                foreach (object estr in _thisPipeline.Error.ReadToEnd()) {
                                    sbErrorText.AppendFormat("{0}\n", estr.ToString());
                                }
                                throw new Exception(sbErrorText.ToString());
                            }
                        }
                    }
                } catch (Exception e) {
                    Console.Write(string.Format("{0} ERROR : {1}", "[REPORT_ERROR]", e.ToString()));
                } finally {
                    // On every path, including errors, the runspace is closed and impersonation is
                    // ended. The using block then disposes the runspace.
                    _thisRunspace.Close();
                    CFunctions.EndImpersonation(ref _impersonationContext);
                }
            }
        }
    }
}
