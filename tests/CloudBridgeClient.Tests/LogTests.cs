/*
 * Checks the log window and FileLogger against a log file written into the test run's own settings
 * folder: which tail of the file the window shows, that new entries appear, and the rotation at 2
 * MiB.
 */
using CloudBridgeClient.Forms;
using CloudBridgeClient.Services;

namespace CloudBridgeClient.Tests;

/// <summary>The View log window and the log file it shows.</summary>
public class LogTests
{
    public LogTests() => Printed.UseTestFolder();

    [Fact]
    public void LogForm_shows_the_last_lines_and_follows_new_ones()
    {
        Directory.CreateDirectory(SettingsStore.Folder);
        // The file gets 600 lines. The asserts expect the window to show only the last 500:
        // entries 0101 to 0600 are present and 0100 is absent.
        File.WriteAllLines(FileLogger.LogPath, Enumerable.Range(1, 600).Select(i => $"13-12-2026 10:00:00 [INFO ] entry {i:D4}"));

        using var form = new LogForm();
        form.Show();
        var log = form.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).OfType<RichTextBox>().Single();

        Assert.Contains("entry 0600", log.Text);
        Assert.Contains("entry 0101", log.Text);
        Assert.DoesNotContain("entry 0100", log.Text);

        FileLogger.Info("live entry");
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // DoEvents pumps the message loop so the form's update can reach the box. The wait is
        // capped at 10 s.
        while (!log.Text.Contains("live entry") && clock.Elapsed < TimeSpan.FromSeconds(10))
            Application.DoEvents();
        Assert.Contains("live entry", log.Text);
        form.Close();
    }

    [Fact]
    public void The_log_rotates_once_it_passes_2_MiB()
    {
        Directory.CreateDirectory(SettingsStore.Folder);
        // The file is 2,097,153 bytes, one byte past 2 MiB. The next Info call moves it unchanged
        // to ".1" and starts a new file holding only its own line.
        File.WriteAllText(FileLogger.LogPath, new string('x', 2 * 1024 * 1024 + 1));

        FileLogger.Info("after rotation");

        Assert.Equal(2 * 1024 * 1024 + 1, new FileInfo(FileLogger.LogPath + ".1").Length);
        Assert.EndsWith("[INFO ] after rotation" + Environment.NewLine, File.ReadAllText(FileLogger.LogPath));
        Assert.Single(File.ReadAllLines(FileLogger.LogPath));
    }
}
