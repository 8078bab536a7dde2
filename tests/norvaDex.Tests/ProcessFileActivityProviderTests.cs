/*
 * Drives the provider with a fake collector holding fixed details and a disk provider whose free
 * space drops on every call. The tests check row selection, the MB conversion, user-name hiding
 * and how disk state carries over between polls.
 */
using Microsoft.Extensions.Logging.Abstractions;
using norvaDex.Collector;
using norvaDex.Collector.Data;
using norvaDex.Collector.Interfaces;
using Xunit;

namespace norvaDex.Tests
{
    public class ProcessFileActivityProviderTests
    {
        private const decimal MB = 1024 * 1024;

        /// <summary>
        /// Returns the same list on every GetDetails call, so repeated polls see identical details.
        /// </summary>
        private class FakeCollector : ICollector
        {
            public List<ProcessFileActivityDetail> Details { get; } = new();

            public void Start(CollectorConfig collectorConfig) { }

            public void Stop() { }

            public IEnumerable<ProcessFileActivityDetail> GetDetails() => Details;
        }

        /// <summary>
        /// Each call reports one MB less free space than the previous one.
        /// </summary>
        private class ShrinkingDisksStateProvider : IDisksStateProvider
        {
            /// <summary>
            /// Start reads 1000, the first poll 999 and the second 998.
            /// </summary>
            private long _freeSpace = 1000;

            public IEnumerable<DiskInfo> GetDisksState() => [new DiskInfo(@"C:\", _freeSpace--)];
        }

        private static ProcessFileActivityProvider CreateProvider(FakeCollector collector, CollectorConfig config)
        {
            var provider = new ProcessFileActivityProvider(collector, new ShrinkingDisksStateProvider(), NullLogger<ProcessFileActivityProvider>.Instance);
            provider.Start(config);
            return provider;
        }

        private static ProcessFileActivityDetail Detail(string processName, decimal transferSize) =>
            new() { ProcessId = 1, ProcessName = processName, FileName = processName + ".dat", TransferSize = transferSize };

        /// <summary>
        /// The details are 1, 2 and 2.5 MB, and MinValue 1.5 MB drops the 1 MB one. With thresholds
        /// of 100/100 nothing is critical, so TopCount 1 keeps only 2.5. A total threshold of 5
        /// (5.5 MB in all) or a process threshold of 3 (a.exe's 1 + 2 = 3 MB, which counts the
        /// dropped detail) is critical, so MaxTotalCount 3 keeps 2.5 and then 2.
        /// </summary>
        [Theory]
        [InlineData(100, 100, 1)]
        [InlineData(5, 100, 2)]
        [InlineData(100, 3, 2)]
        public void RowsAboveMinValueLargestFirstUpToTopCountOrMaxTotalCountWhenCritical(int criticalThresholdMb, int criticalProcessThresholdMb, int expectedRows)
        {
            var collector = new FakeCollector();
            collector.Details.AddRange([Detail("a.exe", 1 * MB), Detail("a.exe", 2 * MB), Detail("b.exe", 2.5m * MB)]);
            var config = new CollectorConfig
            {
                MinValue = 1.5m * MB,
                TopCount = 1,
                MaxTotalCount = 3,
                CriticalThreshold = criticalThresholdMb * MB,
                CriticalProcessThreshold = criticalProcessThresholdMb * MB
            };

            var rows = CreateProvider(collector, config).GetProcessFileActivities().ProcessFileActivities;

            // TransferSize comes back in MB, so 2.5 MB given in bytes reads as 2.5.
            Assert.Equal(new[] { 2.5m, 2m }.Take(expectedRows), rows.Select(x => x.TransferSize));
        }

        [Fact]
        public void HiddenUserNameIsStarAndDiskStateRollsOver()
        {
            var collector = new FakeCollector();
            collector.Details.Add(Detail("a.exe", 5 * MB));
            var provider = CreateProvider(collector, new CollectorConfig { HideUserName = true });

            var first = provider.GetProcessFileActivities();
            var second = provider.GetProcessFileActivities();

            Assert.Equal("*", Assert.Single(first.ProcessFileActivities).UserName);
            Assert.Equal(1000, Assert.Single(first.InitialDiskState).AvailableFreeSpace);
            Assert.Equal(999, Assert.Single(first.FinalDiskState).AvailableFreeSpace);
            // The first poll's final state (999) is reused as the second poll's initial state; a
            // fresh read would have given 998.
            Assert.Equal(first.FinalDiskState, second.InitialDiskState);
            Assert.Equal(998, Assert.Single(second.FinalDiskState).AvailableFreeSpace);
        }
    }
}
