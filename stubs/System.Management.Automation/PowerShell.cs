// Stand-in for the Windows PowerShell engine: see PowerShellProcess.cs. Only the members that UserRunas calls.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation.Runspaces;
using System.Threading.Tasks;

namespace System.Management.Automation
{
    public enum PSInvocationState
    {
        NotStarted,
        Running,
        Stopped,
        Completed,
        Failed
    }

    public class PSInvocationStateInfo
    {
        internal PSInvocationStateInfo(PSInvocationState state, Exception reason)
        {
            State = state;
            Reason = reason;
        }

        public PSInvocationState State { get; }
        public Exception Reason { get; }
    }

    public class PSInvocationStateChangedEventArgs : EventArgs
    {
        internal PSInvocationStateChangedEventArgs(PSInvocationStateInfo info)
        {
            InvocationStateInfo = info;
        }

        public PSInvocationStateInfo InvocationStateInfo { get; }
    }

    public class PSDataStreams
    {
        public PSDataCollection<ErrorRecord> Error { get; } = new PSDataCollection<ErrorRecord>();
    }

    public sealed class PowerShell : IDisposable
    {
        private readonly List<string> commands = new List<string>();
        private readonly PowerShellProcess process = new PowerShellProcess();

        private PowerShell()
        {
        }

        public Runspace Runspace { get; } = new Runspace();
        public PSDataStreams Streams { get; } = new PSDataStreams();
        public PSInvocationStateInfo InvocationStateInfo { get; private set; } = new PSInvocationStateInfo(PSInvocationState.NotStarted, null);

        public event EventHandler<PSInvocationStateChangedEventArgs> InvocationStateChanged;

        public static PowerShell Create()
        {
            return new PowerShell();
        }

        /// <summary>
        /// The text is joined unparsed into the script that pwsh runs, so any arguments written
        /// into it also run; PowerShell's AddCommand takes the text as the name of one command
        /// only.
        /// </summary>
        public PowerShell AddCommand(string cmdlet)
        {
            commands.Add(cmdlet);
            return this;
        }

        public PowerShell AddScript(string script)
        {
            commands.Add(PowerShellProcess.Script(script));
            return this;
        }

        public Collection<PSObject> Invoke()
        {
            var output = new PSDataCollection<PSObject>();
            SetState(PSInvocationState.Running, null);
            Run(output.Add);
            if (InvocationStateInfo.Reason != null)
            {
                throw InvocationStateInfo.Reason;
            }
            return output.ReadAll();
        }

        /// <summary>
        /// The input collection is ignored, so none of its items reach the pipeline, unlike
        /// PowerShell's BeginInvoke, which feeds them in as pipeline input.
        /// </summary>
        public IAsyncResult BeginInvoke<TInput, TOutput>(PSDataCollection<TInput> input, PSDataCollection<TOutput> output)
        {
            SetState(PSInvocationState.Running, null);
            return Task.Run(() => Run(result => output.Add((TOutput)(object)result)));
        }

        public void Stop()
        {
            process.Stop();
        }

        public void Dispose()
        {
            process.Stop();
        }

        private void Run(Action<PSObject> output)
        {
            var reason = process.Run(commands, output, Streams.Error.Add);
            SetState(process.Stopped ? PSInvocationState.Stopped : reason == null ? PSInvocationState.Completed : PSInvocationState.Failed, reason);
        }

        // Handlers hear of the new state before it can be read here, so what they print comes first
        private void SetState(PSInvocationState state, Exception reason)
        {
            var info = new PSInvocationStateInfo(state, reason);
            InvocationStateChanged?.Invoke(this, new PSInvocationStateChangedEventArgs(info));
            InvocationStateInfo = info;
        }
    }
}
