/*
 * An immutable record that pairs a disk name with its free-space figure, set once through the
 * constructor and compared by value.
 */
namespace norvaDex.Collector.Data
{
    public record DiskInfo
    {
        public DiskInfo(string name, long availableFreeSpace)
        {
            Name = name;
            AvailableFreeSpace = availableFreeSpace;
        }

        public string Name { get; }

        public long AvailableFreeSpace { get; }
    }
}
