/*
 * Builds a fixed-size dialog that edits a ClientSettings object handed in by the caller. The
 * constructor creates the input controls, arranges them through BuildLayout using Theme factories,
 * then fills them from the settings and the installed printer list. Printer check changes and the
 * Refresh link re-derive the summary caption under the list. OnSave checks company ID, API key and
 * server URL in that order and stops at the first failure. It then asks for confirmation if no
 * printer is checked, writes the values back into the same settings object, persists it, applies
 * the autostart choice and closes with DialogResult.OK.
 */
using CloudBridgeClient.Models;
using CloudBridgeClient.Services;

namespace CloudBridgeClient.Forms;

/// <summary>Settings window. All edits happen against local controls; nothing reaches <see cref="SettingsStore"/>
/// until Save is clicked, so cancelling leaves the running client untouched.</summary>
public class SettingsForm : Form
{
    // Layout metrics: labels sit in a fixed column and inputs share one left edge,
    // so the window reads as a grid instead of scattered rows.
    private const int ContentWidth = 470;
    /// <summary>
    /// Inputs start at x = LabelWidth and are ContentWidth - LabelWidth = 374 wide, so their right
    /// edge lands at 470, the same as the printer list.
    /// </summary>
    private const int LabelWidth = 96;

    /// <summary>
    /// This is the caller's own instance. OnSave mutates it in place only after validation passes,
    /// so the caller reads the new values through its reference.
    /// </summary>
    private readonly ClientSettings _settings;
    private readonly NumericUpDown _companyId;
    private readonly TextBox _apiKey;
    private readonly TextBox _hubUrl;
    private readonly CheckedListBox _printers;
    private readonly CheckBox _startWithWindows;
    private readonly Label _printerSummary;
    private readonly Label _identifier;
    /// <summary>
    /// True while LoadPrinters rebuilds the list, so the SetItemChecked calls it makes do not each
    /// queue a summary update through OnPrinterItemCheck.
    /// </summary>
    private bool _loadingPrinters;

    public SettingsForm(ClientSettings settings)
    {
        _settings = settings;
        Text = "Obsaren CloudBridge — Settings";
        Icon = Theme.TryLoadAppIcon(SystemInformation.SmallIconSize.Width);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        BackColor = Theme.Surface;
        Font = Theme.Body;
        AutoScaleMode = AutoScaleMode.Font;

        // A minimum of 0 lets an unset company ID load, and OnSave rejects 0. The int.MaxValue
        // maximum keeps the (int) cast of Value in OnSave within range.
        _companyId = new NumericUpDown
        {
            Minimum = 0,
            Maximum = int.MaxValue,
            Width = 120,
            Font = Theme.Body,
            BorderStyle = BorderStyle.FixedSingle
        };
        _apiKey = Theme.Input(ContentWidth - LabelWidth, password: true);
        _hubUrl = Theme.Input(ContentWidth - LabelWidth);
        _printers = new CheckedListBox
        {
            Width = ContentWidth,
            Height = 132,
            CheckOnClick = true,
            Font = Theme.Body,
            BorderStyle = BorderStyle.FixedSingle,
            IntegralHeight = false,
            Margin = new Padding(0)
        };
        _startWithWindows = new CheckBox
        {
            Text = "Start automatically when Windows starts",
            AutoSize = true,
            Font = Theme.Body,
            ForeColor = Theme.TextPrimary
        };
        _printerSummary = new Label { AutoSize = true, Font = Theme.Caption, ForeColor = Theme.TextSecondary };
        _identifier = new Label { AutoSize = true, Font = Theme.Caption, ForeColor = Theme.TextSecondary };

        ClientSize = new Size(518, 580);
        BuildLayout();
        // Runs before the window handle exists, after BuildLayout has attached the ItemCheck
        // handler. The handler's IsHandleCreated guard therefore skips BeginInvoke, which needs a
        // handle, and LoadPrinters refreshes the summary directly.
        LoadSettings();
    }

