using System.Diagnostics;
using System.Text;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Writer;

// Jobs on one queue are told apart by the PDF they leave, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CloudBridgeClient.Tests;

/// <summary>
/// What the cups-pdf stand-in queues printed: each job lands as a PDF in the printing user's ~/PDF.
/// Settings and the log go to a folder of the test run's own, not the user's.
/// </summary>
internal static class Printed
{
    public static readonly string OutputFolder = Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "/root", "PDF");

    static Printed()
    {
        string config = Path.Combine(Path.GetTempPath(), "cloudbridge-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(config);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
    }

    /// <summary>Points settings and the log at the test run's folder (the static constructor does
    /// it); call before either is touched.</summary>
    public static void UseTestFolder() { }

    /// <summary>Runs <paramref name="print"/> and returns the pages of the one PDF it leaves.</summary>
    public static List<PrintedPage> Capture(Action print)
    {
        var before = Snapshot();
        print();
        return WaitForPdf(before);
    }

    public static HashSet<string> Snapshot() =>
        Directory.Exists(OutputFolder) ? new HashSet<string>(Directory.GetFiles(OutputFolder, "*.pdf")) : new HashSet<string>();

    /// <summary>Waits up to 60 s for a PDF that is not in <paramref name="before"/> and reads its pages.</summary>
    public static List<PrintedPage> WaitForPdf(HashSet<string> before)
    {
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed < TimeSpan.FromSeconds(60))
        {
            var fresh = Snapshot().Except(before).FirstOrDefault();
            if (fresh != null)
            {
                try
                {
                    using var document = UglyToad.PdfPig.PdfDocument.Open(fresh);
                    // In reading order: lines top down, words left to right.
                    return document.GetPages().Select(page => new PrintedPage(page.GetWords()
                        .OrderByDescending(w => Math.Round(w.BoundingBox.Bottom)).ThenBy(w => w.BoundingBox.Left)
                        .ToList())).ToList();
                }
                catch (Exception) when (clock.Elapsed < TimeSpan.FromSeconds(55))
                {
                    // cups-pdf is still writing it.
                }
            }
            Thread.Sleep(250);
        }
        throw new TimeoutException("No PDF was printed to " + OutputFolder);
    }

    /// <summary>Waits a few seconds and checks that no new PDF came.</summary>
    public static void AssertNothingPrinted(HashSet<string> before)
    {
        Thread.Sleep(3000);
        Assert.Empty(Snapshot().Except(before));
    }

    /// <summary>A one-page PDF holding <paramref name="text"/>.</summary>
    public static byte[] Pdf(string text)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(UglyToad.PdfPig.Fonts.Standard14Fonts.Standard14Font.Helvetica);
        builder.AddPage(UglyToad.PdfPig.Content.PageSize.A4).AddText(text, 12, new UglyToad.PdfPig.Core.PdfPoint(72, 720), font);
        return builder.Build();
    }

    public static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
}

/// <summary>The words of one printed page, in reading order.</summary>
internal sealed class PrintedPage(List<Word> words)
{
    public List<Word> Words { get; } = words;

    public string Text => string.Join(" ", Words.Select(w => w.Text));
}
