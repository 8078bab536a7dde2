/*
 * Runs the collector over event files written for each test and checks the details it builds from
 * them. Collect starts a collector, waits for the marker log text, reads and sorts the details,
 * then stops it. The last test wires the collector, the provider and the summary writer into the
 * service and reads the rows back from the summary message.
 */
using Microsoft.Extensions.Logging.Abstractions;
using norvaDex.Collector;
using norvaDex.Collector.Data;
using System.Runtime.InteropServices;
using Xunit;

namespace norvaDex.Tests
{
    /// <summary>
    /// Runs the collector on the kernel trace stand-in. Each event file ends with a FileIOFSControl
    /// line, whose handler logs after every earlier line has been handled.
    /// </summary>
    public class KernelTraceTests
    {
        /// <summary>
        /// WaitFor polls for this text for about ten seconds (200 × 50 ms) and returns without
        /// failing if it never appears, so a missing marker shows up as a wrong detail count.
        /// </summary>
        private const string LastEventHandled = "Kernel_FileIOFSControl FileKey:99";

        // The kernel32 stand-in reads the process environment, which Environment.SetEnvironmentVariable
        // doesn't change here.
        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        /// <summary>
        /// A fresh temp file on every call keeps tests from reading each other's events.
        /// </summary>
        private static void UseEvents(params string[] lines)
        {
            var path = Path.GetTempFileName();
            File.WriteAllLines(path, lines.Append(@"FileIOFSControl 99 C:\last.txt"));
            Environment.SetEnvironmentVariable("NORVADEX_KERNEL_EVENTS", path);
        }

        /// <summary>
        /// Details are sorted by process name, so tests can index them in a fixed order; they are
        /// read before Stop.
        /// </summary>
        private static List<ProcessFileActivityDetail> Collect(CollectorConfig config)
        {
            var logger = new ListLogger<Collector.Collector>();
            var collector = new Collector.Collector(new ProcessFileActivityFilterer(), logger);
            collector.Start(config);
            logger.WaitFor(LastEventHandled);
            var details = collector.GetDetails().OrderBy(x => x.ProcessName).ToList();
            collector.Stop();
            return details;
        }

        [Fact]
        public void WritesAreTotalledNamedFromRundownAndRelabelledOnFSControl()
        {
            // The fields on a line are kind, process id, process name, file key, size and file
            // name. Key 7's writes total 1000 + 500 = 1500 and take the later FSControl name
            // C:\a.txt; the 300-byte write carries no name, so it gets key 42's rundown name.
            UseEvents(
                @"FileIOFileRundown 42 C:\Users\ann\big file.bin",
                @"DiskIOWrite 1200 app.exe 7 1000 C:\a.tmp",
                @"DiskIOWrite 1200 app.exe 7 500 C:\a.tmp",
                @"FileIOFSControl 7 C:\a.txt",
                @"DiskIOWrite 1300 other.exe 42 300");

            var details = Collect(new CollectorConfig { CleanHistoryAfterEachRequest = true });

            Assert.Equal(2, details.Count);
            Assert.Equal((1200, @"C:\a.txt", 1500m), (details[0].ProcessId, details[0].FileName, details[0].TransferSize));
            Assert.Equal((1300, @"C:\Users\ann\big file.bin", 300m), (details[1].ProcessId, details[1].FileName, details[1].TransferSize));
        }

        [Fact]
        public void SystemMetadataWriteIsFilteredAndFileNameHidden()
        {
            // The System write to $Mft is filtered out; the app.exe write stays, but its file name
            // becomes *.
            UseEvents(
                @"DiskIOWrite 4 System 1 4096 C:\$Mft",
                @"DiskIOWrite 1200 app.exe 7 1000 C:\a.txt");

            var details = Collect(new CollectorConfig { CleanHistoryAfterEachRequest = true, FilterSystemRegistryMftEtc = true, HideFileName = true });

            var detail = Assert.Single(details);
            Assert.Equal(("app.exe", "*"), (detail.ProcessName, detail.FileName));
        }

