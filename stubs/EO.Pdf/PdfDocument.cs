// Stand-in for EO.Pdf's PdfDocument, which no package registry here serves. It parses the PDF with
// PdfPig and prints the letters of each page at their places; being unlicensed, every printed page
// carries an evaluation line (see Runtime).
using System.Drawing;
using System.Drawing.Printing;
using UglyToad.PdfPig.Content;

namespace EO.Pdf;

/// <summary>A PDF document that can be sent to a printer.</summary>
public sealed class PdfDocument
{
    /// <summary>PDF units (points) are 1/72 inch, printer units 1/100 inch.</summary>
    private const float PrinterUnitsPerPoint = 100f / 72f;

    private const string EvaluationLine = "Printed by an unlicensed evaluation copy of EO.Pdf";

    public IReadOnlyList<PdfPage> Pages { get; }

    /// <summary>Parses the PDF; a stream that is not a PDF throws.</summary>
    public PdfDocument(Stream stream)
    {
        using var document = UglyToad.PdfPig.PdfDocument.Open(stream);
        Pages = document.GetPages().Select(page => new PdfPage(page.Height, page.Letters.ToList())).ToList();
    }

    /// <summary>Spools one printer page per PDF page and blocks until the job is queued.</summary>
    public void Print(PrinterSettings printerSettings, PageSettings? pageSettings)
    {
        using var printDocument = new PrintDocument { PrinterSettings = printerSettings };
        if (pageSettings != null)
            printDocument.DefaultPageSettings = pageSettings;

        int next = 0;
        printDocument.PrintPage += (_, e) =>
        {
            var page = Pages[next++];
            // Helvetica, the PDF standard font, which the system maps to a font of the same widths.
            using var family = new FontFamily("Helvetica");
            // The family's ascent as a share of its size: a letter is drawn from its top, while a PDF
            // places it by its baseline.
            float ascent = family.GetCellAscent(FontStyle.Regular) / (float)family.GetEmHeight(FontStyle.Regular);
            foreach (var letter in page.Letters)
            {
                float size = (float)Math.Max(1, letter.PointSize);
                using var font = new Font(family, size, GraphicsUnit.Point);
                e.Graphics!.DrawString(letter.Value, font, Brushes.Black,
                    (float)letter.StartBaseLine.X * PrinterUnitsPerPoint,
                    ((float)(page.Height - letter.StartBaseLine.Y) - ascent * size) * PrinterUnitsPerPoint,
                    StringFormat.GenericTypographic);
            }
            using (var font = new Font(family, 8, GraphicsUnit.Point))
                e.Graphics!.DrawString(EvaluationLine, font, Brushes.Black, e.MarginBounds.Left, 0);
            e.HasMorePages = next < Pages.Count;
        };
        printDocument.Print();
    }
}

/// <summary>One page of a <see cref="PdfDocument"/>: its height in points and its letters.</summary>
public sealed class PdfPage
{
    internal PdfPage(double height, List<Letter> letters)
    {
        Height = height;
        Letters = letters;
    }

    internal double Height { get; }

    internal List<Letter> Letters { get; }
}
