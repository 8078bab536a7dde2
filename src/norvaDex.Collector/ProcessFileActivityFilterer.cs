/*
 * Decides whether a write is to NTFS metadata files by the System or Registry process, so the
 * collector can drop it.
 */
namespace norvaDex.Collector;

public class ProcessFileActivityFilterer : Interfaces.IProcessFileActivityFilterer
{
    private Dictionary<string, IEnumerable<string>> _processFilterKeywords = new();

    public ProcessFileActivityFilterer()
    {
        _processFilterKeywords = new Dictionary<string, IEnumerable<string>>
        {
            { 
                "System", new List<string>
                {
                    "$LogFile",
                    "$Mft",
                    "$BitMap",
                    "$UsnJrnl"
                }
            },
            {
                "Registry", new List<string>
                {
                    "$LogFile",
                    "$Mft",
                    "$BitMap",
                    "$UsnJrnl"
                }
            }
        };
    }
    public bool ShouldBeFilteredOut(string processName, string fileName)
    {
        // An empty file name is never filtered.
        if (string.IsNullOrEmpty(fileName))
        {
            return false;
        }

        // Process names match case-sensitively under the dictionary's default comparer, and file
        // names match by case-insensitive substring. For example, System writing C:\$Mft is
        // dropped, while any other process writing it is kept.
        if (_processFilterKeywords.TryGetValue(processName, out var keywords))
        {
            return keywords.Any(x => fileName.Contains(x, StringComparison.OrdinalIgnoreCase));
        }

        return false;
    }
}
