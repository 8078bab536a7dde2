/*
 * Writes one interval's result as a summary; rows carry the config's interval.
 */
using norvaDex.Collector.Data;

namespace norvaDex.Collector.Interfaces
{
    public interface ISummaryWriter
    {
        void Write(ProcessFileActivityResult processFileActivityResult, CollectorConfig config);
    }
}
