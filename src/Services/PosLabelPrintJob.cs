using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using CloudBridgeClient.Models;

using BitmapWriter = ZXing.BarcodeWriter<System.Drawing.Bitmap>;
using BitmapRenderer = ZXing.Rendering.BitmapRenderer;

namespace CloudBridgeClient.Services;

/// <summary>
/// Prints a <see cref="PosItemLabel"/> as a product label: the item name
/// (shrunk to fit the column) on top, below it the sales price (unit price
/// plus VAT, formatted "#.##") and, when present, the EAN barcode with its
/// digits as a caption. Print() blocks until the job has been spooled; a
/// PrintController can be injected.
/// </summary>
public sealed class PosLabelPrintJob : IDisposable
{
    /// <summary>
    /// A page height above which the paper is treated as a receipt roll
    /// instead of a fixed-size label.
    /// </summary>
    private const float ReceiptPrinterHeightMm = 50f;

    /// <summary>Space kept between paper edge and content.</summary>
    private const float MarginMm = 2f;

    /// <summary>Barcode bar height in inches.</summary>
    private const float BarcodeHeightInch = 0.28f;

    /// <summary>
    /// Distance between the label's bottom edge and the barcode on label
    /// printers; the bars shrink if the text above does not leave room.
    /// </summary>
    private const float BarcodeBottomOffsetMm = 3.5f;

    /// <summary>Printer graphics work in hundredths of an inch.</summary>
    private const float UnitsPerInch = 100f;

    /// <summary>Converts millimetres to printer units.</summary>
    private static float Mm(float mm) => mm / 25.4f * UnitsPerInch;

    /// <summary>
    /// Example: 0.28 in → 28 printer units.
    /// </summary>
    private static float Inches(float inches) => inches * UnitsPerInch;

    private readonly PosItemLabel _item;
    private readonly string _languageCode;

    public PosLabelPrintJob(PosItemLabel item, string languageCode = "da")
    {
        _item = item;
        _languageCode = languageCode;
    }

    /// <summary>Spools the label and blocks until the job has been queued.</summary>
    public void Print(string printerName, PrintController? controller = null)
    {
        using var document = new PrintDocument();
        document.PrinterSettings.PrinterName = printerName;
        // IsValid is false when the name matches no installed printer; checking here fails before
        // the job is spooled.
        if (!document.PrinterSettings.IsValid)
        {
            throw new InvalidOperationException($"Printer '{printerName}' is not installed on this machine");
        }

        // The paper size is taken from the printer's printable area, or from its default paper
        // size when the driver reports no printable area.
        RectangleF area = document.PrinterSettings.DefaultPageSettings.PrintableArea;
        if (area.IsEmpty)
        {
            PaperSize paper = document.PrinterSettings.DefaultPageSettings.PaperSize;
            area = new RectangleF(0, 0, paper.Width, paper.Height);
        }
        // PrintableArea is in hundredths of an inch, the same unit PaperSize uses; the fractions
        // are truncated.
        document.DefaultPageSettings.PaperSize = new PaperSize
            ("CustomLabel", (int)area.Width, (int)area.Height);

        if (controller is not null)
        {
            document.PrintController = controller;
        }

        document.PrintPage += OnPrintPage;
        document.Print();
    }

