/*
 * One interval's output: each disk's free space at its start and at its end, and the summary rows.
 */
namespace norvaDex.Collector.Data;

public record ProcessFileActivityResult
{
    public IEnumerable<DiskInfo> InitialDiskState { get; set; } = [];
    public IEnumerable<DiskInfo> FinalDiskState { get; set; } = [];
    public IEnumerable<ProcessFileActivity> ProcessFileActivities { get; set; } = [];
}
