using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;
using norvaDex.Collector.Data;
using norvaDex.Collector.Interfaces;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace norvaDex.Collector
{
    /// <summary>
    /// Turns the collector's details into summary rows and pairs them with the disks' state at the
    /// start and at the end of the interval.
    /// </summary>
    public class ProcessFileActivityProvider : IProcessFileActivityProvider
    {
        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        private const uint TOKEN_QUERY = 0x0008;

        private readonly ICollector _collector;
        private readonly IDisksStateProvider _disksStateProvider;
        private readonly ILogger<ProcessFileActivityProvider> _logger;
        private CollectorConfig _config = new CollectorConfig();
        private IEnumerable<DiskInfo> _initialDiskState = [];

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern SafeProcessHandle OpenProcess(uint dwDesiredAccess, bool bInheritHandle, int dwProcessId);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(SafeProcessHandle processHandle, uint desiredAccess, out SafeAccessTokenHandle tokenHandle);

        public ProcessFileActivityProvider(ICollector collector, IDisksStateProvider disksStateProvider, ILogger<ProcessFileActivityProvider> logger)
        {
            _collector = collector;
            _disksStateProvider = disksStateProvider;
            _logger = logger;
        }

        public void Start(CollectorConfig config)
        {
            _config = config;
            _initialDiskState = _disksStateProvider.GetDisksState();
            _logger.LogInformation("Starting process file activity provider.");
            _collector.Start(config);
        }

        public void Stop()
        {
            _logger.LogInformation("Stopping process file activity provider.");
            _collector.Stop();
        }

        /// <summary>
        /// Details below MinValue are dropped and the rest go largest first. TopCount rows are kept,
        /// or MaxTotalCount when the interval is critical: all details together, or those of one
        /// process name, reached their threshold. This call's final disk state is the next call's
        /// initial one.
        /// </summary>
        public ProcessFileActivityResult GetProcessFileActivities()
        {
            var details = _collector.GetDetails().ToList();
            var finalDiskState = _disksStateProvider.GetDisksState();
            var isCritical = details.Sum(x => x.TransferSize) >= _config.CriticalThreshold
                || details.GroupBy(x => x.ProcessName).Any(x => x.Sum(y => y.TransferSize) >= _config.CriticalProcessThreshold);

            var result = new ProcessFileActivityResult
            {
                InitialDiskState = _initialDiskState,
                FinalDiskState = finalDiskState,
                ProcessFileActivities = details
                    .Where(x => x.TransferSize >= _config.MinValue)
                    .OrderByDescending(x => x.TransferSize)
                    .Take(isCritical ? _config.MaxTotalCount : _config.TopCount)
                    .Select(x => new ProcessFileActivity
                    {
                        ProcessId = x.ProcessId,
                        ProcessName = x.ProcessName,
                        UserName = _config.HideUserName ? "*" : GetUserName(x.ProcessId),
                        FileName = x.FileName,
                        FileKey = x.FileKey,
                        Timestamp = x.Timestamp,
                        TransferSize = x.TransferSize / (1024 * 1024)
                    })
                    .ToList()
            };
            _initialDiskState = finalDiskState;
            return result;
        }

        /// <summary>
        /// The owner of the process as DOMAIN\user, or empty when it can't be read.
        /// </summary>
        private static string GetUserName(int processId)
        {
            if (!OperatingSystem.IsWindows())
            {
                return string.Empty;
            }
            try
            {
                using var process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, processId);
                if (process.IsInvalid || !OpenProcessToken(process, TOKEN_QUERY, out var token))
                {
                    return string.Empty;
                }
                using (token)
                using (var identity = new WindowsIdentity(token.DangerousGetHandle()))
                {
                    return identity.Name;
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
