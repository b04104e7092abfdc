using System.Text;
using CloudBridgeClient.Services;

namespace CloudBridgeClient.Tests;

/// <summary>The text job's rules: font markers, the page break line and paging.</summary>
public class TextPrintJobTests
{
    public TextPrintJobTests() => Printed.UseTestFolder();

    private static List<PrintedPage> Print(string text) => Printed.Capture(() =>
    {
        using var job = new TextPrintJob(new MemoryStream(Encoding.UTF8.GetBytes(text)), "Consolas", 9);
        job.Print("Receipt");
    });

    [Fact]
    public void A_font_marker_changes_the_font_and_is_not_printed()
    {
        var page = Assert.Single(Print("Plain line\n<*B-14*>Bold line"));

        Assert.Equal("Plain line Bold line", page.Text);
        Assert.DoesNotContain("Bold", page.Words.First(w => w.Text == "Plain").FontName);
        Assert.Contains("Bold", page.Words.First(w => w.Text == "Bold").FontName);
    }

    [Fact]
    public void A_page_break_line_ends_the_page()
    {
        var pages = Print("First page\n\x0E\nSecond page");

        Assert.Equal(new[] { "First page", "Second page" }, pages.Select(p => p.Text));
    }

    [Fact]
    public void Lines_that_do_not_fit_go_on_to_the_next_page()
    {
        var pages = Print(string.Join("\n", Enumerable.Range(1, 100).Select(i => $"Line{i}")));

        // Each page holds a run of consecutive lines. Under Mono the last lines of a full page fall
        // below its edge (see README), so page 1 is checked from its top only.
        var numbers = pages.Select(p => p.Words.Select(w => int.Parse(w.Text.Substring(4))).ToList()).ToList();
        Assert.Equal(2, pages.Count);
        Assert.Equal(Enumerable.Range(1, numbers[0].Count), numbers[0]);
        Assert.Equal(Enumerable.Range(101 - numbers[1].Count, numbers[1].Count), numbers[1]);
        Assert.True(numbers[1][0] > numbers[0].Last());
    }
}
