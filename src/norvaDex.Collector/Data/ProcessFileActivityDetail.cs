/*
 * Carries one process-file activity observation: process, file, time and transfer size.
 */
using System;

namespace norvaDex.Collector.Data;

public record ProcessFileActivityDetail
{
    public int ProcessId { get; set; }
    /// <summary>
    /// Required, so object initializers must set it.
    /// </summary>
    public required string ProcessName { get; set; }
    public string? FileName { get; set; }
    public UInt64 FileKey { get; set; }
    public DateTime Timestamp { get; set; }
    public decimal TransferSize { get; set; }
}
