// Stand-in for the Windows PowerShell engine: see PowerShellProcess.cs. PowerShell's own numeric values.
namespace Microsoft.PowerShell
{
    public enum ExecutionPolicy
    {
        Unrestricted = 0,
        RemoteSigned = 1,
        AllSigned = 2,
        Restricted = 3,
        Bypass = 4,
        Undefined = 5
    }

    public enum ExecutionPolicyScope
    {
        Process = 0,
        CurrentUser = 1,
        LocalMachine = 2,
        UserPolicy = 3,
        MachinePolicy = 4
    }
}
