// Stand-in for Windows PowerShell (System.Management.Automation): the hosting API that runs a command
// line in a runspace and gives its output and its error records.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation.Runspaces;

namespace System.Management.Automation
{
    /// <summary>A pipeline to run: the script added with AddScript, run by Invoke.</summary>
    public sealed class PowerShell : IDisposable
    {
        private readonly List<string> scripts = new List<string>();

        private PowerShell()
        {
            Streams = new PSDataStreams();
        }

        public static PowerShell Create()
        {
            return new PowerShell();
        }

        public Runspace Runspace { get; set; }

        public PSDataStreams Streams { get; private set; }

        public PowerShell AddScript(string script)
        {
            scripts.Add(script);
            return this;
        }

        /// <summary>Runs each script; failures go to Streams.Error as non-terminating errors.</summary>
        public Collection<PSObject> Invoke()
        {
            Collection<PSObject> output = new Collection<PSObject>();
            foreach (string script in scripts)
            {
                foreach (PSObject o in Engine.Run(script, Streams.Error))
                {
                    output.Add(o);
                }
            }
            return output;
        }

        public void Dispose()
        {
        }
    }

    public sealed class PSDataStreams
    {
        internal PSDataStreams()
        {
            Error = new PSDataCollection<ErrorRecord>();
        }

        public PSDataCollection<ErrorRecord> Error { get; private set; }
    }

    public class PSDataCollection<T> : Collection<T>
    {
    }

    /// <summary>An error that a command reported.</summary>
    public class ErrorRecord
    {
        public ErrorRecord(Exception exception, string errorId, ErrorCategory errorCategory, object targetObject)
        {
            Exception = exception;
        }

        public Exception Exception { get; private set; }

        public override string ToString()
        {
            return Exception.Message;
        }
    }

    public enum ErrorCategory
    {
        NotSpecified = 0,
    }
}

namespace System.Management.Automation.Runspaces
{
    /// <summary>The session's start-up state: the modules to import.</summary>
    public class InitialSessionState
    {
        private InitialSessionState()
        {
        }

        public static InitialSessionState CreateDefault()
        {
            return new InitialSessionState();
        }

        /// <summary>Hyper-V and FailoverClusters are the modules here; their commands are always at hand.</summary>
        public void ImportPSModule(string[] name)
        {
        }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(InitialSessionState initialSessionState)
        {
            return new Runspace();
        }
    }

    /// <summary>The session that commands run in.</summary>
    public class Runspace
    {
        internal Runspace()
        {
        }

        public void Open()
        {
        }
    }
}
