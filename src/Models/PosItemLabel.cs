using System.Text.Json;

namespace CloudBridgeClient.Models;

/// <summary>
/// Payload of a PosItemLabel cloud action.
/// </summary>
public class PosItemLabel
{
    public string? Name { get; set; }
    public List<LanguageValue>? Names { get; set; }
    public decimal UnitPrice { get; set; }

    /// <summary>UnitPrice with VAT.</summary>
    public decimal UnitPriceVat { get; set; }
    public string? Barcode { get; set; }
    public BarcodeFormat BarcodeFormat { get; set; }

    /// <summary>Resolves the display name for the requested language code. <see cref="Name"/> may hold a
    /// JSON list of {Code, Value} pairs; the matching entry is used, otherwise the first entry, and the
    /// raw name when the list is empty, a value is missing or the text is not such a list.</summary>
    public string GetName(string? languageCode)
    {
        if (Name == null) return string.Empty;
        try
        {
            // A plain name such as "Coffee" fails to parse and falls back to the raw Name.
            var names = JsonSerializer.Deserialize<List<LanguageValue>>(Name) ?? new List<LanguageValue>();
            // Codes are compared case-sensitively, so "DA" does not match "da".
            if (names.Any(x => x.Code == languageCode))
                return names.First(x => x.Code == languageCode).Value ?? Name;
            // Example: [{"Code":"sv","Value":"Kaffe"}] asked for "da" yields "Kaffe", the first
            // entry.
            return names.Count == 0 ? Name : names.First().Value ?? Name;
        }
        catch (Exception)
        {
            // Fall through to the raw name below.
        }
        return Name;
    }
}

/// <summary>One language's translation of an item name, serialised as {"Code": ..., "Value": ...}.</summary>
public class LanguageValue { public string? Code { get; set; } public string? Value { get; set; } }