        [Fact]
        public void RestartedCollectorKeepsItsNewSession()
        {
            UseEvents(@"DiskIOWrite 1200 app.exe 7 1000 C:\a.txt");
            // Only the message Stopping ETW session. is delayed, by 2500 ms; every other message
            // passes at once.
            var logger = new ListLogger<Collector.Collector>();
            // The old listener ends after the new session has been opened.
            logger.OnLog = message => Thread.Sleep(message == "Stopping ETW session." ? 2500 : 0);
            var collector = new Collector.Collector(new ProcessFileActivityFilterer(), logger);
            var config = new CollectorConfig { CleanHistoryAfterEachRequest = true };
            collector.Start(config);
            logger.WaitFor(LastEventHandled);

            collector.Start(config);
            // A fixed sleep is used instead of WaitFor because the first session has already
            // logged the marker text, so WaitFor would return at once.
            Thread.Sleep(1000);
            var details = collector.GetDetails().ToList();
            collector.Stop();

            var detail = Assert.Single(details);
            Assert.Equal(("app.exe", 1000m), (detail.ProcessName, detail.TransferSize));
        }

        [Fact]
        public async Task ServiceSummaryListsTheEventFileWritesLargestFirst()
        {
            // sync.exe writes 2097152 bytes, which is 2 MB. app.exe writes 2097152 + 1048576 =
            // 3145728 bytes, which is 3 MB, to key 42. Its row therefore comes first and takes the
            // rundown name.
            UseEvents(
                @"FileIOFileRundown 42 C:\Users\ann\big file.bin",
                @"DiskIOWrite 1300 sync.exe 7 2097152 \Device\HarddiskVolume3\Data\sync.db",
                @"DiskIOWrite 1200 app.exe 42 2097152",
                @"DiskIOWrite 1200 app.exe 42 1048576");
            var volumes = Path.GetTempFileName();
            // Maps \Device\HarddiskVolume3 to C:\, so the summary is expected to show sync.db as
            // C:\Data\sync.db.
            File.WriteAllText(volumes, @"\\?\Volume{1}\ \Device\HarddiskVolume3 C:\ System");
            setenv("NORVADEX_VOLUMES", volumes, 1);
            var config = new CollectorConfig { IntervalMin = 0, CleanHistoryAfterEachRequest = true };
            var collectorLogger = new ListLogger<Collector.Collector>();
            var serviceLogger = new ListLogger<CollectorService>();
            // The first cycle waits until the event file has been handled, so one summary holds it all.
            serviceLogger.OnLog = message => collectorLogger.WaitFor(LastEventHandled);
            var summaryLogger = new ListLogger<SummaryWriter>();
            var provider = new ProcessFileActivityProvider(
                new Collector.Collector(new ProcessFileActivityFilterer(), collectorLogger),
                new DisksStateProvider(),
                NullLogger<ProcessFileActivityProvider>.Instance);
            var service = new CollectorService(provider, new SummaryWriter(summaryLogger), config, serviceLogger);

            await service.StartAsync(CancellationToken.None);
            summaryLogger.WaitFor("New Summary");
            await service.StopAsync(CancellationToken.None);
            provider.Stop();

            // The rows are the lines after the Top activities: header, up to the next line that
            // starts with ---.
            var rows = summaryLogger.Messages[0].Split(Environment.NewLine)
                .SkipWhile(x => x != "Top activities:").Skip(1).TakeWhile(x => !x.StartsWith("---")).ToList();
            Assert.Equal(2, rows.Count);
            // UserName is empty because GetUserName returns an empty string when the OS is not
            // Windows.
            Assert.EndsWith(@"ProcessName:app.exe, UserName:, FileName:C:\Users\ann\big file.bin, TransferSize (MB):3", rows[0]);
            Assert.EndsWith(@"ProcessName:sync.exe, UserName:, FileName:C:\Data\sync.db, TransferSize (MB):2", rows[1]);
        }
    }
}
