/*
 * Supplies the shared colours and styles the tool's controls. Apply walks a control tree
 * recursively and restyles buttons, tab pages, lists, grids, panels and text boxes. Input wraps an
 * editor in a rounded border panel, CenterRow keeps a flow row centred, and Tabs owner-draws a
 * TabControl's tab strip. WorkspaceTabs mirrors its TabPages as NavigationButtons in a separate
 * Navigation panel for the host to place. Apply skips those buttons so their own painting is kept.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Valdevel.Print;

/// <summary>Shared colours and control styling for the desktop tool.</summary>
public static class Theme
{
    public static readonly Color Blue = Color.FromArgb(16, 54, 83);
    public static readonly Color Accent = Color.FromArgb(27, 166, 160);
    public static readonly Color Background = Color.FromArgb(245, 247, 250);
    public static readonly Color Ink = Color.FromArgb(28, 41, 55);

    /// <summary>
    /// Each read builds a new Icon from the embedded resource, so callers that only need it briefly
    /// dispose it.
    /// </summary>
    public static Icon Logo => new(typeof(Theme).Assembly.GetManifestResourceStream("Valdevel.Print.Brand.ico")!);

    /// <summary>
    /// The row is undocked and auto-sized so its own size can be measured and centred. It is
    /// recentred whenever either the panel or the row changes size.
    /// </summary>
    public static Panel CenterRow(FlowLayoutPanel row, int height = 60, DockStyle dock = DockStyle.Top)
    {
        var panel = new Panel { Dock = dock, Height = height, BackColor = Color.White };
        row.Dock = DockStyle.None;
        row.AutoSize = true;
        row.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        row.WrapContents = false;
        panel.Controls.Add(row);
        panel.Resize += (_, _) => Center();
        row.SizeChanged += (_, _) => Center();
        // The offsets are clamped at 0, so a row wider than the panel sticks to the left edge. For
        // example, a 300 px row in a 400 px panel sits at x = 50.
        void Center() => row.Location = new(Math.Max(0, (panel.ClientSize.Width - row.Width) / 2),
            Math.Max(0, (panel.ClientSize.Height - row.Height) / 2));
        Center();
        return panel;
    }

    /// <summary>
    /// The editor fills a 42 px high white surface. The padding keeps it clear of the rounded
    /// border painted by InputSurface.
    /// </summary>
    public static Control Input(Control input, int width)
    {
        var surface = new InputSurface { Width = width, Height = 42,
            Margin = new(4, 0, 4, 8), Padding = new(12, 8, 12, 7) };
        if (input is TextBox text) text.BorderStyle = BorderStyle.None;
        if (input is NumericUpDown numeric) numeric.BorderStyle = BorderStyle.None;
        // A flat combo box gets a fixed 240 px drop-down list height.
        if (input is ComboBox combo) { combo.FlatStyle = FlatStyle.Flat; combo.IntegralHeight = false; combo.DropDownHeight = 240; }
        input.Dock = DockStyle.Fill;
        // The outline colour follows the editor's focus.
        input.Enter += (_, _) => surface.Invalidate(); input.Leave += (_, _) => surface.Invalidate();
        surface.Controls.Add(input);
        return surface;
    }

    private sealed class InputSurface : Panel
    {
        public InputSurface()
        {
            DoubleBuffered = true;
            BackColor = Color.White;
        }

        /// <summary>
        /// Paints a 12 px corner rounded outline, inset by 1 px on the right and bottom so the
        /// stroke stays inside the client area. The outline uses the accent colour while the panel
        /// or its editor has focus.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var path = new GraphicsPath();
            var radius = 12;
            path.AddArc(0, 0, radius, radius, 180, 90);
            path.AddArc(Width - radius - 1, 0, radius, radius, 270, 90);
            path.AddArc(Width - radius - 1, Height - radius - 1, radius, radius, 0, 90);
            path.AddArc(0, Height - radius - 1, radius, radius, 90, 90);
            path.CloseFigure();
            using var pen = new Pen(Focused || ContainsFocus ? Accent : Color.FromArgb(212, 222, 231));
            e.Graphics.DrawPath(pen, path);
        }
    }

    public static Panel Header(string title)
    {
        var header = new Panel { Dock = DockStyle.Top, Height = 80, BackColor = Blue,
            Padding = new(24, 16, 24, 16) };
        // ToBitmap produces a separate bitmap, so the icon can be disposed once the header is
        // built.
        using var icon = Logo;
        // The Fill label is added before the Left-docked picture, so docking gives the picture its
        // 48 px strip first and the label the remaining width.
        header.Controls.Add(new Label { Text = title, ForeColor = Color.White, Font = new("Segoe UI", 19, FontStyle.Bold),
            Dock = DockStyle.Fill, Padding = new(16, 4, 0, 0) });
        header.Controls.Add(new PictureBox { Image = icon.ToBitmap(), Dock = DockStyle.Left,
            Width = 48, SizeMode = PictureBoxSizeMode.Zoom });
        return header;
    }

    /// <summary>
    /// Recurses only into children that have children of their own. The case order matters: TabPage
    /// is itself a Panel, so it must be matched before the general Panel case.
    /// </summary>
    public static void Apply(Control root)
    {
        root.ForeColor = Ink;
        if (root is Form form) { form.Icon = Logo; form.BackColor = Background; form.Font = new("Segoe UI", 10F); }
        foreach (Control c in root.Controls)
        {
            // NavigationButtons paint themselves. Skipping them also skips recursion beneath them.
            if (c is WorkspaceTabs.NavigationButton) continue;
            switch (c)
            {
                case Button button:
                    button.FlatStyle = FlatStyle.Flat;
                    button.FlatAppearance.BorderSize = 0;
                    button.BackColor = button.Enabled ? Blue : Color.FromArgb(224, 230, 236);
                    button.ForeColor = button.Enabled ? Color.White : Color.Gray;
                    // The handler is removed before it is added, so calling Apply again on the
                    // same tree never attaches it twice.
                    button.EnabledChanged -= ButtonState;
                    button.EnabledChanged += ButtonState;
                    button.Cursor = Cursors.Hand;
                    button.AutoSize = false;
                    button.Height = 42;
                    button.MinimumSize = new Size(100, 42);
                    button.Font = new("Segoe UI", 10F);
                    // A button never shrinks, and it widens to its measured text plus 32 px for
                    // the horizontal padding.
                    button.Width = Math.Max(button.Width, TextRenderer.MeasureText(button.Text, button.Font).Width + 32);
                    button.Padding = new(12, 4, 12, 4);
                    button.Margin = new(4, 6, 4, 6);
                    break;
                case TabPage tab:
                    tab.UseVisualStyleBackColor = false;
                    tab.BackColor = Color.White;
                    tab.Padding = new(16);
                    break;
                case ListView list:
                    list.BorderStyle = BorderStyle.None;
                    list.BackColor = Color.White;
                    list.GridLines = false;
                    list.HideSelection = false;
                    break;
                case ListBox list:
                    list.BorderStyle = BorderStyle.None;
                    list.BackColor = Color.White;
                    list.ItemHeight = 30;
                    break;
                case PropertyGrid grid:
                    grid.ToolbarVisible = false;
                    grid.HelpVisible = false;
                    grid.BackColor = Color.White;
                    grid.ViewBackColor = Color.White;
                    grid.LineColor = Background;
                    break;
                // Panels already coloured Blue, such as headers, keep their colour. Panels tagged
                // "sidebar" get the light grey and all others white.
                case Panel panel when panel.BackColor != Blue:
                    panel.BackColor = panel.Tag as string == "sidebar"
                        ? Color.FromArgb(241, 244, 247) : Color.White;
                    break;
                case TextBox box:
                    // A text box inside an InputSurface stays borderless, because the surface
                    // draws the border.
                    box.BorderStyle = box.Parent is InputSurface ? BorderStyle.None : BorderStyle.FixedSingle;
                    break;
            }
            ApplyChildren(c);
        }
    }

    /// <summary>
    /// Keeps a button's colours in step when its Enabled state changes after Apply has run.
    /// </summary>
    private static void ButtonState(object? sender, EventArgs e)
    {
        if (sender is Button button)
        {
            button.BackColor = button.Enabled ? Blue : Color.FromArgb(224, 230, 236);
            button.ForeColor = button.Enabled ? Color.White : Color.Gray;
        }
    }

    private static void ApplyChildren(Control c) { if (c.HasChildren) Apply(c); }

    /// <summary>
    /// The tabs use a fixed 190 by 44 size and owner drawing. The selected tab gets a darker fill,
    /// bold text and a 3 px underline inset 14 px from each side.
    /// </summary>
    public static void Tabs(TabControl tabs)
    {
        tabs.DrawMode = TabDrawMode.OwnerDrawFixed;
        tabs.ItemSize = new(190, 44);
        tabs.SizeMode = TabSizeMode.Fixed;
        tabs.Padding = new(18, 10);
        var inactive = Color.FromArgb(230, 237, 243);
        var active = Color.FromArgb(201, 217, 230);
        tabs.DrawItem += (_, e) =>
        {
            var selected = e.Index == tabs.SelectedIndex;
            using var brush = new SolidBrush(selected ? active : inactive);
            e.Graphics.FillRectangle(brush, e.Bounds);
            using var font = new Font("Segoe UI", 10F, selected ? FontStyle.Bold : FontStyle.Regular);
            TextRenderer.DrawText(e.Graphics, tabs.TabPages[e.Index].Text, font, e.Bounds, Ink,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            if (selected)
            {
                using var line = new Pen(Blue, 3);
                e.Graphics.DrawLine(line, e.Bounds.Left + 14, e.Bounds.Bottom - 2, e.Bounds.Right - 14, e.Bounds.Bottom - 2);
            }
        };
        // The whole strip is repainted on a selection change so the previously selected tab loses
        // its highlight.
        tabs.SelectedIndexChanged += (_, _) => tabs.Invalidate();
    }
}

/// <summary>Tab control that shows its pages as a centred button strip or a sidebar.</summary>
public sealed class WorkspaceTabs : TabControl
{
    /// <summary>
    /// The host has to add this panel to its own layout. It holds the button row and, in sidebar
    /// mode, a brand label and icon.
    /// </summary>
    public Panel Navigation { get; } = new()
    { Dock = DockStyle.Top, Height = 64, BackColor = Color.White };
    private readonly FlowLayoutPanel row = new()
    { AutoSize = true, WrapContents = false, BackColor = Color.White };
    private readonly int buttonWidth;
    private readonly bool sidebar;

    /// <summary>
    /// Adding or removing tab pages rebuilds the buttons. Sidebar mode switches to a 212 px left
    /// column with a vertical button list below the brand area.
    /// </summary>
    public WorkspaceTabs(int buttonWidth = 190, bool sidebar = false)
    {
        this.sidebar = sidebar;
        if (sidebar)
        {
            Navigation.Dock = DockStyle.Left;
            Navigation.Width = 212;
            Navigation.Padding = new(12);
            Navigation.Tag = "sidebar";
            row.Tag = "sidebar";
            row.FlowDirection = FlowDirection.TopDown;
            row.Padding = new(0);
            var brand = new Label
            {
                Text = "VALDEVEL Печать", Font = new("Segoe UI", 14, FontStyle.Bold),
                AutoSize = false, Height = 44, Width = 154, Location = new(50, 28)
            };
            Navigation.Controls.Add(brand);
            using var logoIcon = Theme.Logo;
            Navigation.Controls.Add(new PictureBox
            { Image = logoIcon.ToBitmap(), SizeMode = PictureBoxSizeMode.Zoom,
              Size = new(28, 28), Location = new(16, 27) });
        }
        this.buttonWidth = buttonWidth;
        Navigation.Controls.Add(row);
        Navigation.Resize += (_, _) => CenterNavigation();
        row.SizeChanged += (_, _) => CenterNavigation();
        ControlAdded += (_, _) => Rebuild();
        ControlRemoved += (_, e) => Rebuild(e.Control as TabPage);
        SelectedIndexChanged += (_, _) => UpdateSelection();
    }

    /// <summary>
    /// One specific window message is answered with 1 and not passed on to the base TabControl. All
    /// other messages are handled normally.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        if (m.Msg == 0x1328) { m.Result = (IntPtr)1; return; }
        base.WndProc(ref m);
    }

    /// <summary>
    /// Selection is also refreshed here and when visibility changes, not only on index changes.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        UpdateSelection();
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        UpdateSelection();
    }

    private void CenterNavigation()
    {
        // The sidebar row sits at a fixed point below the brand label, which ends at y = 72. The
        // horizontal row is centred with a clamp at 0, 10 px from the top of the 64 px panel.
        row.Location = sidebar
            ? new(10, 100)
            : new(Math.Max(0, (Navigation.ClientSize.Width - row.Width) / 2), 10);
    }

    /// <summary>
    /// Old buttons are removed and disposed before one button is created per page. Each button's
    /// Tag holds its page. A page being removed is left out, as TabPages may still hold it while
    /// ControlRemoved runs.
    /// </summary>
    private void Rebuild(TabPage? removed = null)
    {
        row.SuspendLayout();
        while (row.Controls.Count > 0) { var old = row.Controls[0]; row.Controls.Remove(old); old.Dispose(); }
        var pages = TabPages.Cast<TabPage>().Where(page => page != removed).ToList();
        foreach (var page in pages)
        {
            var button = new NavigationButton
            { Text = page.Text, Tag = page, Sidebar = sidebar,
              Size = new(sidebar ? 192 : buttonWidth, 48),
              Margin = sidebar ? new(0, 3, 0, 3) : new(3, 0, 3, 0),
              FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
              ForeColor = Theme.Ink, AccessibleName = page.Text };
            button.FlatAppearance.BorderSize = 0;
            button.Click += (_, _) => SelectedTab = page;
            row.Controls.Add(button);
        }
        row.ResumeLayout(true);
        // A horizontal strip with a single page or none is hidden, but the sidebar is always
        // shown.
        Navigation.Visible = sidebar || pages.Count > 1;
        UpdateSelection();
        CenterNavigation();
    }

    private void UpdateSelection()
    {
        foreach (NavigationButton button in row.Controls)
        {
            // This is a reference comparison between the button's page and the selected page.
            button.Selected = button.Tag == SelectedTab;
            button.BackColor = button.Selected
                ? Color.FromArgb(201, 217, 230) : Color.FromArgb(230, 237, 243);
            button.Invalidate();
        }
    }

    internal sealed class NavigationButton : Button
    {
        public bool Selected;
        public bool Sidebar;
        // ShowFocusCues is protected in WinForms; keyboard focus still gets a line.
        protected override bool ShowFocusCues => false;

        /// <summary>
        /// The button is painted entirely here, without the base button drawing. A selected button
        /// gets a 3 px marker and a focused one a 1 px marker. The marker is a vertical line on the
        /// left in sidebar mode, otherwise an underline inset 14 px.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            using var fill = new SolidBrush(BackColor);
            e.Graphics.FillRectangle(fill, ClientRectangle);
            using var font = new Font("Segoe UI", 10, Selected ? FontStyle.Bold : FontStyle.Regular);
            TextRenderer.DrawText(e.Graphics, Text, font,
                new Rectangle(Sidebar ? 16 : 0, 0, Width - (Sidebar ? 24 : 0), Height),
                Theme.Ink,
                (Sidebar ? TextFormatFlags.LeftAndRightPadding : TextFormatFlags.HorizontalCenter)
                    | TextFormatFlags.VerticalCenter);
            if (Selected || Focused)
            {
                using var pen = new Pen(Theme.Blue, Selected ? 3 : 1);
                if (Sidebar) e.Graphics.DrawLine(pen, 2, 10, 2, Height - 10);
                else e.Graphics.DrawLine(pen, 14, Height - 2, Width - 14, Height - 2);
            }
        }
    }
}
