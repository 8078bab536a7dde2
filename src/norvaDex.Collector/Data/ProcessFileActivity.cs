namespace norvaDex.Collector.Data;

/// <summary>
/// One summary row: TransferSize is in MB here, and UserName is the process owner or "*".
/// </summary>
public record ProcessFileActivity : ProcessFileActivityDetail
{
    public string UserName { get; set; } = string.Empty;
}
