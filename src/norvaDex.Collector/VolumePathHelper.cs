/*
 * Builds a map of the machine's volumes through the Win32 volume APIs. For each volume it reads
 * the DOS device name, the label and the mount paths. Volumes without a mount path are looked up
 * in the Windows Storage WMI classes: a partition whose GUID appears in the volume name gives a
 * disk number, and the disk with that number gives a location. Both WMI queries run at most once,
 * only when the first unmounted volume appears, and their results are reused for every later one
 * and disposed when enumeration ends.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Management;
using System.Text.RegularExpressions;

/// <summary>
/// Result record for one volume; only volumes with a mount path or resolved to a virtual-disk image
/// are stored, so Paths holds a path or Vhdx is non-null in every returned entry.
/// </summary>
public class VolumeInfo
{
    public string DosDeviceName { get; set; }
    public List<string> Paths { get; set; }
    public string Vhdx { get; set; }
    public string VolumeLabel { get; set; }
}

public class VolumePathHelper
{
    /// <summary>
    /// Character capacity for the volume name, device and label buffers.
    /// </summary>
    private const int MAX_PATH = 260;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumePathNamesForVolumeNameW(
       string lpszVolumeName,
       System.Text.StringBuilder lpszVolumePathNames,
       int cchBufferLength,
       out int lpcchReturnLength);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr FindFirstVolumeW(
        System.Text.StringBuilder lpszVolumeName,
        int cchBufferLength);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool FindNextVolumeW(
        IntPtr hFindVolume,
        System.Text.StringBuilder lpszVolumeName,
        int cchBufferLength);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool FindVolumeClose(
        IntPtr hFindVolume);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int QueryDosDevice(
        string lpDeviceName,
        System.Text.StringBuilder lpTargetPath,
        int ucchMax);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeInformation(
        string lpRootPathName,
        System.Text.StringBuilder lpVolumeNameBuffer,
        int nVolumeNameSize,
        out uint lpVolumeSerialNumber,
        out uint lpMaximumComponentLength,
        out uint lpFileSystemFlags,
        System.Text.StringBuilder lpFileSystemNameBuffer,
        int nFileSystemNameSize);

    /// <summary>
    /// Enumerates all volumes and returns those with a mount path, and those with none that can be
    /// matched to a disk image, keyed by volume GUID path with trailing backslash. Returns an empty
    /// map if enumeration cannot start.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static Dictionary<string, VolumeInfo> GetVolumeInformation()
    {
        Dictionary<string, VolumeInfo> volumeNames = new Dictionary<string, VolumeInfo>();
        var stringBuilder = new System.Text.StringBuilder(MAX_PATH);
        IntPtr handle = FindFirstVolumeW(stringBuilder, stringBuilder.Capacity);

        // FindFirstVolumeW reports failure as INVALID_HANDLE_VALUE (-1). Zero is rejected too.
        if (handle == IntPtr.Zero || handle == new IntPtr(-1))
        {
            int lastError = Marshal.GetLastWin32Error();
            Console.WriteLine($"FindFirstVolumeW failed with error code {lastError}");
            return volumeNames;
        }

        ManagementObjectCollection diskMetaInfoCollection = null;
        ManagementObjectCollection partitionMetaInfoCollection = null;
        var isWmiQueryExecuted = false;

        do
        {
            string volumeName = stringBuilder.ToString();

            if (volumeName.StartsWith(@"\\?\") && volumeName.EndsWith("\\"))  // Volume names start with \\?\ and end with a backslash
            {
                var stringBuilderForPartitionName = new System.Text.StringBuilder(MAX_PATH);
                // QueryDosDevice wants the bare name without the \\?\ prefix or trailing
                // backslash, e.g. \\?\Volume{…}\ becomes Volume{…}. The backslash is restored
                // because the label and path calls need it.
                volumeName = volumeName.TrimEnd('\\');
                int result = QueryDosDevice(volumeName.Substring(4), stringBuilderForPartitionName, stringBuilderForPartitionName.Capacity);
                volumeName += "\\";

                if (result == 0)
                {
                    int lastError = Marshal.GetLastWin32Error();
                    // Inside a do-while, continue jumps to the FindNextVolumeW condition, so the
                    // loop still advances to the next volume.
                    continue;
                }

                var volumeLabel = new System.Text.StringBuilder(MAX_PATH);

                // Only the label is used, so the file system name buffer is passed as null with
                // size zero.
                if (!GetVolumeInformation(volumeName, volumeLabel, volumeLabel.Capacity, out _, out _, out _, null, 0))
                {
                    int lastError = Marshal.GetLastWin32Error();
                    continue;
                }

                List<string> volumePaths = GetVolumePaths(volumeName);
                string vhdx = null;

                // Only volumes with no drive letter or mount folder are matched against disk
                // images; mounted volumes are kept with their paths.
                if (volumePaths == null || volumePaths.Count == 0)
                {
                    // No volume path so it's VHD volume. 
                    // WMI is very inconsistent, so it's look up in DiskMetaInfo and in PartitionMetaInfo to find out the vhdx.
                    if (!isWmiQueryExecuted)
                    {
                        using var diskMetrics = new ManagementObjectSearcher(@"ROOT\Microsoft\Windows\Storage",
                            "SELECT Number,Location FROM MSFT_Disk");
                        using var partitionMetrics = new ManagementObjectSearcher(@"ROOT\Microsoft\Windows\Storage",
                            "SELECT DiskNumber,GUID FROM MSFT_Partition WHERE IsHidden = False AND GptType != '{e3c9e316-0b5c-4db8-817d-f92df00215ae}'");

                        diskMetaInfoCollection = diskMetrics.Get();
                        partitionMetaInfoCollection = partitionMetrics.Get();
                        isWmiQueryExecuted = true;
                    }

                    // The same cached collection is walked again for each unmounted volume.
                    foreach (ManagementObject partitionMetaInfo in partitionMetaInfoCollection)
                    {
                        string guid = partitionMetaInfo["GUID"]?.ToString();
                        string diskNumberFromPartition = partitionMetaInfo["DiskNumber"]?.ToString();

                        if (string.IsNullOrEmpty(guid) || string.IsNullOrEmpty(diskNumberFromPartition))
                        {
                            System.Diagnostics.Trace.WriteLine(
                                $"GetVolumeInformation: empty partition GUID or disk number for volume {volumeName} label {volumeLabel}");
                            continue;
                        }

                        // The partition GUID is used as a pattern, so a volume matches when its
                        // name contains that GUID text.
                        var guidRegex = new Regex(guid);
                        if (guidRegex.Match(volumeName).Success)
                        {
                            foreach (ManagementObject diskMetaInfo in diskMetaInfoCollection)
                            {
                                string diskNumberFromDisk = diskMetaInfo["Number"]?.ToString();

                                if (diskNumberFromPartition == diskNumberFromDisk)
                                {
                                    // The matching disk's Location becomes the volume's image
                                    // path; a null Location leaves vhdx null.
                                    vhdx = diskMetaInfo["Location"]?.ToString();
                                    break;
                                }
                            }
                            // Stops at the first partition that yields a location; otherwise later
                            // partitions are still tried.
                            if (vhdx != null)
                            {
                                break;
                            }
                        }
                    }
                }

                // Volumes with neither a mount path nor an image location are left out of the
                // result.
                if (vhdx != null || volumePaths?.Count > 0)
                {
                    volumeNames[volumeName] = new VolumeInfo
                    {
                        DosDeviceName = stringBuilderForPartitionName.ToString(),
                        Paths = volumePaths,
                        Vhdx = vhdx,
                        VolumeLabel = volumeLabel.ToString()
                    };
                }
            }
        }
        while (FindNextVolumeW(handle, stringBuilder, stringBuilder.Capacity));

        FindVolumeClose(handle);
        diskMetaInfoCollection?.Dispose();
        partitionMetaInfoCollection?.Dispose();

        return volumeNames;
    }

    private static List<string> GetVolumePaths(string volumeName)
    {
        int bufferLength = MAX_PATH + 1; // Including the terminating null character
        var stringBuilder = new System.Text.StringBuilder(bufferLength);
        List<string> volumePaths = new List<string>();

        // Retries with the length the call reports as needed. Any other error returns the list
        // still empty.
        while (!GetVolumePathNamesForVolumeNameW(volumeName, stringBuilder, bufferLength, out int returnLength))
        {
            int lastError = Marshal.GetLastWin32Error();

            if (lastError != 234) // Assume error 234 (ERROR_MORE_DATA)
            {
                return volumePaths;
            }
            // Adjust buffer size if needed
            bufferLength = returnLength;
            stringBuilder = new System.Text.StringBuilder(bufferLength);
        }

        // The buffer holds paths separated by null characters. Splitting with RemoveEmptyEntries
        // drops the empty pieces from the terminators.
        string[] paths = stringBuilder.ToString().Split('\0', StringSplitOptions.RemoveEmptyEntries);
        volumePaths.AddRange(paths);
        return volumePaths;
    }
}
