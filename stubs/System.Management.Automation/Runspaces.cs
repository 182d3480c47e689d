// Stand-in for the Windows PowerShell engine: see PowerShellProcess.cs. Only the members that UserRunas calls.
using System.Collections.ObjectModel;
using System.Threading;

namespace System.Management.Automation.Runspaces
{
    public enum PipelineState
    {
        NotStarted,
        Running,
        Stopped,
        Completed,
        Failed
    }

    public class PipelineStateInfo
    {
        internal PipelineStateInfo(PipelineState state, Exception reason)
        {
            State = state;
            Reason = reason;
        }

        public PipelineState State { get; }
        public Exception Reason { get; }
    }

    public class PipelineStateEventArgs : EventArgs
    {
        internal PipelineStateEventArgs(PipelineStateInfo info)
        {
            PipelineStateInfo = info;
        }

        public PipelineStateInfo PipelineStateInfo { get; }
    }

    public class RunspaceConfiguration
    {
        public static RunspaceConfiguration Create()
        {
            return new RunspaceConfiguration();
        }
    }

    public static class RunspaceFactory
    {
        /// <summary>
        /// The configuration argument is ignored; PowerShell's factory builds the runspace from it.
        /// </summary>
        public static Runspace CreateRunspace(RunspaceConfiguration runspaceConfiguration)
        {
            return new Runspace();
        }
    }

    public class Runspace : IDisposable
    {
        /// <summary>
        /// Open and Close do nothing, so a pipeline runs whether or not its runspace was opened,
        /// unlike PowerShell's Runspace, which must be opened before it can run a pipeline.
        /// </summary>
        public void Open()
        {
        }

        public void Close()
        {
        }

        public Pipeline CreatePipeline()
        {
            return new Pipeline();
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The commands of a pipeline: a named command as it is, a script as a script block to call.
    /// </summary>
    public class CommandCollection : Collection<string>
    {
        public void AddScript(string scriptContents)
        {
            Add(PowerShellProcess.Script(scriptContents));
        }
    }

    public class PipelineWriter
    {
        /// <summary>
        /// Closing does nothing here, because the child process gets no pipeline input at all; in
        /// PowerShell it marks the end of input that was written to the pipeline.
        /// </summary>
        public void Close()
        {
        }
    }

    public class PipelineReader<T> : PSDataCollection<T>
    {
        public Collection<T> ReadToEnd()
        {
            return ReadAll();
        }
    }

    public class Pipeline : IDisposable
    {
        private readonly PowerShellProcess process = new PowerShellProcess();

        internal Pipeline()
        {
        }

        public CommandCollection Commands { get; } = new CommandCollection();
        public PipelineWriter Input { get; } = new PipelineWriter();
        public PipelineReader<PSObject> Output { get; } = new PipelineReader<PSObject>();
        public PipelineReader<object> Error { get; } = new PipelineReader<object>();
        public PipelineStateInfo PipelineStateInfo { get; private set; } = new PipelineStateInfo(PipelineState.NotStarted, null);

        public event EventHandler<PipelineStateEventArgs> StateChanged;

        public Collection<PSObject> Invoke()
        {
            SetState(PipelineState.Running, null);
            Run();
            if (PipelineStateInfo.Reason != null)
            {
                throw PipelineStateInfo.Reason;
            }
            return Output.ReadToEnd();
        }

        public void InvokeAsync()
        {
            SetState(PipelineState.Running, null);
            new Thread(Run) { IsBackground = true }.Start();
        }

        public void StopAsync()
        {
            process.Stop();
        }

        public void Dispose()
        {
            process.Stop();
        }

        private void Run()
        {
            var reason = process.Run(Commands, Output.Add, record => Error.Add(record));
            SetState(process.Stopped ? PipelineState.Stopped : reason == null ? PipelineState.Completed : PipelineState.Failed, reason);
        }

        // Handlers hear of the new state before it can be read here, so what they print comes first
        private void SetState(PipelineState state, Exception reason)
        {
            var info = new PipelineStateInfo(state, reason);
            StateChanged?.Invoke(this, new PipelineStateEventArgs(info));
            PipelineStateInfo = info;
        }
    }
}
