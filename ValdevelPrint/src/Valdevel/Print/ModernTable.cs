/*
 * The details-view list used by the print queue and the receipt history. The column named by
 * StatusColumn is drawn in a colour that follows its status text, and EmptyText is shown in the
 * middle of the list while it has no rows.
 */
namespace Valdevel.Print;

public sealed class ModernTable : ListView
{
    private readonly Label empty = new() { AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.Gray, BackColor = Color.White, Dock = DockStyle.Fill };

    public int StatusColumn { get; set; } = -1;
    public string EmptyText { get => empty.Text; set => empty.Text = value; }
    // Control.DeviceDpi, which the column widths read, is missing from Mono's Windows Forms.
    public new int DeviceDpi { get { using var g = CreateGraphics(); return (int)g.DpiX; } }

    public ModernTable()
    {
        View = View.Details;
        FullRowSelect = true;
        MultiSelect = false;
        ShowItemToolTips = true;
        OwnerDraw = true;
        Controls.Add(empty);
        empty.Click += (_, _) => Focus();
    }

    /// <summary>Ends a batch of changes and shows or hides the empty text for the new rows.</summary>
    public new void EndUpdate()
    {
        base.EndUpdate();
        empty.Visible = Items.Count == 0;
    }

    internal static Color StatusColor(string text) => text switch
    {
        "Передано принтеру" or "Чек пробит" or "Готов к печати" => Color.FromArgb(30, 120, 70),
        "Ожидает печати" or "Ожидает Webkassa" or "Получено" => Color.FromArgb(160, 103, 20),
        "Отменено" => Color.Gray,
        _ => Color.FromArgb(167, 45, 40)
    };

    protected override void OnDrawColumnHeader(DrawListViewColumnHeaderEventArgs e) => e.DrawDefault = true;

    protected override void OnDrawItem(DrawListViewItemEventArgs e)
    {
        empty.Visible = false;
        if (View != View.Details) e.DrawDefault = true;
    }

    protected override void OnDrawSubItem(DrawListViewSubItemEventArgs e)
    {
        if (e.ColumnIndex != StatusColumn) { e.DrawDefault = true; return; }
        var selected = e.Item.Selected;
        using (var back = new SolidBrush(selected ? SystemColors.Highlight : BackColor)) e.Graphics.FillRectangle(back, e.Bounds);
        TextRenderer.DrawText(e.Graphics, e.SubItem.Text, Font, e.Bounds, selected ? SystemColors.HighlightText : StatusColor(e.SubItem.Text),
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }
}