    /// <summary>
    /// A fixed header and footer frame a scrolling content panel that stacks the connection,
    /// printer and option sections top-down, each with its own caption.
    /// </summary>
    private void BuildLayout()
    {
        var (footer, actions) = Theme.Footer();
        var save = Theme.PrimaryButton("Save");
        // Save uses a Click handler rather than a DialogResult, so the dialog stays open when
        // validation fails or the user declines the empty-printer prompt.
        save.Click += OnSave;
        var cancel = Theme.SecondaryButton("Cancel");
        // Cancel closes the modal dialog through its DialogResult alone, with no handler, so
        // nothing is written back.
        cancel.DialogResult = DialogResult.Cancel;
        cancel.Margin = new Padding(0, 0, 8, 0);
        // The actions flow runs right to left, so Save, added first, ends up rightmost. Cancel
        // sits to its left, spaced by its 8-pixel right margin.
        actions.Controls.Add(save);
        actions.Controls.Add(cancel);
        // The session identifier is identity, not an action: it sits on the left of the
        // action bar while Save / Cancel stay on the right.
        _identifier.Location = new Point(20, 24);
        // Matches the footer's Chrome background so the label does not show as a white patch.
        _identifier.BackColor = Theme.Chrome;
        footer.Controls.Add(_identifier);

        var content = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Theme.Surface,
            Padding = new Padding(24, 20, 24, 20),
            AutoScroll = true
        };
        var flow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = false,
            BackColor = Color.Transparent
        };

        flow.Controls.Add(Theme.SectionLabel("Connection"));
        flow.Controls.Add(Field("Company ID", _companyId));
        flow.Controls.Add(Field("API key", _apiKey));
        flow.Controls.Add(Field("Server URL", _hubUrl));
        flow.Controls.Add(Hint("Address only — the client appends the hub path itself."));

        flow.Controls.Add(Spacer(18));
        var printerCaption = new Panel { Width = ContentWidth, Height = 20, Margin = new Padding(0, 0, 0, 6), BackColor = Color.Transparent };
        var printerLabel = Theme.SectionLabel("Printers");
        printerLabel.Location = new Point(0, 2);
        printerCaption.Controls.Add(printerLabel);
        var refresh = new LinkLabel
        {
            Text = "Refresh",
            Font = Theme.Caption,
            AutoSize = true,
            LinkColor = Theme.Accent,
            ActiveLinkColor = Theme.AccentPressed,
            LinkBehavior = LinkBehavior.HoverUnderline
        };
        // The rebuild takes its checks from _settings.SelectedPrinters, so any checks changed
        // since the dialog opened are reset to the saved selection.
        refresh.Click += (_, _) => LoadPrinters();
        // 470 - 52 = 418 places the link near the right end of the caption row.
        refresh.Location = new Point(ContentWidth - 52, 2);
        printerCaption.Controls.Add(refresh);
        flow.Controls.Add(printerCaption);
        flow.Controls.Add(_printers);
        _printers.ItemCheck += OnPrinterItemCheck;
        flow.Controls.Add(WrapCaption(_printerSummary, leftPad: 6));

        flow.Controls.Add(Spacer(18));
        flow.Controls.Add(Theme.SectionLabel("Options"));
        flow.Controls.Add(WrapCaption(_startWithWindows, leftPad: 2));

        content.Controls.Add(flow);
        // Content is added before the header and footer so docking lays it out last, and Fill then
        // takes only the space left between them.
        Controls.Add(content);
        Controls.Add(Theme.Header("Obsaren CloudBridge", "Cloud print client settings"));
        Controls.Add(footer);

        // Escape triggers Cancel. Enter goes through Save's Click handler and therefore through
        // validation.
        CancelButton = cancel;
        AcceptButton = save;
    }

    /// <summary>A label + input pair on one row: the label shares the grid's left edge, the
    /// input shares its right edge, so every input lines up with the printer list.</summary>
    private static Panel Field(string label, Control input)
    {
        var row = new Panel { Width = ContentWidth, Height = 30, Margin = new Padding(0, 0, 0, 8), BackColor = Color.Transparent };
        row.Controls.Add(new Label
        {
            Text = label,
            Font = Theme.Body,
            ForeColor = Theme.TextPrimary,
            AutoSize = false,
            Width = LabelWidth,
            Height = 22,
            Location = new Point(0, 4),
            TextAlign = ContentAlignment.MiddleLeft,
            BackColor = Color.Transparent
        });
        // The input sits at x = 96 and y = 2, and the label at y = 4, inside a 30-pixel row.
        input.Location = new Point(LabelWidth, 2);
        row.Controls.Add(input);
        return row;
    }

    /// <summary>A secondary line under an input, aligned with the input's left edge.</summary>
    private static Label Hint(string text) => new()
    {
        Text = text,
        Font = Theme.Caption,
        ForeColor = Theme.TextSecondary,
        AutoSize = false,
        Width = ContentWidth - LabelWidth,
        Height = 16,
        Margin = new Padding(LabelWidth, 0, 0, 0)
    };

    /// <summary>Wraps a single-line control (its intrinsic height leaves descender room) in a
    /// panel that sizes to the caption, so caption text is not clipped by the row height.</summary>
    private static Panel WrapCaption(Control inner, int leftPad)
    {
        // The extra 2 pixels keep descenders visible below the control's preferred height.
        var panel = new Panel
        {
            Width = ContentWidth,
            Height = inner.PreferredSize.Height + 2,
            Margin = new Padding(0),
            BackColor = Color.Transparent
        };
        inner.Location = new Point(leftPad, 0);
        panel.Controls.Add(inner);
        return panel;
    }

    /// <summary>
    /// A zero margin makes the height the only vertical gap this spacer adds to the flow.
    /// </summary>
    private static Panel Spacer(int height) => new()
    {
        Width = ContentWidth,
        Height = height,
        Margin = new Padding(0),
        BackColor = Color.Transparent
    };

    private void LoadSettings()
    {
        // Expects a stored CompanyId of zero or more, because NumericUpDown rejects a Value below
        // its Minimum of 0.
        _companyId.Value = _settings.CompanyId;
        // A missing key shows as an empty box, which OnSave then refuses as not a GUID.
        _apiKey.Text = SettingsStore.UnprotectApiKey(_settings) ?? string.Empty;
        _hubUrl.Text = _settings.HubUrl;
        // The checkbox reflects the live autostart state from AutostartService rather than the
        // stored StartWithWindows flag.
        _startWithWindows.Checked = AutostartService.IsEnabled();
        _identifier.Text = "Client ID  " + _settings.Identifier;
        LoadPrinters();
    }

    private void OnPrinterItemCheck(object? sender, ItemCheckEventArgs e)
    {
        if (_loadingPrinters || !IsHandleCreated) return;

        // The event fires before .NET applies the new state, so CheckedItems is read on the
        // next message-loop turn rather than here.
        BeginInvoke(new Action(UpdatePrinterSummary));
    }

    private void LoadPrinters()
    {
        _loadingPrinters = true;
        _printers.BeginUpdate();
        // The finally block guarantees EndUpdate runs and the loading flag clears even if
        // enumerating printers throws. Without it, later check events would stay suppressed.
        try
        {
            _printers.Items.Clear();
            foreach (var printer in PrintService.GetInstalledPrinters())
            {
                var index = _printers.Items.Add(printer);
                // The match ignores case, so a saved "office printer" checks an installed "Office
                // Printer".
                if (_settings.SelectedPrinters.Contains(printer, StringComparer.OrdinalIgnoreCase))
                    _printers.SetItemChecked(index, true);
            }
        }
        finally
        {
            _printers.EndUpdate();
            _loadingPrinters = false;
        }
        // Called directly because the ItemCheck handler was suppressed during the rebuild.
        UpdatePrinterSummary();
    }

    private void UpdatePrinterSummary()
    {
        var available = _printers.Items.Count;
        var selected = _printers.CheckedItems.Count;

        // An empty list always shows the Danger message, whatever the selection count.
        if (available == 0)
        {
            _printerSummary.Text = "No printers installed on this PC.";
            _printerSummary.ForeColor = Theme.Danger;
            return;
        }

        // With 5 printers and 2 checked this reads "2 of 5 selected." in secondary text. With none
        // checked it warns in Danger and still shows the 5 available.
        _printerSummary.Text = selected == 0
            ? $"None selected — this client will receive no print jobs ({available} available)."
            : $"{selected} of {available} selected.";
        _printerSummary.ForeColor = selected == 0 ? Theme.Danger : Theme.TextSecondary;
    }

    private void OnSave(object? sender, EventArgs e)
    {
        var companyId = (int)_companyId.Value;
        var apiKey = _apiKey.Text.Trim();

        if (companyId <= 0)
        {
            Warn("Enter a valid Company ID.", _companyId);
            return;
        }
        // Checks the trimmed key against any format Guid.TryParse accepts, for example with or
        // without hyphens or braces.
        if (!Guid.TryParse(apiKey, out _))
        {
            Warn("The API key must be a valid GUID.", _apiKey);
            return;
        }
        if (!Uri.TryCreate(_hubUrl.Text.Trim(), UriKind.Absolute, out var hubUri) ||
            (hubUri.Scheme != Uri.UriSchemeHttp && hubUri.Scheme != Uri.UriSchemeHttps))
        {
            Warn("Enter a valid server URL, for example https://print-hub.example", _hubUrl);
            return;
        }

        if (_printers.CheckedItems.Count == 0)
        {
            // Button2 makes No the default, so pressing Enter at this prompt declines to save.
            var answer = MessageBox.Show(this,
                "No printers are selected, so this client will not receive any print jobs.\r\n\r\n" +
                "Save anyway?",
                "Obsaren CloudBridge", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            if (answer != DialogResult.Yes)
            {
                _printers.Focus();
                return;
            }
        }

        _settings.CompanyId = companyId;
        SettingsStore.SetApiKey(_settings, apiKey);
        // Stores the trimmed text as typed, not the parsed hubUri, so no normalisation such as an
        // added trailing slash takes place.
        _settings.HubUrl = _hubUrl.Text.Trim();
        // Items were added as the printer name strings, so the Cast to string holds. The result is
        // a fresh list detached from the control.
        _settings.SelectedPrinters = _printers.CheckedItems.Cast<string>().ToList();
        _settings.StartWithWindows = _startWithWindows.Checked;

        SettingsStore.Save(_settings);
        // Applied only after the settings have been saved, using the same checkbox value stored in
        // StartWithWindows.
        AutostartService.SetEnabled(_startWithWindows.Checked);
        FileLogger.Info($"Settings saved (company {companyId}, {_settings.SelectedPrinters.Count} printer(s))");

        // Setting OK before closing lets the ShowDialog caller tell a save apart from Cancel.
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Shows a modal warning, then moves focus to the offending control so the user can correct it
    /// straight away.
    /// </summary>
    private void Warn(string message, Control focus)
    {
        MessageBox.Show(this, message, "Obsaren CloudBridge", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        focus.Focus();
    }
}