    private void OnPrintPage(object sender, PrintPageEventArgs e)
    {
        Graphics g = e.Graphics;
		if (g is null || e.PageSettings is null) return;

		int labelWidth = e.PageSettings.PaperSize.Width;
		int labelHeight = e.PageSettings.PaperSize.Height;

        // Converts the height to mm; for example 300 units = 76.2 mm > 50, so the page counts as a
        // receipt roll.
        bool isReceiptPrinter = labelHeight / UnitsPerInch * 25.4f > ReceiptPrinterHeightMm;

        float marginX = Mm(MarginMm);
        float y = Mm(MarginMm);
        float contentGap = Mm(MarginMm);

        float columnWidth = labelWidth - 2 * marginX;

        string name = _item.GetName(_languageCode);
        // Starts at 18 px and goes down in 0.5 px steps to 6 px; text still too wide at 6 px is
        // drawn at 6 px anyway.
        using (Font nameFont = FindFittingFont(g, name, "Arial",
                   maxWidth: columnWidth, 
                   maxFontSize: 18, minFontSize: 6))
        {
            g.DrawString(name, nameFont, Brushes.Black, marginX, y);
            y += nameFont.GetHeight(g) + contentGap;
        }

        using (var priceFont = new Font("Arial", 18, GraphicsUnit.Pixel))
        {
            g.DrawString(FormatPrice(), priceFont, Brushes.Black, marginX, y);
            y += priceFont.GetHeight(g) + contentGap;
        }

        if (!string.IsNullOrEmpty(_item.Barcode) && _item.BarcodeFormat != BarcodeFormat.None)
        {
            try
            {
                DrawBarcode(g, labelHeight, marginX, columnWidth, y, isReceiptPrinter);
            }
            catch (Exception ex)
            {
                FileLogger.Error($"Could not render {_item.BarcodeFormat} barcode '{_item.Barcode}' — " +
                    "printing the label without it", ex);
            }
        }

        e.HasMorePages = false;
    }

    private string FormatPrice()
    {
        // With "#.##", 12.50 gives "12.5" and 12.00 gives "12", and a zero total gives an empty
        // string.
        string price = (_item.UnitPrice + _item.UnitPriceVat).ToString("#.##");
        string decimalSeparator = Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator;
        if (!price.Contains(decimalSeparator, StringComparison.Ordinal))
        {
            // A whole amount has no decimal separator and gets ",-", so 12 becomes "12,-".
            price += ",-";
        }
        return price;
    }

