// Stand-in for the Windows PowerShell engine: see PowerShellProcess.cs. Only the members that UserRunas calls.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace System.Management.Automation
{
    public class PSObject
    {
        private readonly string text;

        internal PSObject(object baseObject, string text)
        {
            BaseObject = baseObject;
            this.text = text;
        }

        public object BaseObject { get; }

        public override string ToString()
        {
            return text;
        }
    }

    public class ErrorRecord
    {
        private readonly string message;

        internal ErrorRecord(string message)
        {
            this.message = message;
        }

        public override string ToString()
        {
            return message;
        }
    }

    /// <summary>
    /// These event arguments carry no Index or PowerShellInstanceId, unlike PowerShell's
    /// DataAddedEventArgs, so a DataAdded handler cannot learn which item was added.
    /// </summary>
    public class DataAddedEventArgs : EventArgs
    {
    }

    public class PSDataCollection<T>
    {
        private readonly List<T> items = new List<T>();

        public event EventHandler<DataAddedEventArgs> DataAdded;

        public int Count
        {
            get { lock (items) return items.Count; }
        }

        internal void Add(T item)
        {
            lock (items) items.Add(item);
            DataAdded?.Invoke(this, new DataAddedEventArgs());
        }

        public Collection<T> ReadAll()
        {
            lock (items)
            {
                var all = new Collection<T>(new List<T>(items));
                items.Clear();
                return all;
            }
        }
    }
}
