/*
 * Shows the tail of the client log in a read-only console box and keeps appending lines as they
 * are logged. The constructor builds the controls, loads the last lines from disk once, then
 * subscribes to FileLogger.Logged. Each logged line is marshalled to the UI thread with
 * BeginInvoke before it is appended. Refresh clears the box and reloads it from the file.
 */
using CloudBridgeClient.Services;

namespace CloudBridgeClient.Forms;

/// <summary>Modeless form showing the end of the client log file, live-tailed while open.</summary>
public class LogForm : Form
{
    /// <summary>
    /// Maximum number of lines ReadTail keeps; for a 2000-line file only the last 500 are shown.
    /// </summary>
    private const int TailLines = 500;

    private readonly RichTextBox _log;
    private readonly CheckBox _follow;

    public LogForm()
    {
        _log = new RichTextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            WordWrap = false,
            ScrollBars = RichTextBoxScrollBars.Both,
            Font = Theme.Mono,
            BackColor = Theme.ConsoleBack,
            ForeColor = Theme.ConsoleText,
            DetectUrls = false,
        };
        _follow = new CheckBox
        {
            Text = "Follow",
            Checked = true,
            AutoSize = true,
            Font = Theme.Body,
            ForeColor = Theme.TextPrimary,
            BackColor = Color.Transparent,
        };

        Text = "Obsaren CloudBridge — Log";
        Icon = Theme.TryLoadAppIcon(SystemInformation.SmallIconSize.Width);
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(880, 520);
        MinimumSize = new Size(560, 320);
        BackColor = Theme.Surface;
        Font = Theme.Body;
        AutoScaleMode = AutoScaleMode.Dpi;

        BuildLayout();
        LoadLog();

        FileLogger.Logged += OnLogged;
        // The event is reached through the type, so without unsubscribing it would keep a
        // reference to this closed form and keep calling it.
        FormClosed += (_, _) => FileLogger.Logged -= OnLogged;
    }

    private void BuildLayout()
    {
        // The footer flow lays buttons out right to left, so Close is added first to sit
        // at the far edge.
        var (footer, footerFlow) = Theme.Footer();
        var closeButton = Theme.SecondaryButton("Close");
        closeButton.Click += (_, _) => Close();
        footerFlow.Controls.Add(closeButton);

        var openButton = Theme.SecondaryButton("Open folder");
        openButton.Width = 116;
        openButton.Margin = new Padding(0, 0, 8, 0);
        openButton.Click += (_, _) => OpenLogFolder();
        footerFlow.Controls.Add(openButton);

        var refreshButton = Theme.SecondaryButton("Refresh");
        refreshButton.Margin = new Padding(0, 0, 8, 0);
        refreshButton.Click += (_, _) => LoadLog();
        footerFlow.Controls.Add(refreshButton);

        _follow.Location = new Point(20, 21);
        _follow.BackColor = Theme.Chrome;
        footer.Controls.Add(_follow);

        var logPanel = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(1),
            BackColor = Theme.ConsoleBack,
        };
        logPanel.Controls.Add(_log);

        // WinForms docks controls in reverse order of addition, so the fill panel added first is
        // sized last and takes the space left after the header and footer.
        Controls.Add(logPanel);
        Controls.Add(Theme.Header("Activity log", FileLogger.LogPath));
        Controls.Add(footer);
        CancelButton = closeButton;
    }

    private static void OpenLogFolder()
    {
        try
        {
            // Creating the folder first means the shell always has an existing folder to open,
            // even before any settings are saved.
            Directory.CreateDirectory(SettingsStore.Folder);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = SettingsStore.Folder,
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            FileLogger.Error("Failed to open log folder", ex);
        }
    }

    /// <summary>Appends a line, colouring error lines and the timestamp prefix.</summary>
    private void Append(string line)
    {
        // Captured before appending so the Select calls below index into the newly added line.
        int start = _log.TextLength;
        _log.AppendText(line + Environment.NewLine);
        if (line.Contains("[ERROR]", StringComparison.Ordinal))
        {
            // The whole error line is coloured first so that the timestamp step below can still
            // recolour its first 19 characters.
            _log.Select(start, line.Length);
            _log.SelectionColor = Theme.ConsoleError;
        }
        // Assumes a 19-character timestamp prefix such as "01-01-2000 00:00:00"; shorter lines
        // keep the default colour.
        if (line.Length >= 19)
        {
            _log.Select(start, 19);
            _log.SelectionColor = Theme.ConsoleStamp;
        }
        // Collapsing the selection at the end and resetting the colour keeps later AppendText
        // calls from inheritING the last selection colour.
        _log.Select(_log.TextLength, 0);
        _log.SelectionColor = Theme.ConsoleText;
    }

    private void OnLogged(string line)
    {
        // BeginInvoke needs a window handle, so lines logged before the handle exists or after
        // disposal are dropped here.
        if (IsDisposed || !IsHandleCreated) return;
        try
        {
            BeginInvoke(() =>
            {
                // Checked again because the form may be disposed between queuing this delegate and
                // running it.
                if (IsDisposed) return;
                Append(line);
                if (_follow.Checked) ScrollToEnd();
            });
        }
        catch
        {
            // The form is being torn down between the check and the marshal — nothing to update.
        }
    }

    private void ScrollToEnd()
    {
        _log.SelectionStart = _log.TextLength;
        _log.ScrollToCaret();
    }

    private void LoadLog()
    {
        _log.Clear();
        try
        {
            if (!File.Exists(FileLogger.LogPath))
            {
                // With the box empty, the selection colour applies to the text appended next.
                _log.SelectionColor = Theme.ConsoleStamp;
                _log.AppendText("No log entries yet.");
                return;
            }
            foreach (var line in ReadTail(FileLogger.LogPath, TailLines))
                Append(line);
            ScrollToEnd();
        }
        catch (Exception ex)
        {
            _log.SelectionColor = Theme.ConsoleError;
            _log.AppendText("Failed to read log: " + ex.Message);
        }
    }

    private static IEnumerable<string> ReadTail(string path, int lines)
    {
        // FileShare.ReadWrite lets the file be opened while the logger may still hold it open for
        // writing.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(stream);
        var buffer = new Queue<string>(lines);
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            // The queue works as a sliding window: once it holds the requested count, the oldest
            // line is dropped before each new one, so a 3-line file returns all 3 lines and an
            // empty file returns none.
            if (buffer.Count == lines) buffer.Dequeue();
            buffer.Enqueue(line);
        }
        return buffer;
    }
}