    private void DrawBarcode(Graphics g, float labelHeight, float marginX, float columnWidth, float y, bool isReceiptPrinter)
    {
        float barcodeHeight = Inches(BarcodeHeightInch);
        float bottomOffset = Mm(BarcodeBottomOffsetMm);
        float barcodeTop;
        if (isReceiptPrinter)
        {
            // A receipt roll has no fixed bottom edge — the barcode goes
            // right below the content instead.
            barcodeTop = y + Mm(1);
        }
        else
        {
            // Example: with a 300-unit label, 3.5 mm ≈ 13.8 and 0.28 in = 28, so the bars start at
            // about 258.2.
            barcodeTop = labelHeight - bottomOffset - barcodeHeight;
            float gap = Mm(0.5f);
            if (y + gap > barcodeTop)
            {
                // The bars fill the space left below the text, but never less than 3 mm ≈ 11.8
                // units, even if they then overlap it.
                barcodeHeight = Math.Max(Mm(3), labelHeight - y - bottomOffset - gap);
                barcodeTop = labelHeight - bottomOffset - barcodeHeight;
            }
        }

        // EAN-8 encodes fewer digits, so its bars use two thirds of the column width.
        float barcodeColumnWidth = _item.BarcodeFormat == BarcodeFormat.EAN_8
            ? columnWidth * 0.66f
            : columnWidth;

        // The bitmap is rendered at the device resolution.
        float pixelsPerUnitX = g.DpiX / UnitsPerInch;
        // Device pixels per printer unit; for example 203 DPI gives 2.03.
        float pixelsPerUnitY = g.DpiY / UnitsPerInch;

        // At least 1 pixel, since the writer needs positive dimensions.
        int bitmapWidth = Math.Max(1, (int)Math.Round(barcodeColumnWidth * pixelsPerUnitX));
        int bitmapHeight = Math.Max(1, (int)Math.Round(barcodeHeight * pixelsPerUnitY));

        var barcodeWriter = new BitmapWriter();
        barcodeWriter.Format = ToZXingFormat(_item.BarcodeFormat);
        barcodeWriter.Options = new ZXing.Common.EncodingOptions
        {
            Width = bitmapWidth,
            Height = bitmapHeight,
            Margin = 2,
            // The digits are drawn separately below the bars.
            PureBarcode = true
        };
        barcodeWriter.Renderer = new BitmapRenderer();

        using Bitmap barcodeBitmap = barcodeWriter.Write(_item.Barcode);

        // Back to printer units from device pixels.
        float barcodeHeightPrinter = barcodeBitmap.Height / pixelsPerUnitY;
        float barcodeWidthPrinter = barcodeBitmap.Width / pixelsPerUnitX;

        // Horizontally centered within the content column.
        float barcodeLeft = marginX + (columnWidth - barcodeWidthPrinter) / 2;

		// Saved so the settings changed for the bars do not affect the caption drawn afterwards.
		InterpolationMode previousInterpolationMode = g.InterpolationMode;
		PixelOffsetMode previousPixelOffsetMode = g.PixelOffsetMode;

        // Keep the bars sharp instead of interpolating them.
        g.InterpolationMode = InterpolationMode.NearestNeighbor;
        // Half offset aligns image pixels to device pixel centres, keeping the bar edges crisp.
        g.PixelOffsetMode = PixelOffsetMode.Half;

        g.DrawImage(barcodeBitmap, barcodeLeft, barcodeTop, barcodeWidthPrinter,
            barcodeHeightPrinter);

        g.InterpolationMode = previousInterpolationMode;
        g.PixelOffsetMode = previousPixelOffsetMode;

        using var captionFont = new Font("Arial", 12, GraphicsUnit.Pixel);

        // The caption sits centered below the bars.
        SizeF captionSize = g.MeasureString(_item.Barcode, captionFont);
        // The caption is centred in the column on its own width, not on the bars' width.
        float captionLeft = marginX + (columnWidth - captionSize.Width) / 2;

        g.DrawString(_item.Barcode, captionFont, Brushes.Black, captionLeft,
            barcodeTop + barcodeHeightPrinter + Mm(0.3f));
    }

    /// <summary>
    /// Maps the label's barcode format to the ZXing symbology; only EAN-8
    /// and EAN-13 are supported.
    /// </summary>
    private static ZXing.BarcodeFormat ToZXingFormat(BarcodeFormat format) => format switch
    {
        BarcodeFormat.EAN_8  => ZXing.BarcodeFormat.EAN_8,
        BarcodeFormat.EAN_13 => ZXing.BarcodeFormat.EAN_13,
        _ => throw new ArgumentOutOfRangeException(nameof(format), format, "Unsupported barcode format"),
    };

    /// <summary>
    /// Finds the largest font size (from <paramref name="maxFontSize"/> down
    /// to <paramref name="minFontSize"/> in 0.5 steps) at which
    /// <paramref name="text"/> fits in <paramref name="maxWidth"/>.
    /// </summary>
    private static Font FindFittingFont(Graphics g, string text, string familyName, float maxWidth, float maxFontSize = 24, float minFontSize = 6)
    {
        // Tries up to (max − min) / 0.5 + 1 sizes, each needing a measurement: 25 for 18 down to
        // 6.
        for (float size = maxFontSize; size >= minFontSize; size -= 0.5f)
        {
            using var font = new Font(familyName, size, GraphicsUnit.Pixel);
            if (g.MeasureString(text, font).Width <= maxWidth)
            {
                // Returns a new font because the measured one is disposed at the end of each loop
                // pass; the caller owns it.
                return new Font(familyName, size, GraphicsUnit.Pixel);
            }
        }
        return new Font(familyName, minFontSize, GraphicsUnit.Pixel);
    }

    public void Dispose()
    {
        // Fonts and the document are created and disposed inside
        // Print/OnPrintPage; nothing to release here.
    }
}
