/*
 * Starts and stops collection; each GetProcessFileActivities call returns one interval's rows and
 * disk states.
 */
using norvaDex.Collector.Data;

namespace norvaDex.Collector.Interfaces
{
    public interface IProcessFileActivityProvider
    {
        void Start(CollectorConfig config);

        void Stop();

        ProcessFileActivityResult GetProcessFileActivities();
    }
}
