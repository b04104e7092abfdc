using System.Drawing;
using System.Drawing.Printing;

namespace CloudBridgeClient.Services;

/// <summary>
/// Renders a text stream to a printer with a fixed-pitch font, paginating with the printer's own
/// margins. Lines may start with a <c>&lt;*STYLE-SIZE*&gt;</c> font marker.
///
/// An optional <see cref="PrintController"/> can be passed to <see cref="Print"/>; dispose the job
/// when done to release its fonts and the input stream.
/// </summary>
public sealed class TextPrintJob : IDisposable
{
    private readonly StreamReader _reader;
    private readonly Font _defaultFont;
    /// <summary>
    /// The last line read on a page; null means the stream has ended.
    /// </summary>
    private string? _line;
    /// <summary>
    /// A line that did not fit on the previous page; it is read before the stream on the next page.
    /// </summary>
    private string? _pending;

    public TextPrintJob(Stream data, string fontName, float fontSize)
    {
        _reader = new StreamReader(data);
        _defaultFont = new Font(fontName, fontSize);
    }

    /// <summary>A line consisting of this character ends the current page.</summary>
    private const string PageBreak = "\x0E";
    private readonly Dictionary<string, Font> _fontCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly StringFormat _format = new();

    public void Print(string printerName, PrintController? controller = null)
    {
            var settings = new PrinterSettings { PrinterName = printerName };
            if (!settings.IsValid)
                throw new InvalidOperationException($"Printer '{printerName}' is not installed on this machine");

            // PrintPage is raised once per page, and the reader's position carries over between
            // pages.
            using var doc = new PrintDocument { PrinterSettings = settings };
            if (controller != null)
                doc.PrintController = controller;
            doc.PrintPage += OnPrintPage;
            doc.Print();
    }

    private void OnPrintPage(object? sender, PrintPageEventArgs ev)
    {
        if (ev.Graphics == null) return;
        var height = ev.MarginBounds.Height;
        var font = _defaultFont;
        float y = 0;
        while (true)
        {
            // The pending line must be taken before reading on, otherwise the overflowed line
            // would be lost.
            var raw = _pending ?? _reader.ReadLine();
            _pending = null;
            _line = raw;
            if (raw == null || raw == PageBreak) break; // payload ended / page break

            var line = raw;
            var lineFont = font;
            // The length check requires at least "<*", a style, "-", a size and "*>"; shorter
            // lines print as text.
            if (line.Length > 6 && line.StartsWith("<*", StringComparison.Ordinal))
            {
                var end = line.IndexOf("*>", StringComparison.Ordinal);
                if (end > 0)
                {
                    var marker = line[..(end + 2)];
                    line = line[marker.Length..];
                    // An unparsable marker is stripped but keeps the current font.
                    lineFont = ResolveFont(marker) ?? font;
                }
            }

            var lineHeight = lineFont.GetHeight(ev.Graphics);
            // The y > 0 test always places the first line on a page, even if it is taller than the
            // page, so pagination cannot loop forever.
            if (y > 0 && y + lineHeight > height)
            {
                _pending = raw; // won't fit below the bottom margin — refill on the next page
                break;
            }
            font = lineFont; // rows rendered after a big row keep its size
            ev.Graphics.DrawString(line, font, Brushes.Black, 0, y, _format);
            y += lineHeight;
        }
        // A page break with data after it asks for another page, and a pending line forces one.
        ev.HasMorePages = _pending != null || (_line != null && !_reader.EndOfStream);
    }

    /// <summary>Resolves a <c>&lt;*STYLE-SIZE*&gt;</c> marker: <c>B</c> for bold, anything else for
    /// regular, plus a size in points, e.g. <c>&lt;*R-10*&gt;</c>.</summary>
    private Font? ResolveFont(string marker)
    {
        // Example: "<*B-12*>" becomes key "B-12", giving bold 12 pt; the key comparer makes "b-12"
        // share that font.
        var key = marker.Replace("<*", string.Empty).Replace("*>", string.Empty);
        if (_fontCache.TryGetValue(key, out var cached)) return cached;

        var parts = key.Split('-');
        // Only whole-point sizes parse, so "R-9.5" returns null.
        if (parts.Length < 2 || !int.TryParse(parts[1], out var size)) return null;

        var style = parts[0].Equals("B", StringComparison.OrdinalIgnoreCase) ? FontStyle.Bold : FontStyle.Regular;
        var font = new Font(_defaultFont.FontFamily, size, style);
        _fontCache[key] = font;
        return font;
    }

    public void Dispose()
    {
        foreach (var font in _fontCache.Values)
            font.Dispose();
        _fontCache.Clear();
        _defaultFont.Dispose();
        _format.Dispose();
        _reader.Dispose();
    }
}
