namespace ScanRepeater.Sender;

/// <summary>
/// Empty defaults keep the properties non-null when the manifest omits a field.
/// </summary>
internal sealed class UpdateManifest
{
    public int Schema { get; set; }
    public DateTimeOffset GeneratedAt { get; set; }
    public List<UpdateProduct> Products { get; set; } = [];
}

internal sealed class UpdateProduct
{
    public string Id { get; set; } = "";
    public string Version { get; set; } = "";
    public string FileName { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
    public string Url { get; set; } = "";
}
