// Stand-in for the TraceEvent package's ETW kernel session, built where the OS is not Windows. Its
// events come from the text file that NORVADEX_KERNEL_EVENTS names, one event a line.
using System.Text;
using Microsoft.Diagnostics.Tracing.Parsers;

namespace Microsoft.Diagnostics.Tracing
{
    public class ETWTraceEventSource
    {
        private readonly ManualResetEventSlim _stopped = new();

        public KernelTraceEventParser Kernel { get; } = new();

        /// <summary>
        /// Raises the file's lines from its start, then the lines appended to it later, and returns
        /// once the session is stopped or disposed. Without the variable it raises nothing and waits.
        /// </summary>
        public bool Process()
        {
            var path = Environment.GetEnvironmentVariable("NORVADEX_KERNEL_EVENTS");
            if (string.IsNullOrEmpty(path))
            {
                _stopped.Wait();
                return true;
            }
            using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
            var line = new StringBuilder();
            while (!_stopped.IsSet)
            {
                var next = reader.Read();
                if (next < 0)
                {
                    // A line is raised only once its end is written.
                    _stopped.Wait(100);
                }
                else if (next == '\n')
                {
                    Kernel.Raise(line.ToString());
                    line.Clear();
                }
                else
                {
                    line.Append((char)next);
                }
            }
            return true;
        }

        internal void StopProcessing() => _stopped.Set();
    }

    /// <summary>
    /// The fields that Collector reads of the kernel events; the time stamp is when it is raised.
    /// </summary>
    public abstract class TraceEvent
    {
        public int ProcessID { get; init; }
        public string ProcessName { get; init; } = string.Empty;
        public DateTime TimeStamp { get; } = DateTime.Now;
        public ulong FileKey { get; init; }
        public string FileName { get; init; } = string.Empty;
    }
}

namespace Microsoft.Diagnostics.Tracing.Session
{
    public enum TraceEventSessionOptions
    {
        Attach
    }

    public class TraceEventSession : IDisposable
    {
        public TraceEventSession(string sessionName, TraceEventSessionOptions options)
        {
        }

        public ETWTraceEventSource Source { get; } = new();

        /// <summary>
        /// Every event of the file is raised, whichever keywords are enabled.
        /// </summary>
        public bool EnableKernelProvider(KernelTraceEventParser.Keywords flags) => true;

        public bool Stop(bool noThrow = false)
        {
            Source.StopProcessing();
            return true;
        }

        public void Dispose() => Source.StopProcessing();
    }
}
