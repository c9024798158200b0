/*
 * Shows one checkbox row per device in a vertical scrolling list and reports which are ticked.
 * Each call to SetDevices rebuilds every row and keeps a map from device id to its checkbox.
 * Unavailable devices are greyed, disabled and marked with a "!" whose tooltip names the other
 * user.
 */
using System.Linq;

namespace Valdevel.Print;

/// <summary>
/// Available false marks a device in use elsewhere, and UsedBy is the text shown in its tooltip.
/// </summary>
public sealed record DeviceChoice(int Id, string Name, bool Selected, bool Available = true, string UsedBy = "");

/// <summary>Devices in their own scroll area; selecting stays available below long lists.</summary>
public sealed class DevicePicker : FlowLayoutPanel
{
    private readonly ToolTip tip = new() { AutoPopDelay = 12000, InitialDelay = 200, ReshowDelay = 100 };
    private readonly Dictionary<int, CheckBox> checks = [];

    /// <summary>
    /// Boxes of unavailable devices never count, so those devices are never reported as selected.
    /// Availability is kept in each box's Tag, not read from Enabled, which is also false while the
    /// form is disabled, as Mono does to other forms during a modal dialog.
    /// </summary>
    public int[] SelectedIds => [.. checks.Where(p => p.Value.Checked && p.Value.Tag is true).Select(p => p.Key)];

    public DevicePicker()
    {
        Dock = DockStyle.Fill;
        FlowDirection = FlowDirection.TopDown;
        WrapContents = false;
        AutoScroll = true;
        BackColor = Color.White;
        Resize += (_, _) =>
        {
            // Rows follow the panel width minus 24 pixels but never drop below 150.
            foreach (Control c in Controls) c.Width = Math.Max(150, ClientSize.Width - 24);
        };
    }

    /// <summary>Preserve lets a status refresh keep the operator's choice for devices already shown.</summary>
    public void SetDevices(IEnumerable<DeviceChoice> devices, bool preserve = false)
    {
        // Both sets are taken before the rows are cleared, because they come from the checkboxes
        // being removed.
        var oldChoice = SelectedIds.ToHashSet();
        var render = checks.Keys.ToHashSet();
        SuspendLayout();
        // Controls.Clear only detaches the rows, so they are disposed first.
        foreach (Control c in Controls.Cast<Control>().ToArray()) c.Dispose();
        Controls.Clear();
        checks.Clear();
        foreach (var device in devices)
        {
            var row = new Panel
            {
                Height = 40,
                Width = Math.Max(150, ClientSize.Width - 24),
                Margin = new Padding(0, 0, 0, 4),
                BackColor = device.Available ? Theme.Background : Color.FromArgb(248, 248, 248),
                Padding = new Padding(10, 4, 10, 4)
            };
            var check = new CheckBox
            {
                Text = device.Name,
                Dock = DockStyle.Fill,
                Enabled = device.Available,
                Tag = device.Available,
                Checked = device.Available && (preserve && render.Contains(device.Id) ? oldChoice.Contains(device.Id) : device.Selected),
                AutoEllipsis = true
            };
            checks[device.Id] = check;
            row.Controls.Add(check);
            if (!device.Available)
            {
                var warning = new Label
                {
                    Text = "!",
                    Dock = DockStyle.Right,
                    Width = 28,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Font = new Font("Segoe UI", 14, FontStyle.Bold),
                    ForeColor = Color.FromArgb(160, 103, 20),
                    Cursor = Cursors.Help
                };
                // The label does not dispose a font it was given.
                var font = warning.Font; warning.Disposed += (_, _) => font.Dispose();
                tip.SetToolTip(warning, $"ТСД используется в другом Windows-приложении: {device.UsedBy}");
                row.Controls.Add(warning);
            }
            Controls.Add(row);
        }
        ResumeLayout();
    }

    protected override void Dispose(bool disposing)
    {
        // The shared ToolTip is owned by this panel and released with it.
        if (disposing) tip.Dispose();
        base.Dispose(disposing);
    }
}
