using CloudBridge.Enums;
using CloudBridgeClient.Models;
using CloudBridgeClient.Services;

namespace CloudBridgeClient.Tests;

/// <summary>The print actions, handed to PrintService as the hub client hands them on.</summary>
public class PrintServiceTests
{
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

        Assert.Contains("Invoice 4711 paid", Assert.Single(pages));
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

        Assert.Contains("Coffee 25,00 Total 25,00", Assert.Single(pages));
    }
}
