// Stand-in for EO.Pdf's PdfDocument, which no package registry here serves. It parses the PDF with
// PdfPig and prints the words of each page at their places; being unlicensed, every printed page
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
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        using var document = UglyToad.PdfPig.PdfDocument.Open(buffer.ToArray());
        Pages = document.GetPages().Select(page => new PdfPage(page.Height, page.GetWords().ToList())).ToList();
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
            foreach (var word in page.Words)
            {
                float size = (float)Math.Max(1, word.Letters[0].PointSize);
                using var font = new Font(FontFamily.GenericSansSerif, size, GraphicsUnit.Point);
                e.Graphics!.DrawString(word.Text, font, Brushes.Black,
                    (float)word.BoundingBox.Left * PrinterUnitsPerPoint,
                    (float)(page.Height - word.BoundingBox.Top) * PrinterUnitsPerPoint);
            }
            using (var font = new Font(FontFamily.GenericSansSerif, 8, GraphicsUnit.Point))
                e.Graphics!.DrawString(EvaluationLine, font, Brushes.Black, e.MarginBounds.Left, e.MarginBounds.Bottom);
            e.HasMorePages = next < Pages.Count;
        };
        printDocument.Print();
    }
}

/// <summary>One page of a <see cref="PdfDocument"/>: its height in points and its words.</summary>
public sealed class PdfPage
{
    internal PdfPage(double height, List<Word> words)
    {
        Height = height;
        Words = words;
    }

    internal double Height { get; }

    internal List<Word> Words { get; }
}
