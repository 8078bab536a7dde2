/*
 * Turns one collection result into a single text report and logs it. Write builds the report in
 * one StringBuilder in a fixed order: initial disk state, top activities, final disk state, then
 * per-disk differences, each block bounded by dash lines. The helpers only append to that shared
 * builder, so nothing is logged until the whole report is assembled.
 */
using norvaDex.Collector.Data;
using norvaDex.Collector.Interfaces;
using Microsoft.Extensions.Logging;
using System.Text;

namespace norvaDex.Collector
{
    public class SummaryWriter : ISummaryWriter
    {
        private readonly ILogger<SummaryWriter> _logger;

        public SummaryWriter(ILogger<SummaryWriter> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Each call writes exactly one Information log entry, so the report's lines stay together
        /// instead of mixing with other log output.
        /// </summary>
        public void Write(ProcessFileActivityResult processFileActivityResult, CollectorConfig config) 
        {
            StringBuilder stringBuilder = new StringBuilder();

            stringBuilder.AppendLine("-----------------------------------------");
            stringBuilder.AppendLine($"New Summary - {DateTime.Now}");
            stringBuilder.AppendLine("-----------------------------------------");
            stringBuilder.AppendLine("Initial disks state:");
            WriteDisks(processFileActivityResult.InitialDiskState, stringBuilder);
            stringBuilder.AppendLine("-----------------------------------------");
            stringBuilder.AppendLine("Top activities:");
            WriteActivities(processFileActivityResult.ProcessFileActivities, config, stringBuilder);
            stringBuilder.AppendLine("-----------------------------------------");
            stringBuilder.AppendLine("Final disks state:");
            WriteDisks(processFileActivityResult.FinalDiskState, stringBuilder);
            stringBuilder.AppendLine("-----------------------------------------");
            stringBuilder.AppendLine("Difference for disks:");
            WriteDiskDifference(processFileActivityResult, stringBuilder);
            stringBuilder.AppendLine("-----------------------------------------");

            _logger.LogInformation(stringBuilder.ToString());
        }

        private void WriteActivities(IEnumerable<ProcessFileActivity> processFileActivities, CollectorConfig config, StringBuilder stringBuilder)
        {
            foreach (var item in processFileActivities)
            {
                // Each Timestamp is converted to local time to match the local header time, and
                // the configured interval is repeated on every line.
                stringBuilder.AppendLine($"Timestamp:{item.Timestamp.ToLocalTime()}, Interval:{config.IntervalMin}, Process Id:{item.ProcessId}, ProcessName:{item.ProcessName}, UserName:{item.UserName}, FileName:{item.FileName}, TransferSize (MB):{item.TransferSize}");
            }
        }

        private void WriteDisks(IEnumerable<DiskInfo> disks, StringBuilder stringBuilder)
        {
            foreach (var item in disks)
            {
                stringBuilder.AppendLine($"Disk:{item.Name}, AvailableFreeSpace (MB):{item.AvailableFreeSpace}");
            }
        }

        private void WriteDiskDifference(ProcessFileActivityResult processFileActivityResult, StringBuilder stringBuilder)
        {
            foreach (var finalDisk in processFileActivityResult.FinalDiskState)
            {
                // Disks are paired by exact, case-sensitive ordinal name match, and if the initial
                // state lists a name twice, the first entry wins.
                var initialDisk = processFileActivityResult.InitialDiskState.FirstOrDefault(x => string.Equals(x.Name, finalDisk.Name));
                if(initialDisk != null)
                {
                    // Final minus initial, so a drop in free space prints as negative: initial 500
                    // and final 480 gives -20. A disk found in only one of the two states produces
                    // no line.
                    stringBuilder.AppendLine($"Disk:{finalDisk.Name}, Difference for available space before and after (MB): { finalDisk.AvailableFreeSpace - initialDisk?.AvailableFreeSpace}");
                }
            }
        }
    }
}
