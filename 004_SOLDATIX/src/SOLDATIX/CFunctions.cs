namespace UserRunas {
    using System;
    using System.Globalization;
    using System.IO;
    using System.Security.Principal;
    using System.Runtime.InteropServices;
    using System.Collections.ObjectModel;
    using System.Management.Automation.Runspaces;
    using System.Management.Automation;
    using Microsoft.Win32;
    using Microsoft.PowerShell;

    /// <summary>
    /// Shared helpers for impersonation, file reading and PowerShell execution policy.
    /// </summary>
    public class CFunctions {
        // Use it for using credentials
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool LogonUser(String lpszUsername, String lpszDomain, String lpszPassword, int dwLogonType, int dwLogonProvider, ref IntPtr phToken);

        /// <summary>
        /// Returns without impersonating when the user name or password is empty, which includes
        /// gMSA names containing "$". The caller then keeps running as the current identity. The
        /// user name must be "Domain\User". Any failure is printed and swallowed, so the context is
        /// then left null.
        /// </summary>
        public static void BeginImpersonation(String p_user, String p_pwd, ref WindowsImpersonationContext p_impersonationContext, bool p_isDisplayDebugMessages) {
            IntPtr logonToken = IntPtr.Zero;
            String userName_AD = null;
            String password = null;

            if (string.IsNullOrEmpty(p_user)) {
                Console.WriteLine("INFO : User name is empty");
                return;
            }

            if (string.IsNullOrEmpty(p_pwd)) {
                // Now GMSA accounts are used
                if (p_user.Contains("$")) {
                    if (p_isDisplayDebugMessages)
                        Console.WriteLine(string.Format("INFO : User name {0} is a GMSA account. No password is needed", p_user));
                } else {
                    Console.WriteLine(string.Format("INFO : Password is empty for user name {0}", p_user));
                }
                return;
            }

            userName_AD = p_user;
            password = p_pwd;
            try {
                string[] name_pieces = userName_AD.Split(new Char[] { '\\' });
                string domain = "";
                if (name_pieces.Length != 2)
                    throw (new Exception(string.Format("{0} ERROR : Not 'Domain\\User' format", "[REPORT_ERROR]")));
                domain = name_pieces[0];

                string userName_SAM = name_pieces[1];
                // Any impersonation the caller still holds is undone first, so an older context is
                // never left active under a new one.
                EndImpersonation(ref p_impersonationContext);

                if (p_isDisplayDebugMessages)
                    Console.WriteLine(string.Format("{0} INFO : User Before Impersonation : {1}", "[REPORT_ERROR]", WindowsIdentity.GetCurrent().Name));

                // Logon type 2 is an interactive logon, and provider 0 is the default provider.
                bool returnValue = LogonUser(userName_SAM, domain, password, 2, 0, ref logonToken);

                if (returnValue == false)
                    throw (new Exception(string.Format("{0} ERROR : LogonUser returned error {1}", "[REPORT_ERROR]", Marshal.GetLastWin32Error())));

                WindowsIdentity newId = new WindowsIdentity(logonToken);
                p_impersonationContext = newId.Impersonate();

                if (p_isDisplayDebugMessages)
                    Console.WriteLine(string.Format("INFO : Current User : {0}", WindowsIdentity.GetCurrent().Name));
                if (p_isDisplayDebugMessages)
                    Console.WriteLine(string.Format("{0} INFO : User After Impersonation: {1}", "[REPORT_ERROR]", WindowsIdentity.GetCurrent().Name));
            } catch (Exception e) {
                Console.WriteLine(string.Format("{0} ERROR : {1}", "[REPORT_ERROR]", e.ToString()));
            }
        }


        /// <summary>
        /// The context is disposed even when Undo throws. It is set to null so that a second call
        /// does nothing.
        /// </summary>
        public static void EndImpersonation(ref WindowsImpersonationContext p_impersonationContext) {
            if (p_impersonationContext != null) {
                try {
                    p_impersonationContext.Undo();
                } finally {
                    p_impersonationContext.Dispose();
                    p_impersonationContext = null;
                }
            }
        }

        public static ExecutionPolicy GetEffectiveExecutionPolicy(Runspace runspace) {
            ExecutionPolicy executionPolicy = ExecutionPolicy.Undefined;
            using (Pipeline pipeline = runspace.CreatePipeline()) {
                pipeline.Commands.AddScript("Get-ExecutionPolicy");
                Collection<PSObject> result;
                result = pipeline.Invoke();
                if (result.Count > 0) {
                    // Left as Undefined when the command returns nothing.
                    executionPolicy = (ExecutionPolicy)result[0].BaseObject;
                }
            }
            return executionPolicy;
        }

        public static ExecutionPolicy GetExecutionPolicy(Runspace runspace, ExecutionPolicyScope scope) {
            ExecutionPolicy executionPolicy = ExecutionPolicy.Undefined;
            using (Pipeline pipeline = runspace.CreatePipeline()) {
                // The scope is formatted by its enum name, for example "Get-ExecutionPolicy -Scope
                // UserPolicy".
                pipeline.Commands.AddScript("Get-ExecutionPolicy -Scope " + scope);
                Collection<PSObject> result;
                result = pipeline.Invoke();
                if (result.Count > 0) {
                    executionPolicy = (ExecutionPolicy)result[0].BaseObject;
                }
            }
            return executionPolicy;
        }

        // From file to text
        public static String GetFileContent(string p_FilePath) {
            // Returns an empty string when the file is missing or unreadable, so callers cannot
            // tell an error from an empty file.
            String fileContent = "";
            StreamReader sr = null;
            try {
                if(!File.Exists(p_FilePath)) {
                    Console.WriteLine(String.Format("{0} ERROR : ### File not found : {1}", "[REPORT_ERROR]", p_FilePath));
                    return fileContent;
                }

                sr = File.OpenText(p_FilePath);

                if (sr == null) {
                    Console.WriteLine(string.Format("{0} ERROR : OpenText failed. File : {1}", "[REPORT_ERROR]", p_FilePath));
                    return fileContent;
                } else {
                    fileContent = sr.ReadToEnd();
                }
            } catch (FileNotFoundException exe) {
                Console.WriteLine(string.Format("{0} ERROR : File not found : {1}", "[REPORT_ERROR]", exe.FileName));
            } catch (Exception e) {
                Console.WriteLine(string.Format("{0} ERROR : {1}", "[REPORT_ERROR]", e.ToString()));
            } finally {
                if (sr != null) {
                    sr.Close();
                    sr.Dispose();
                }
            }

            return fileContent;
        }

        /// <summary>
        /// Returns 0 when neither registry value can be read. A key under "3" overrides the "1" key
        /// and is cut to major.minor: "5.1.17763.1" is cut at its second dot to "5.1", giving 5.1.
        /// </summary>
        public static float GetPowerShellVersion(bool p_isDisplayDebugMessages) {
            int pointIndex0;
            int pointIndex1;
            float psVersion = 0;
            try {
                String psVersion1;
                String psVersion3 = null;

                // Registry.GetValue returns null when the key is absent and "0" when only the
                // value name is absent.
                psVersion1 = (string)Registry.GetValue(String.Format("{0}\\{1}", "HKEY_LOCAL_MACHINE", "Software\\Microsoft\\PowerShell\\1\\PowerShellEngine"), "PowerShellVersion", "0");
                if (psVersion1 != null)
                    psVersion = Single.Parse(psVersion1, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);

                psVersion3 = (string)Registry.GetValue(String.Format("{0}\\{1}", "HKEY_LOCAL_MACHINE", "Software\\Microsoft\\PowerShell\\3\\PowerShellEngine"), "PowerShellVersion", "0");
                if (psVersion3 != null) {
                    pointIndex0 = psVersion3.IndexOf('.');
                    pointIndex1 = psVersion3.IndexOf('.', pointIndex0 + 1);
                    psVersion = Single.Parse(psVersion3.Substring(0, pointIndex1), System.Globalization.NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
                }
            } catch (Exception e) {
                Console.WriteLine(string.Format("{0} ERROR : {1}", "[REPORT_ERROR]", e.ToString()));
            }

            if (p_isDisplayDebugMessages)
                Console.WriteLine(string.Format("{0} INFO : PowerShell Version {1:N1}", "[REPORT_ERROR]", psVersion));
            return psVersion;
        }

        public static void SetExecutionPolicy(Runspace runspace, ExecutionPolicy policy, ExecutionPolicyScope scope) {
            // Invariant culture keeps the command text independent of the local culture. -Force
            // suppresses the confirmation prompt.
            string concat = String.Format(System.Globalization.CultureInfo.InvariantCulture, "Set-ExecutionPolicy {0} -Scope {1} -Force", policy, scope);
            using (Pipeline pipeline = runspace.CreatePipeline()) {
                pipeline.Commands.AddScript(concat);
                pipeline.Invoke();
            }
        }

        /// <summary>
        /// Acts only when the effective policy would block scripts. RemoteSigned is set at Process
        /// scope, which affects only this process, and only when no Group Policy scope defines a
        /// policy, since a Group Policy setting takes precedence over it.
        /// </summary>
        public static void SetupExecutionPolicy(Runspace runspace, bool p_isDisplayDebugMessages) {
            ExecutionPolicy policy = CFunctions.GetEffectiveExecutionPolicy(runspace);
            if (p_isDisplayDebugMessages)
                Console.WriteLine("INFO : GetEffectiveExecutionPolicy : " + policy);
            if ((policy != ExecutionPolicy.RemoteSigned) && (policy != ExecutionPolicy.Unrestricted) && (policy != ExecutionPolicy.Bypass)) {
                if (p_isDisplayDebugMessages)
                    Console.WriteLine("INFO : SetupExecutionPolicy() ++++ Set-Execution Policy");
                policy = CFunctions.GetExecutionPolicy(runspace, ExecutionPolicyScope.UserPolicy);
                if (CFunctions.GetExecutionPolicy(runspace, ExecutionPolicyScope.MachinePolicy) == ExecutionPolicy.Undefined &&
                    policy == ExecutionPolicy.Undefined) {
                    if (p_isDisplayDebugMessages)
                        Console.WriteLine("INFO : SetupExecutionPolicy() ++++ Set-Execution Policy to RemoteSigned");
                    CFunctions.SetExecutionPolicy(runspace, ExecutionPolicy.RemoteSigned, ExecutionPolicyScope.Process);    
                }
                
            }
        }
    }
}
