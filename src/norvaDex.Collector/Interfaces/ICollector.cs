/*
 * The provider starts it with the config, polls GetDetails on every interval and then stops it.
 */
using norvaDex.Collector.Data;

namespace norvaDex.Collector.Interfaces
{
    public interface ICollector
    {
        void Start(CollectorConfig collectorConfig);

        void Stop();

        IEnumerable<ProcessFileActivityDetail> GetDetails();
    }
}
