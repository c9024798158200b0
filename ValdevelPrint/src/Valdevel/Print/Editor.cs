/*
 * Edits one label or tag template on a copy and writes it back to the caller's template only on
 * Save. The preview draws the paper through Printer.Draw with the chosen element marked and the
 * elements in ink conflict framed red; a click selects an element, a drag moves it and the corner
 * handles resize it. The side panel switches fields on and off, formats the selected element,
 * shows it in a PropertyGrid, sets the language, custom texts and logo, and aligns elements.
 */
using System.Text.Json;

namespace Valdevel.Print;

public sealed class Editor : Form
{
    /// <summary>
    /// original is the caller's template and is written only by Save; template is the working copy
    /// that every control, drag and draw in this form reads and changes.
    /// </summary>
    private readonly Template original, template;
    private readonly PreviewPanel preview = new() { Dock = DockStyle.Fill, BackColor = Theme.Background };
    private readonly CheckedListBox fields = new() { CheckOnClick = true, Height = 170, IntegralHeight = false };
    private readonly NumericUpDown size = new() { Minimum = 4, Maximum = 96, DecimalPlaces = 1 };
    private readonly CheckBox bold = new() { Text = "Жирный", AutoSize = true }, strike = new() { Text = "Зачёркнутый", AutoSize = true };
    private readonly ComboBox alignment = new() { DropDownStyle = ComboBoxStyle.DropDownList }, rotation = new() { DropDownStyle = ComboBoxStyle.DropDownList }, language = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox custom1 = new(), custom2 = new();
    private readonly PropertyGrid grid = new() { Height = 220, PropertySort = PropertySort.NoSort };
    private static readonly string[] Alignments = ["left", "center", "right"], Languages = ["ru", "kk", "ru-kk"];
    private static readonly int[] Rotations = [0, 90, 180];
    /// <summary>
    /// Indices into template.Elements that TemplateInk reports as clashing; only Changed recomputes
    /// them, so a drag shows the old red frames until the mouse is released.
    /// </summary>
    private HashSet<int> conflicts = [];
    /// <summary>
    /// selected is -1 when nothing is chosen. handle is -1 for moving the whole element, 0, 2, 4 or
    /// 6 for a corner in ResizeBounds' numbering, and -2 after a click on empty paper, which turns
    /// off Drag and the commit on mouse up.
    /// </summary>
    private int selected = -1, handle = -1;
    /// <summary>
    /// True while the form sets controls itself, so their change events don't write back into the
    /// template or call Toggle again.
    /// </summary>
    private bool loading;
    private PointF dragStart;
    /// <summary>
    /// The selected element's frame when the mouse went down, in paper units; RectangleF.Empty
    /// means no drag is under way.
    /// </summary>
    private RectangleF dragBounds;

