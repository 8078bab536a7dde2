/*
 * Decides whether one process's write to one file is dropped.
 */
namespace norvaDex.Collector.Interfaces
{
    public interface IProcessFileActivityFilterer
    {
        bool ShouldBeFilteredOut(string processName, string fileName);
    }
}
