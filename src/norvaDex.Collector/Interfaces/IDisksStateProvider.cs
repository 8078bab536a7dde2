/*
 * Free space of the disks, read when the provider starts and on every poll.
 */
using norvaDex.Collector.Data;

namespace norvaDex.Collector.Interfaces
{
    public interface IDisksStateProvider
    {
        IEnumerable<DiskInfo> GetDisksState();
    }
}
