using CloudBridge.Enums;

namespace CloudBridgeClient.Models;

/// <summary>Payload of a cloud action message.</summary>
public class CloudActionMessage
{
    public CloudActionType CloudAction { get; set; }
    public string? PrinterName { get; set; }
    /// <summary>
    /// Not read by PrintService.
    /// </summary>
    public string? AppIdentifier { get; set; }

    /// <summary>Base64-encoded payload (PDF bytes for the print actions, JSON UTF-8 for PosItemLabel).</summary>
    public string? Data { get; set; }

    /// <summary>Decoded payload bytes, or an empty array when the message carries no data.</summary>
    public byte[] GetData() =>
        string.IsNullOrEmpty(Data) ? Array.Empty<byte>() : Convert.FromBase64String(Data);
}
