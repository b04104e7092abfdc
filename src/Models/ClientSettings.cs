namespace CloudBridgeClient.Models;

/// <summary>Persisted client configuration (stored as JSON under %APPDATA%\Danline\CloudBridge).</summary>
public class ClientSettings
{
    /// <summary>The CompanyId that owns this client.</summary>
    public int CompanyId { get; set; }

    /// <summary>API key issued by Obsaren Online, protected with DPAPI.</summary>
    public string? ProtectedApiKey { get; set; }

    /// <summary>Stable identifier for this PC/client instance — auto-generated on first run.</summary>
    public string Identifier { get; set; } = string.Empty;

    /// <summary>SignalR hub URL on Obsaren Cloud.</summary>
    public string HubUrl { get; set; } = "https://cloudbridge.example";

    /// <summary>Windows printers claimed by this client.</summary>
    public List<string> SelectedPrinters { get; set; } = new();

    /// <summary>Start with Windows.</summary>
    public bool StartWithWindows { get; set; } = true;

    /// <summary>Font used to render receipts and text prints.</summary>
    public string ReceiptFontName { get; set; } = "Consolas";

    /// <summary>
    /// Point size used with ReceiptFontName for text prints.
    /// </summary>
    public float ReceiptFontSize { get; set; } = 9;

    /// <summary>Preferred language code for POS item labels (e.g. "da", "sv", "de"). Falls back to the
    /// first available language in the item's translations. Defaults to Danish.</summary>
    public string LabelLanguageCode { get; set; } = "da";

    /// <summary>
    /// The key is checked only for presence, not for whether it still decrypts.
    /// </summary>
    public bool IsConfigured =>
        CompanyId > 0 && !string.IsNullOrWhiteSpace(ProtectedApiKey) && !string.IsNullOrWhiteSpace(HubUrl);
}
