using System.Drawing.Printing;
using System.Text.Json;
using CloudBridge.Enums;
using CloudBridgeClient.Models;
using EO.Pdf;

namespace CloudBridgeClient.Services;

/// <summary>
/// Handles the cloud actions this client prints locally, addressed to one of its
/// printers: PDF-encoded actions via the embedded EO PDF engine, text payloads via
/// <see cref="TextPrintJob"/>, and item labels via the label print job.
/// </summary>
public class PrintService
{
    /// <summary>Label payloads are deserialised with case-insensitive property names.</summary>
    private static readonly JsonSerializerOptions LabelJsonOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// The getter is called on every job, so settings changed after construction (font, label
    /// language) apply to the next print without rebuilding the service.
    /// </summary>
    private readonly Func<ClientSettings> _settings;

    public PrintService(Func<ClientSettings> settings)
    {
        _settings = settings;
    }

    /// <summary>Handles a print-class cloud action. Exceptions propagate to the caller, which logs them.</summary>
    public void Handle(CloudActionMessage message)
    {
        var printerName = message.PrinterName;
        // GetData throws FormatException on malformed base64; this happens before the printer
        // check, so a bad payload throws even when the printer name is missing.
        var data = message.GetData();
        if (string.IsNullOrWhiteSpace(printerName))
        {
            FileLogger.Error($"Cloud action {message.CloudAction} has no printer name — skipped");
            return;
        }
        // An empty or missing payload is logged and dropped rather than sent to a printer as a
        // blank job.
        if (data.Length == 0)
        {
            FileLogger.Error($"Cloud action {message.CloudAction} for '{printerName}' has no data — skipped");
            return;
        }

        switch (message.CloudAction)
        {
            case CloudActionType.PrintPdf:
                PrintPdf(printerName, data);
                break;
            case CloudActionType.PrintBytes:
                PrintText(printerName, data, message.CloudAction);
                break;
            case CloudActionType.PrintPosLabel:
                PrintPosLabel(printerName, data, message.CloudAction);
                break;
            // This action is logged and ignored, so a cloud request to open the drawer has no
            // effect here.
            case CloudActionType.OpenCashDrawer:
                FileLogger.Info($"Ignoring {message.CloudAction} (not handled by this client)");
                break;
            default:
                FileLogger.Info($"Ignoring unhandled cloud action {message.CloudAction}");
                break;
        }
    }

    private void PrintText(string printerName, byte[] data, CloudActionType type)
    {
        // The settings are read once per job, so the font name and size in the success log match
        // the font that printed.
        var settings = _settings();
        using var stream = new MemoryStream(data);
        using var job = new TextPrintJob(stream, settings.ReceiptFontName, settings.ReceiptFontSize);
        job.Print(printerName);
        FileLogger.Info($"Printed {type} to '{printerName}' ({data.Length} bytes, {settings.ReceiptFontName} {settings.ReceiptFontSize}pt)");
    }

    /// <summary>Decodes the JSON <see cref="PosItemLabel"/> and prints it in the configured label language.</summary>
    private void PrintPosLabel(string printerName, byte[] data, CloudActionType type)
    {
        PosItemLabel? posItem;
        try
        {
            posItem = JsonSerializer.Deserialize<PosItemLabel>(data, LabelJsonOptions);
        }
        catch (JsonException ex)
        {
            FileLogger.Error($"{type} payload was not valid PosItem JSON — dropped", ex);
            return;
        }
        // A payload of the JSON literal null deserialises without throwing and is caught here
        // instead.
        if (posItem == null)
        {
            FileLogger.Error($"{type} payload deserialised to null — dropped");
            return;
        }

        var languageCode = _settings().LabelLanguageCode;
        using var job = new PosLabelPrintJob(posItem, languageCode);
        job.Print(printerName);
        FileLogger.Info($"Printed {type} to '{printerName}' — '{posItem.GetName(languageCode)}', barcode {posItem.Barcode ?? "(none)"}");
    }

    /// <summary>Renders a PDF with the embedded EO .NET PDF engine — no Adobe Reader dependency,
    /// so printing is silent and works the same on every machine.</summary>
    private static void PrintPdf(string printerName, byte[] data)
    {
        using var stream = new MemoryStream(data);
        // The page count is read after printing only for the log line.
        var document = new PdfDocument(stream);
        var settings = new PrinterSettings { PrinterName = printerName };
        // IsValid is false for a name that is not installed; throwing lets the caller log the
        // failure instead of printing silently to another printer.
        if (!settings.IsValid)
            throw new InvalidOperationException($"Printer '{printerName}' is not installed on this machine");
        document.Print(settings, null);
        FileLogger.Info($"Printed {document.Pages.Count} page(s) to '{printerName}' (PDF, {data.Length} bytes)");
    }

    /// <summary>Returns the Windows printers available on this machine, sorted case-insensitively.</summary>
    public static List<string> GetInstalledPrinters()
    {
        var printers = new List<string>();
        foreach (string printer in PrinterSettings.InstalledPrinters)
        {
            // Blank names are dropped so the printer picker never shows an empty entry.
            if (!string.IsNullOrWhiteSpace(printer))
                printers.Add(printer);
        }
        // Sorting makes the list order stable regardless of enumeration order.
        printers.Sort(StringComparer.OrdinalIgnoreCase);
        return printers;
    }
}
