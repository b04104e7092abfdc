namespace CloudBridge.Models;

/// <summary>A printer a client registers with the CloudBridge server.</summary>
public class Printer
{
    public string? Name { get; set; }
}