    public Editor(Template template, string kind)
    {
        original = template;
        // A JSON round trip gives an independent copy, so edits and Cancel leave the caller's
        // template untouched until Save.
        this.template = JsonSerializer.Deserialize<Template>(JsonSerializer.Serialize(template))!;
        Text = "Шаблон · " + (kind == "LABEL" ? "этикетка" : kind == "PROMO_TAG" ? "акционный ценник" : "ценник");
        Size = new Size(1180, 860);
        MinimumSize = new Size(980, 700);
        StartPosition = FormStartPosition.CenterParent;
        var side = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 360, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(12) };
        // Puts an optional caption above the control and gives the control a fixed width; an empty
        // caption adds only the control.
        void Add(string label, Control control, int width = 310) { if (label.Length > 0) side.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(4, 8, 4, 2) }); control.Width = width; side.Controls.Add(control); }
        // Currency gets no checkbox; a price element shows it through PriceCurrency instead, which
        // Toggle turns on for new prices.
        foreach (var field in Template.Fields.Where(f => f.Key != "currency")) fields.Items.Add(new FieldItem(field.Key, field.Value));
        Add("Реквизиты", fields);
        alignment.Items.AddRange(["По левому краю", "По центру", "По правому краю"]);
        rotation.Items.AddRange(["0°", "90°", "180°"]);
        language.Items.AddRange(["Русский", "Қазақша", "Русский и қазақша"]);
        Add("Размер шрифта, пт", size, 120);
        var styles = new FlowLayoutPanel { AutoSize = true, Controls = { bold, strike } };
        Add("", styles);
        Add("Выравнивание", alignment);
        Add("Поворот", rotation);
        var align = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Width = 320 };
        foreach (var (mode, caption) in new[] { ("bottom", "По низу"), ("middle", "По середине"), ("center", "По центру") })
            align.Controls.Add(Button(caption, (_, _) => Report(TemplateLayout.Align(this.template, Selection(), mode))));
        Add("Выровнять выбранный с соседним", align, 330);
        Add("Свойства", grid);
        Add("Язык подписей", language);
        Add("Свой текст 1", custom1);
        Add("Свой текст 2", custom2);
        var logo = new FlowLayoutPanel { AutoSize = true };
        // Choose returns null when the dialog is cancelled, and the logo is then kept; a file that
        // isn't a PNG throws, and the message is shown instead of closing the editor.
        logo.Controls.Add(Button("Логотип PNG", (_, _) => { try { var png = PrintLogo.Choose(this); if (png != null) { this.template.LogoPng = png; Changed(); } } catch (Exception ex) { MessageBox.Show(this, ex.Message, "Логотип"); } }));
        logo.Controls.Add(Button("Убрать логотип", (_, _) => { this.template.LogoPng = ""; Changed(); }));
        Add("", logo, 330);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(12, 6, 12, 6) };
        actions.Controls.Add(Button("Отмена", (_, _) => { DialogResult = DialogResult.Cancel; Close(); }));
        actions.Controls.Add(Button("Сохранить", (_, _) => Save()));
        Controls.Add(preview);
        Controls.Add(side);
        Controls.Add(actions);
        Theme.Apply(this);
        preview.BackColor = Theme.Background;

        preview.Paint += (_, e) => DrawPreview(e.Graphics);
        preview.Resize += (_, _) => preview.Invalidate();
        // Mouse positions are turned into paper units first, so the hit tests and drags work
        // whatever the zoom.
        preview.MouseDown += (_, e) => Down(ToPaper(e.Location));
        preview.MouseMove += (_, e) => { if (e.Button == MouseButtons.Left) Drag(ToPaper(e.Location)); };
        // The edit is committed only when a drag began on an element: Changed then recomputes
        // conflicts once, not on every mouse move.
        preview.MouseUp += (_, _) => { if (handle != -2 && dragBounds != RectangleF.Empty) Changed(); dragBounds = RectangleF.Empty; };
        // ItemCheck fires before the box changes state, so Toggle runs later through BeginInvoke;
        // Changed then sets every box from the elements, which unchecks a field whose placement
        // failed.
        fields.ItemCheck += (_, e) => { if (!loading) BeginInvoke(new Action(() => Toggle(((FieldItem)fields.Items[e.Index]).Key, e.NewValue == CheckState.Checked))); };
        size.ValueChanged += (_, _) => Format(el => el.FontSize = (float)size.Value);
        bold.CheckedChanged += (_, _) => Format(el => el.Bold = bold.Checked);
        strike.CheckedChanged += (_, _) => Format(el => el.Strike = strike.Checked);
        // Math.Max turns an index of -1 into the first entry instead of reading outside the array.
        alignment.SelectedIndexChanged += (_, _) => Format(el => el.Alignment = Alignments[Math.Max(0, alignment.SelectedIndex)]);
        // A rotation goes through RotateElement, which also swaps the frame's sides on a quarter
        // turn.
        rotation.SelectedIndexChanged += (_, _) => Format(el => RotateElement(el, this.template, Rotations[Math.Max(0, rotation.SelectedIndex)]));
        grid.PropertyValueChanged += (_, _) => Changed();
        language.SelectedIndexChanged += (_, _) => { if (!loading) { this.template.Language = Languages[Math.Max(0, language.SelectedIndex)]; Changed(); } };
        custom1.TextChanged += (_, _) => { if (!loading) { this.template.CustomText1 = custom1.Text; Changed(); } };
        custom2.TextChanged += (_, _) => { if (!loading) { this.template.CustomText2 = custom2.Text; Changed(); } };
        // loading stops the three handlers below from writing back the values they are being
        // given.
        loading = true;
        // A language missing from Languages gives IndexOf -1 and falls back to the first entry,
        // "ru".
        language.SelectedIndex = Math.Max(0, Array.IndexOf(Languages, this.template.EffectiveLanguage));
        custom1.Text = this.template.CustomText1;
        custom2.Text = this.template.CustomText2;
        loading = false;
        Select(this.template.Elements.Count > 0 ? 0 : -1);
        // Works out the first conflicts and the field checkboxes before the form is shown.
        Changed();
    }

    /// <summary>
    /// ToString supplies the caption that the CheckedListBox shows; Key is what elements store in
    /// Field.
    /// </summary>
    private sealed record FieldItem(string Key, string Name) { public override string ToString() => Name; }

    /// <summary>
    /// DoubleBuffered and ResizeRedraw are protected on Control, hence the subclass; together they
    /// stop flicker and redraw the whole panel on resize.
    /// </summary>
    private sealed class PreviewPanel : Panel { public PreviewPanel() { DoubleBuffered = true; ResizeRedraw = true; } }

    private static Button Button(string text, EventHandler click) { var b = new Button { Text = text, AutoSize = true }; b.Click += click; return b; }

    /// <summary>The selected element and, for alignment, the nearest other element.</summary>
    private int[] Selection()
    {
        // With nothing selected, the alignment receives an empty list.
        if (selected < 0) return [];
        var b = template.Elements[selected].Bounds(template);
        // Nearness is the sum of the horizontal and vertical distances between the frames'
        // centres: a centre 4 to the right beats one 7 below. With a single element, only the
        // selected one is returned.
        var other = Enumerable.Range(0, template.Elements.Count).Where(i => i != selected)
            .OrderBy(i => { var o = template.Elements[i].Bounds(template); return Math.Abs(o.X + o.Width / 2 - b.X - b.Width / 2) + Math.Abs(o.Y + o.Height / 2 - b.Y - b.Height / 2); })
            .Take(1);
        return [selected, .. other];
    }

    /// <summary>
    /// Pixels per paper unit, fitted to the tighter side with 20 px left around the paper and never
    /// below 0.1. A 58×40 template in an 860×700 panel gets min(820/58, 660/40) ≈ 14.1.
    /// </summary>
    private float Zoom => Math.Max(.1f, Math.Min((preview.ClientSize.Width - 40) / template.Width, (preview.ClientSize.Height - 40) / template.Height));
    /// <summary>
    /// The paper rectangle is centred in the panel, in pixels.
    /// </summary>
    private RectangleF Paper => new((preview.ClientSize.Width - template.Width * Zoom) / 2, (preview.ClientSize.Height - template.Height * Zoom) / 2, template.Width * Zoom, template.Height * Zoom);
    /// <summary>
    /// Undoes Paper and Zoom, so a pixel position becomes a point on the template.
    /// </summary>
    private PointF ToPaper(Point p) => new((p.X - Paper.X) / Zoom, (p.Y - Paper.Y) / Zoom);

    private void DrawPreview(Graphics g)
    {
        var paper = Paper;
        g.FillRectangle(Brushes.White, paper);
        g.DrawRectangle(Pens.Silver, paper.X, paper.Y, paper.Width, paper.Height);
        var state = g.Save();
        // After this translate and scale, everything below is drawn in paper units, the same units
        // Printer.Draw and the element bounds use.
        g.TranslateTransform(paper.X, paper.Y);
        g.ScaleTransform(Zoom, Zoom);
        Printer.Draw(g, template, TemplateLayout.Preview, true, selected);
        using (var red = new Pen(Color.Red, .5f))
            foreach (var i in conflicts) { var b = template.Elements[i].Bounds(template); g.DrawRectangle(red, b.X, b.Y, b.Width, b.Height); }
        if (selected >= 0)
            foreach (var corner in Corners(template.Elements[selected].Bounds(template)))
                g.FillRectangle(Brushes.Teal, corner.X - 4 / Zoom, corner.Y - 4 / Zoom, 8 / Zoom, 8 / Zoom);
        // Restores the transform so nothing drawn later on this Graphics is scaled or shifted.
        g.Restore(state);
    }

    /// <summary>The corner handles in ResizeBounds' numbering: 0 top left, 2 top right, 4 bottom right, 6 bottom left.</summary>
    private static PointF[] Corners(RectangleF b) => [new(b.Left, b.Top), new(b.Right, b.Top), new(b.Right, b.Bottom), new(b.Left, b.Bottom)];

    private void Down(PointF p)
    {
        // By default a press moves the element; a corner hit below changes that.
        handle = -1;
        if (selected >= 0)
        {
            var corners = Corners(template.Elements[selected].Bounds(template));
            for (var i = 0; i < corners.Length; i++)
                if (Math.Abs(corners[i].X - p.X) * Zoom <= 6 && Math.Abs(corners[i].Y - p.Y) * Zoom <= 6) handle = i * 2;
        }
        if (handle < 0)
        {
            // Searched from the end because later elements are drawn on top, so the visible one is
            // picked.
            var hit = Enumerable.Range(0, template.Elements.Count).Reverse().FirstOrDefault(i => template.Elements[i].Bounds(template).Contains(p), -1);
            Select(hit);
            // Nothing under the mouse: the selection is cleared and the rest of this gesture is
            // ignored.
            if (hit < 0) { handle = -2; return; }
        }
        dragStart = p;
        // selected equals hit here, or is unchanged for a corner grab, so this is the frame the
        // drag starts from.
        dragBounds = template.Elements[selected].Bounds(template);
    }

    private void Drag(PointF p)
    {
        if (selected < 0 || handle == -2 || dragBounds == RectangleF.Empty) return;
        float dx = p.X - dragStart.X, dy = p.Y - dragStart.Y;
        var b = handle >= 0 ? ResizeBounds(dragBounds, handle, dx, dy, template.Width, template.Height)
            : new RectangleF(Math.Max(0, Math.Min(template.Width - dragBounds.Width, dragBounds.X + dx)), Math.Max(0, Math.Min(template.Height - dragBounds.Height, dragBounds.Y + dy)), dragBounds.Width, dragBounds.Height);
        // Applied live on every mouse move; conflicts and the checkboxes wait for mouse up.
        TemplateLayout.SetBounds(template.Elements[selected], b);
        preview.Invalidate();
    }

    /// <summary>
    /// Moves the edges that a handle holds (0 top left, then clockwise to 7 left) by dx and dy; the
    /// other edges stay, each edge stays on the paper and the frame keeps at least 1 mm.
    /// </summary>
    public static RectangleF ResizeBounds(RectangleF bounds, int handle, float dx, float dy, float paperWidth, float paperHeight)
    {
        float left = bounds.Left, top = bounds.Top, right = bounds.Right, bottom = bounds.Bottom;
        // Each moved edge is clamped to the paper and kept at least 1 away from the opposite edge.
        // Handle 4 from (10,5)-(30,9) with dx 40 and dy -10 on 58×40 paper gives (10,5)-(58,6).
        if (handle is 0 or 6 or 7) left = Math.Max(0, Math.Min(right - 1, left + dx));
        if (handle is 2 or 3 or 4) right = Math.Min(paperWidth, Math.Max(left + 1, right + dx));
        if (handle is 0 or 1 or 2) top = Math.Max(0, Math.Min(bottom - 1, top + dy));
        if (handle is 4 or 5 or 6) bottom = Math.Min(paperHeight, Math.Max(top + 1, bottom + dy));
        return RectangleF.FromLTRB(left, top, right, bottom);
    }

    /// <summary>Turns an element; a quarter turn swaps its frame's sides and the frame is kept on the page.</summary>
    public static void RotateElement(Element e, Template t, int degrees)
    {
        var b = e.Bounds(t);
        // Reads as (old is 90) != (new is 90): sides swap only when moving into or out of 90°, so
        // 0° to 180° keeps a 20×4 frame and 0° to 90° makes it 4×20.
        if (e.EffectiveRotation == 90 != (degrees == 90)) (b.Width, b.Height) = (b.Height, b.Width);
        e.Width = Math.Min(b.Width, t.Width);
        e.Height = Math.Min(b.Height, t.Height);
        // The swapped frame is first trimmed to the page size, then shifted back onto the page.
        e.X = Math.Max(0, Math.Min(e.X, t.Width - e.Width));
        e.Y = Math.Max(0, Math.Min(e.Y, t.Height - e.Height));
        // Set last because the old rotation is read above to decide on the swap.
        e.RotationDegrees = degrees;
    }

    private void Select(int index)
    {
        selected = index;
        // loading keeps these control updates from reaching Format.
        loading = true;
        var e = index >= 0 ? template.Elements[index] : null;
        grid.SelectedObject = e;
        // With no selection the formatting controls are disabled, and Format would ignore them
        // anyway.
        foreach (Control c in new Control[] { size, bold, strike, alignment, rotation }) c.Enabled = e != null;
        if (e != null)
        {
            // Clamped to the NumericUpDown's 4–96 range, because setting Value outside Minimum and
            // Maximum throws.
            size.Value = (decimal)Math.Max(4, Math.Min(96, e.FontSize));
            bold.Checked = e.Bold;
            strike.Checked = e.Strike;
            // Unknown alignments or rotations map to index 0, left and 0°.
            alignment.SelectedIndex = Math.Max(0, Array.IndexOf(Alignments, e.Alignment));
            rotation.SelectedIndex = Math.Max(0, Array.IndexOf(Rotations, e.EffectiveRotation));
        }
        loading = false;
        preview.Invalidate();
    }

    private void Format(Action<Element> change)
    {
        // Ignores the echoes of Select filling the controls, and changes made with nothing
        // selected.
        if (loading || selected < 0) return;
        change(template.Elements[selected]);
        Changed();
    }

    private void Toggle(string field, bool on)
    {
        // Does nothing when the template already matches the requested state, including the echo
        // of Changed setting the boxes.
        if (loading || on == template.Elements.Any(e => e.Field == field)) return;
        // Unchecking removes every element of that field and clears the selection, since the index
        // might now point elsewhere.
        if (!on) { template.Elements.RemoveAll(e => e.Field == field); Select(-1); Changed(); return; }
        // New elements start at 8 pt with a size for their kind (barcode 30×8, logo 8×8, others
        // 20×4); prices show the currency.
        var element = new Element { Field = field, FontSize = 8, Width = field == "barcode" ? 30 : field == "logo" ? 8 : 20, Height = field == "barcode" ? 8 : field == "logo" ? 8 : 4, PriceCurrency = field is "price" or "oldPrice" ? true : null };
        // If Place finds no room the element is never added, and Changed unchecks the field again.
        if (!TemplateLayout.Place(template, element)) { Report("Нет свободного места для реквизита"); Changed(); return; }
        template.Elements.Add(element);
        Select(template.Elements.Count - 1);
        Changed();
    }

    private void Report(string? message) { if (message != null) MessageBox.Show(this, message, Text); Changed(); }

    /// <summary>Recomputes the ink conflicts and refreshes the field list and preview.</summary>
    private void Changed()
    {
        // Every element edit ends here, which keeps the red frames, checkboxes and PropertyGrid in
        // step with the copy.
        conflicts = TemplateInk.Conflicts(template);
        // Without loading, each SetItemChecked below would raise ItemCheck and queue a Toggle.
        loading = true;
        for (var i = 0; i < fields.Items.Count; i++) fields.SetItemChecked(i, template.Elements.Any(e => e.Field == ((FieldItem)fields.Items[i]).Key));
        loading = false;
        // Refreshes the grid so values changed by drags or the side panel show in it.
        grid.Refresh();
        preview.Invalidate();
    }

    private void Save()
    {
        // A Validate error is shown and the editor stays open, so nothing reaches the caller's
        // template.
        try { template.Validate(); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, Text); return; }
        // Checks every element's layout; a non-null result is the message to show.
        var problem = TemplateLayout.Check(template, Enumerable.Range(0, template.Elements.Count));
        if (problem != null) { Changed(); MessageBox.Show(this, problem, Text); return; }
        // Copies each public writable property of the edited copy onto the caller's object, which
        // keeps its identity for whoever holds it.
        foreach (var property in typeof(Template).GetProperties().Where(p => p.CanWrite)) property.SetValue(original, property.GetValue(template));
        DialogResult = DialogResult.OK;
        Close();
    }

    private Bitmap Snapshot()
    {
        // At least 1×1, because a Bitmap with zero width or height can't be created.
        var image = new Bitmap(Math.Max(1, preview.ClientSize.Width), Math.Max(1, preview.ClientSize.Height));
        using var g = Graphics.FromImage(image);
        g.Clear(preview.BackColor);
        DrawPreview(g);
        return image;
    }

    /// <summary>Throws unless both overlapping elements are found in conflict and drawn red.</summary>
    internal void VerifyConflictHighlight()
    {
        // Demands that every element be in conflict, as with two overlapping ones, and that the
        // cached set match a fresh computation.
        if (!TemplateInk.Conflicts(template).SetEquals(Enumerable.Range(0, template.Elements.Count)) || !conflicts.SetEquals(TemplateInk.Conflicts(template))) throw new Exception("Conflicting objects are not marked");
        using var image = Snapshot();
        var red = false;
        // Scans every pixel and stops at the first strongly red one.
        for (var y = 0; y < image.Height && !red; y += 1) for (var x = 0; x < image.Width && !red; x++) { var p = image.GetPixel(x, y); red = p.R > 200 && p.G < 80 && p.B < 80; }
        if (!red) throw new Exception("Conflict is not drawn red");
    }

    /// <summary>Throws unless the whole paper lies in the preview and the template's elements are drawn on it.</summary>
    internal void VerifyPreview()
    {
        var paper = Paper;
        // The paper must be at least 50 px wide and lie wholly inside the panel.
        if (paper.Width < 50 || paper.Left < 0 || paper.Top < 0 || paper.Right > preview.ClientSize.Width || paper.Bottom > preview.ClientSize.Height) throw new Exception("Paper does not fit the preview");
        using var image = Snapshot();
        var ink = 0;
        // Samples every second pixel, 2 px inside the paper's edge so its silver border isn't
        // counted; a red channel below 128 counts as ink.
        for (var y = (int)paper.Top + 2; y < (int)paper.Bottom - 2; y += 2) for (var x = (int)paper.Left + 2; x < (int)paper.Right - 2; x += 2) if (image.GetPixel(x, y).R < 128) ink++;
        if (ink < 20) throw new Exception("Template is not drawn in the preview");
    }
}
