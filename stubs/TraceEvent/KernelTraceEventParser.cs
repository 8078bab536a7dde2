// Stand-in for the TraceEvent package's kernel parser and event data, built where the OS is not
// Windows. It turns the lines of the event file into the events the handlers get.
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;

namespace Microsoft.Diagnostics.Tracing.Parsers
{
    public class KernelTraceEventParser
    {
        public const string KernelSessionName = "NT Kernel Logger";

        [Flags]
        public enum Keywords
        {
            DiskIO = 1,
            DiskFileIO = 2,
            FileIO = 4,
            FileIOInit = 8
        }

        public event Action<FileIONameTraceData>? FileIOFileRundown;
        public event Action<DiskIOTraceData>? DiskIOWrite;
        public event Action<FileIOReadWriteTraceData>? FileIOWrite;
        public event Action<FileIOInfoTraceData>? FileIOFSControl;

        /// <summary>
        /// Fields are split by white space; the file name is the rest of the line. Lines of other
        /// kinds, blank ones among them, are passed over.
        /// </summary>
        internal void Raise(string line)
        {
            string[] Fields(int count) => line.Trim().Split((char[]?)null, count, StringSplitOptions.RemoveEmptyEntries);
            var fields = Fields(6);
            string Field(int index) => fields.ElementAtOrDefault(index) ?? string.Empty;
            switch (Field(0))
            {
                case "FileIOFileRundown":
                    fields = Fields(3);
                    FileIOFileRundown?.Invoke(new FileIONameTraceData { FileKey = ulong.Parse(Field(1)), FileName = Field(2), TimeStamp = DateTime.Now });
                    break;
                case "FileIOFSControl":
                    fields = Fields(3);
                    FileIOFSControl?.Invoke(new FileIOInfoTraceData { FileKey = ulong.Parse(Field(1)), FileName = Field(2), TimeStamp = DateTime.Now });
                    break;
                case "DiskIOWrite":
                    DiskIOWrite?.Invoke(new DiskIOTraceData { ProcessID = int.Parse(Field(1)), ProcessName = Field(2), FileKey = ulong.Parse(Field(3)), TransferSize = int.Parse(Field(4)), FileName = Field(5), TimeStamp = DateTime.Now });
                    break;
                case "FileIOWrite":
                    FileIOWrite?.Invoke(new FileIOReadWriteTraceData { ProcessID = int.Parse(Field(1)), ProcessName = Field(2), FileKey = ulong.Parse(Field(3)), IoSize = int.Parse(Field(4)), FileName = Field(5), TimeStamp = DateTime.Now });
                    break;
            }
        }
    }
}

namespace Microsoft.Diagnostics.Tracing.Parsers.Kernel
{
    public class FileIONameTraceData : TraceEvent
    {
        public ulong FileKey { get; init; }
        public string FileName { get; init; } = string.Empty;
    }

    public class FileIOInfoTraceData : TraceEvent
    {
        public ulong FileKey { get; init; }
        public string FileName { get; init; } = string.Empty;
    }

    public class DiskIOTraceData : TraceEvent
    {
        public ulong FileKey { get; init; }
        public string FileName { get; init; } = string.Empty;
        public int TransferSize { get; init; }
    }

    public class FileIOReadWriteTraceData : TraceEvent
    {
        public ulong FileKey { get; init; }
        public string FileName { get; init; } = string.Empty;
        public int IoSize { get; init; }
    }
}
