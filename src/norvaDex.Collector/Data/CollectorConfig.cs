/*
 * Holds the collector's tunable settings as a mutable record, and every property has a default, so
 * an empty initializer already gives a complete configuration.
 */
namespace norvaDex.Collector.Data
{
    public record CollectorConfig
    {
        public int IntervalMin { get; set; } = 5;

        public int TopCount{ get; set; } = 100;

        public int MaxTotalCount { get; set; } = 1000;

        /// <summary>
        /// 100 * 1024 evaluates to 102400, and the two thresholds below are built the same way.
        /// </summary>
        public decimal MinValue { get; set; } = 100 * 1024;

        public decimal CriticalThreshold { get; set; } = 50 * 1024 * 1024;

        public decimal CriticalProcessThreshold { get; set; } = 100 * 1024 * 1024;

        public bool FilterSystemRegistryMftEtc { get; set; } = false;

        public bool HideUserName { get; set; } = false;

        public bool HideFileName { get; set; } = false;

        public bool CleanHistoryAfterEachRequest { get; set; } = false;
    }
}
