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
            var kind = line.Trim().Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            var fields = line.Trim().Split((char[]?)null, kind is "FileIOFileRundown" or "FileIOFSControl" ? 3 : 6, StringSplitOptions.RemoveEmptyEntries);
            string Field(int index) => fields.ElementAtOrDefault(index) ?? string.Empty;
            switch (kind)
            {
                case "FileIOFileRundown":
                    FileIOFileRundown?.Invoke(new FileIONameTraceData { FileKey = ulong.Parse(Field(1)), FileName = Field(2) });
                    break;
                case "FileIOFSControl":
                    FileIOFSControl?.Invoke(new FileIOInfoTraceData { FileKey = ulong.Parse(Field(1)), FileName = Field(2) });
                    break;
                case "DiskIOWrite":
                    DiskIOWrite?.Invoke(new DiskIOTraceData { ProcessID = int.Parse(Field(1)), ProcessName = Field(2), FileKey = ulong.Parse(Field(3)), TransferSize = int.Parse(Field(4)), FileName = Field(5) });
                    break;
                case "FileIOWrite":
                    FileIOWrite?.Invoke(new FileIOReadWriteTraceData { ProcessID = int.Parse(Field(1)), ProcessName = Field(2), FileKey = ulong.Parse(Field(3)), IoSize = int.Parse(Field(4)), FileName = Field(5) });
                    break;
            }
        }
    }
}

namespace Microsoft.Diagnostics.Tracing.Parsers.Kernel
{
    public class FileIONameTraceData : TraceEvent
    {
    }

    public class FileIOInfoTraceData : TraceEvent
    {
    }

    public class DiskIOTraceData : TraceEvent
    {
        public int TransferSize { get; init; }
    }

    public class FileIOReadWriteTraceData : TraceEvent
    {
        public int IoSize { get; init; }
    }
}
