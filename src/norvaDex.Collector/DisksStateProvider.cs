using norvaDex.Collector.Data;
using norvaDex.Collector.Interfaces;

namespace norvaDex.Collector
{
    /// <summary>
    /// Free space of each ready fixed drive, in MB.
    /// </summary>
    public class DisksStateProvider : IDisksStateProvider
    {
        public IEnumerable<DiskInfo> GetDisksState()
        {
            return DriveInfo.GetDrives()
                .Where(x => x.IsReady && x.DriveType == DriveType.Fixed)
                .Select(x => new DiskInfo(x.Name, x.AvailableFreeSpace / (1024 * 1024)))
                .ToList();
        }
    }
}
