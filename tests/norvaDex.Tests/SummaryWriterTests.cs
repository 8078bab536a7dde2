/*
 * Checks the single message that SummaryWriter logs: both disk states, each row prefixed with the
 * interval, and each disk's change in free space.
 */
using norvaDex.Collector;
using norvaDex.Collector.Data;
using Xunit;

namespace norvaDex.Tests
{
    public class SummaryWriterTests
    {
        [Fact]
        public void SummaryHoldsDisksActivitiesAndDifference()
        {
            var logger = new ListLogger<SummaryWriter>();
            var result = new ProcessFileActivityResult
            {
                InitialDiskState = [new DiskInfo(@"C:\", 2000)],
                FinalDiskState = [new DiskInfo(@"C:\", 1500)],
                ProcessFileActivities = [new ProcessFileActivity { ProcessId = 7, ProcessName = "app.exe", UserName = "*", FileName = @"C:\data.bin", TransferSize = 12 }]
            };

            // IntervalMin 3 shows up as Interval:3 at the head of the activity row.
            new SummaryWriter(logger).Write(result, new CollectorConfig { IntervalMin = 3 });

            // The whole summary is logged as one message, not one message per line.
            var summary = Assert.Single(logger.Messages);
            Assert.Contains(@"Initial disks state:" + Environment.NewLine + @"Disk:C:\, AvailableFreeSpace (MB):2000", summary);
            Assert.Contains(@"Interval:3, Process Id:7, ProcessName:app.exe, UserName:*, FileName:C:\data.bin, TransferSize (MB):12", summary);
            Assert.Contains(@"Final disks state:" + Environment.NewLine + @"Disk:C:\, AvailableFreeSpace (MB):1500", summary);
            // The difference is final minus initial: 1500 − 2000 = −500 MB, so space that was used
            // up shows as a negative number.
            Assert.Contains(@"Disk:C:\, Difference for available space before and after (MB): -500", summary);
        }
    }
}
