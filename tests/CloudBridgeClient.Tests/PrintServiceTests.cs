/*
 * Hands CloudActionMessages straight to PrintService, with no hub in between, and checks what
 * reaches the print queue as PDF pages. It also checks that payloads which cannot be printed leave
 * only a log line. The settings are a live object that each test may change before calling Handle.
 */
using CloudBridge.Enums;
using CloudBridgeClient.Models;
using CloudBridgeClient.Services;

namespace CloudBridgeClient.Tests;

/// <summary>The print actions, handed to PrintService as the hub client hands them on.</summary>
public class PrintServiceTests
{
    /// <summary>
    /// PrintService reads the settings through the lambda below. A change a test makes after
    /// construction, such as LabelLanguageCode, is therefore seen by the next Handle call.
    /// </summary>
    private readonly ClientSettings _settings = new();
    private readonly PrintService _service;

    public PrintServiceTests()
    {
        Printed.UseTestFolder();
        _service = new PrintService(() => _settings);
    }

    [Fact]
    public void PrintPdf_prints_the_documents_words_on_the_printer()
    {
        var pages = Printed.Capture(() => _service.Handle(new CloudActionMessage
        {
            CloudAction = CloudActionType.PrintPdf,
            PrinterName = "Receipt",
            Data = Convert.ToBase64String(Printed.Pdf("Invoice 4711 paid"))
        }));

        Assert.Contains("Invoice 4711 paid", Assert.Single(pages).Text);
    }

    [Fact]
    public void PrintBytes_prints_the_text_on_the_printer()
    {
        var pages = Printed.Capture(() => _service.Handle(new CloudActionMessage
        {
            CloudAction = CloudActionType.PrintBytes,
            PrinterName = "Receipt",
            Data = Printed.Base64("Coffee 25,00\nTotal 25,00")
        }));

        // The two text lines come back as one string because PrintedPage joins the page's words
        // with single spaces in reading order.
        Assert.Contains("Coffee 25,00 Total 25,00", Assert.Single(pages).Text);
    }

    [Fact]
    public void PrintPosLabel_prints_the_name_in_the_configured_language_the_price_and_the_barcode()
    {
        _settings.LabelLanguageCode = "sv";
        // Name is a JSON string holding the translation list, so "sv" must select "Frukostbulle".
        // The expected "25,-" equals UnitPrice 20 plus UnitPriceVat 5.
        string item = """
            {"Name": "[{\"Code\":\"da\",\"Value\":\"Rundstykke\"},{\"Code\":\"sv\",\"Value\":\"Frukostbulle\"}]",
             "UnitPrice": 20, "UnitPriceVat": 5, "Barcode": "5701234567899", "BarcodeFormat": 2}
            """;

        var page = Assert.Single(Printed.Capture(() => _service.Handle(new CloudActionMessage
        {
            CloudAction = CloudActionType.PrintPosLabel,
            PrinterName = "Label",
            Data = Printed.Base64(item)
        })));

        Assert.Contains("Frukostbulle", page.Text);
        Assert.DoesNotContain("Rundstykke", page.Text);
        Assert.Contains("25,-", page.Text);
        Assert.Contains("5701234567899", page.Text);
    }

    [Fact]
    public void Payloads_that_cannot_be_printed_are_logged_and_dropped()
    {
        // One snapshot covers all five calls, so AssertNothingPrinted waits its 3 s only once.
        var before = Printed.Snapshot();

        // The five cases are: no printer name, no data, a JSON array instead of an object, a JSON
        // null, and an action this client does not handle. Each case must match one log line
        // below.
        _service.Handle(new CloudActionMessage { CloudAction = CloudActionType.PrintBytes, Data = Printed.Base64("text") });
        _service.Handle(new CloudActionMessage { CloudAction = CloudActionType.PrintBytes, PrinterName = "Receipt" });
        _service.Handle(new CloudActionMessage { CloudAction = CloudActionType.PrintPosLabel, PrinterName = "Label", Data = Printed.Base64("[1, 2]") });
        _service.Handle(new CloudActionMessage { CloudAction = CloudActionType.PrintPosLabel, PrinterName = "Label", Data = Printed.Base64("null") });
        _service.Handle(new CloudActionMessage { CloudAction = CloudActionType.OpenCashDrawer, PrinterName = "Receipt", Data = Printed.Base64("open") });

        Printed.AssertNothingPrinted(before);
        string log = File.ReadAllText(FileLogger.LogPath);
        Assert.Contains("Cloud action PrintBytes has no printer name — skipped", log);
        Assert.Contains("Cloud action PrintBytes for 'Receipt' has no data — skipped", log);
        Assert.Contains("PrintPosLabel payload was not valid PosItem JSON — dropped", log);
        Assert.Contains("PrintPosLabel payload deserialised to null — dropped", log);
        Assert.Contains("Ignoring OpenCashDrawer (not handled by this client)", log);
    }

}
