using System.Drawing;
using System.Windows.Forms;

namespace CloudBridgeClient.Forms;

/// <summary>
/// Shared visual language for the client's own windows, so they read as one app: the
/// accent blue, the Segoe UI stack, bordered inputs, flat buttons, and a flat header/footer
/// frame with a hairline edge against the form body.
/// </summary>
internal static class Theme
{
    // Colours.
    public static readonly Color Accent = Color.FromArgb(0x00, 0x70, 0xBC);
    public static readonly Color AccentHover = Color.FromArgb(0x00, 0x61, 0xA4);
    public static readonly Color AccentPressed = Color.FromArgb(0x00, 0x52, 0x8C);
    public static readonly Color Surface = Color.White;
    public static readonly Color Chrome = Color.FromArgb(0xF7, 0xF8, 0xFA);
    public static readonly Color Border = Color.FromArgb(0xDF, 0xE3, 0xE8);
    public static readonly Color TextPrimary = Color.FromArgb(0x1C, 0x1E, 0x21);
    public static readonly Color TextSecondary = Color.FromArgb(0x6C, 0x73, 0x7C);
    public static readonly Color Success = Color.FromArgb(0x1D, 0x89, 0x48);
    public static readonly Color Danger = Color.FromArgb(0xC5, 0x30, 0x30);
    public static readonly Color Muted = Color.FromArgb(0x8A, 0x91, 0x99);
    public static readonly Color ConsoleBack = Color.FromArgb(0x1E, 0x1E, 0x1E);
    public static readonly Color ConsoleText = Color.FromArgb(0xDC, 0xDC, 0xDC);
    public static readonly Color ConsoleError = Color.FromArgb(0xF4, 0x77, 0x71);
    public static readonly Color ConsoleStamp = Color.FromArgb(0x7A, 0x7A, 0x7A);

    // Type.
    public static readonly Font Body = new("Segoe UI", 9f);
    public static readonly Font Strong = new("Segoe UI Semibold", 9f);
    public static readonly Font Title = new("Segoe UI Semibold", 13f);
    public static readonly Font Caption = new("Segoe UI", 8.25f);
    public static readonly Font Section = new("Segoe UI Semibold", 8.25f);
    public static readonly Font Mono = new("Consolas", 9f);

    /// <summary>Loads app.ico from the application folder at the given size, or null if it is missing or unreadable.</summary>
    public static Icon? TryLoadAppIcon(int size)
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "app.ico");
            // The Icon constructor picks the image closest to the requested size from the file.
            if (File.Exists(path)) return new Icon(path, size, size);
        }
        catch { }
        return null;
    }

    /// <summary>Flat primary action: solid accent blue.</summary>
    public static Button PrimaryButton(string text) =>
        new()
        {
            Text = text,
            Font = Body,
            AutoSize = false,
            Size = new Size(96, 32),
            Margin = new Padding(0),
            FlatStyle = FlatStyle.Flat,
            BackColor = Accent,
            ForeColor = Color.White,
            Cursor = Cursors.Hand,
            UseVisualStyleBackColor = false,
            FlatAppearance = { BorderSize = 0, MouseOverBackColor = AccentHover, MouseDownBackColor = AccentPressed }
        };

    /// <summary>Quiet secondary action: white with a hairline border.</summary>
    public static Button SecondaryButton(string text) =>
        new()
        {
            Text = text,
            Font = Body,
            AutoSize = false,
            Size = new Size(96, 32),
            Margin = new Padding(0),
            FlatStyle = FlatStyle.Flat,
            BackColor = Surface,
            ForeColor = TextPrimary,
            Cursor = Cursors.Hand,
            UseVisualStyleBackColor = false,
            FlatAppearance = { BorderSize = 1, BorderColor = Border, MouseOverBackColor = Chrome }
        };

    /// <summary>Upper-case grouping label for a section heading.</summary>
    public static Label SectionLabel(string text) =>
        new()
        {
            Text = text.ToUpperInvariant(),
            Font = Section,
            ForeColor = Muted,
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 6)
        };

    /// <summary>Bordered single-line text input, optionally masked.</summary>
    public static TextBox Input(int width, bool password = false) =>
        new()
        {
            Font = Body,
            Width = width,
            BorderStyle = BorderStyle.FixedSingle,
            UseSystemPasswordChar = password
        };

    /// <summary>Paints a single hairline on one edge of a control, so a white child panel
    /// sits flush against a differently coloured parent without a full border frame.</summary>
    public static void AddEdge(Control control, DockStyle edge)
    {
        control.Paint += (_, e) =>
        {
            // A new pen is made and disposed on each paint, so no GDI object outlives the handler.
            using var pen = new Pen(Border);
            var r = control.ClientRectangle;
            switch (edge)
            {
                case DockStyle.Top: e.Graphics.DrawLine(pen, 0, 0, r.Width, 0); break;
                // The bottom line sits at Height - 1 because the row at Height falls outside the
                // client area.
                case DockStyle.Bottom: e.Graphics.DrawLine(pen, 0, r.Height - 1, r.Width, r.Height - 1); break;
            }
        };
    }

    /// <summary>Flat chrome header: icon + title + subtitle, hairline against the body.</summary>
    public static Panel Header(string title, string subtitle)
    {
        var header = new Panel { Dock = DockStyle.Top, Height = 68, BackColor = Chrome, Padding = new Padding(20, 0, 20, 0) };
        // The header's hairline is on its bottom edge and the footer's on its top, so both lines
        // face the body.
        AddEdge(header, DockStyle.Bottom);

        using var icon = TryLoadAppIcon(32);
        if (icon is not null)
        {
            header.Controls.Add(new PictureBox
            {
                Image = icon.ToBitmap(),
                SizeMode = PictureBoxSizeMode.Zoom,
                Size = new Size(32, 32),
                Location = new Point(20, 18),
                BackColor = Color.Transparent
            });
        }

        // With an icon the text starts at 64 (the icon at 20 plus 32 wide plus a 12-pixel gap);
        // without one it moves back to the padding at 20.
        var x = icon is not null ? 64 : 20;
        header.Controls.Add(new Label
        {
            Text = title,
            Font = Title,
            ForeColor = TextPrimary,
            AutoSize = true,
            Location = new Point(x, 14),
            BackColor = Color.Transparent
        });
        header.Controls.Add(new Label
        {
            Text = subtitle,
            Font = Caption,
            ForeColor = TextSecondary,
            AutoSize = true,
            Location = new Point(x + 2, 40),
            BackColor = Color.Transparent
        });
        return header;
    }

    /// <summary>
    /// Flat chrome action bar. Returns the footer panel and the right-aligned flow to add
    /// buttons to; the footer carries the same hairline, now on its top edge.
    /// </summary>
    public static (Panel Footer, FlowLayoutPanel Actions) Footer()
    {
        var footer = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Chrome, Padding = new Padding(20, 14, 20, 14) };
        AddEdge(footer, DockStyle.Top);

        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = Color.Transparent
        };
        footer.Controls.Add(actions);
        return (footer, actions);
    }
}
