using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

/// <summary>
/// The borderless window's frame (title bar, side menu) and the home page, drawn in the design
/// coordinates of layout.json ([x, y, width, height] per area) and scaled to the current size. A
/// click picks the smallest area under the pointer; "title" is the drag area.
/// </summary>
sealed class CanvasView : Control {
    internal readonly Dictionary<string, int[]> LayoutMap = App.Json().Deserialize<Dictionary<string, int[]>>(File.ReadAllText(Path.Combine(App.Folder, "layout.json"), App.Utf));
    internal Action<string> SelectItem; internal Action DragTitle;
    internal string Page, State, Definitions, LicenseText, Report; internal bool Active, Licensed;
    static readonly string[] Menu = { "home", "scans", "status", "activity", "update", "license" };
    static readonly Dictionary<string, string> Labels = new Dictionary<string, string> { { "home", "Panoramica" }, { "scans", "Scansioni" }, { "status", "Protezione" }, { "activity", "Attività" }, { "update", "Aggiornamenti" }, { "license", "Licenza" } };
    readonly Font caption = Ink.Font(10, FontStyle.Bold), item = Ink.Font(11), h1 = Ink.Font(23, FontStyle.Bold), heading = Ink.Font(13, FontStyle.Bold), state = Ink.Font(16, FontStyle.Bold), normal = Ink.Font(10.5f), button = Ink.Font(10, FontStyle.Bold);
    internal CanvasView() { Dock = DockStyle.Fill; SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true); }
    /// <summary>
    /// The detail panel is the canvas's sibling, so the parent's client size is the one that counts.
    /// </summary>
    internal Rectangle Scaled(string key) {
        int[] r = LayoutMap[key], size = LayoutMap["size"]; Size client = Parent == null ? ClientSize : Parent.ClientSize;
        double sx = (double) client.Width / size[0], sy = (double) client.Height / size[1];
        int left = (int) Math.Round(r[0] * sx), top = (int) Math.Round(r[1] * sy);
        return new Rectangle(left, top, (int) Math.Round((r[0] + r[2]) * sx) - left, (int) Math.Round((r[1] + r[3]) * sy) - top);
    }
    RectangleF Box(string key) { int[] r = LayoutMap[key]; return new RectangleF(r[0], r[1], r[2], r[3]); }
    string Hit(Point p) {
        int[] size = LayoutMap["size"]; float x = p.X * (float) size[0] / Math.Max(1, Width), y = p.Y * (float) size[1] / Math.Max(1, Height);
        string found = null; long smallest = long.MaxValue;
        foreach (KeyValuePair<string, int[]> area in LayoutMap) {
            int[] r = area.Value;
            if (area.Key == "size" || area.Key == "details" || x < r[0] || y < r[1] || x >= r[0] + r[2] || y >= r[1] + r[3] || (long) r[2] * r[3] >= smallest) continue;
            found = area.Key; smallest = (long) r[2] * r[3];
        }
        return found;
    }
    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button == MouseButtons.Left && Hit(e.Location) == "title" && DragTitle != null) DragTitle(); }
    /// <summary>
    /// A failing action shows its message and leaves the window open.
    /// </summary>
    protected override void OnMouseClick(MouseEventArgs e) {
        base.OnMouseClick(e); string key = Hit(e.Location);
        if (e.Button != MouseButtons.Left || key == null || key == "title" || SelectItem == null) return;
        try { SelectItem(key); } catch (Exception ex) { MessageBox.Show(ex.Message, App.Name, MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }
    protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); string key = Hit(e.Location); Cursor = key != null && key != "title" ? Cursors.Hand : Cursors.Default; }
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics; int[] size = LayoutMap["size"]; string page = Page ?? "Panoramica";
        g.Clear(Ink.Pale); g.ScaleTransform((float) Width / size[0], (float) Height / size[1]); g.SmoothingMode = SmoothingMode.AntiAlias;
        RectangleF title = Box("title"), details = Box("details");
        using (var navy = new SolidBrush(Ink.Navy)) using (var dark = new SolidBrush(Ink.Dark)) using (var white = new SolidBrush(Color.White)) using (var gold = new SolidBrush(Ink.Gold)) using (var glyph = new Pen(Color.White, 1.4f)) {
            g.FillRectangle(navy, title); g.FillRectangle(dark, 0, title.Bottom, details.X, size[1] - title.Bottom);
            Write(g, App.Name, caption, white, new RectangleF(title.X + 18, title.Y, title.Width / 2, title.Height));
            PointF m = Centre(Box("minimize")), x = Centre(Box("maximize")), c = Centre(Box("close"));
            g.DrawLine(glyph, m.X - 6, m.Y, m.X + 6, m.Y); g.DrawRectangle(glyph, x.X - 6, x.Y - 6, 12, 12);
            g.DrawLine(glyph, c.X - 6, c.Y - 6, c.X + 6, c.Y + 6); g.DrawLine(glyph, c.X + 6, c.Y - 6, c.X - 6, c.Y + 6);
            foreach (string key in Menu) {
                RectangleF r = Box(key);
                if (Labels[key] == page) { using (var on = Ink.Round(r, 18)) using (var fill = new SolidBrush(Color.FromArgb(41, 74, 113))) g.FillPath(fill, on); g.FillRectangle(gold, r.X, r.Y + 10, 3, r.Height - 20); }
                Write(g, Labels[key], item, white, new RectangleF(r.X + 18, r.Y, r.Width - 22, r.Height));
            }
            if (page != "Panoramica") return;
            using (var ink = new SolidBrush(Ink.Navy)) using (var text = new SolidBrush(Ink.Text)) {
                g.DrawString("Panoramica", h1, ink, details.X + 32, details.Y + 18); g.FillRectangle(gold, details.X + 35, details.Y + 66, 54, 3);
                RectangleF check = Card(g, "check", "Protezione in tempo reale", ink);
                bool on = Active && Licensed;
                using (var dot = new SolidBrush(on ? Color.FromArgb(46, 139, 87) : Ink.Gold)) g.FillEllipse(dot, check.X, check.Y + 8, 14, 14);
                Write(g, on ? "Monitor attivo" : State, state, ink, new RectangleF(check.X + 24, check.Y, check.Width - 24, 30));
                Write(g, Definitions, normal, text, new RectangleF(check.X, check.Y + 40, check.Width, 44));
                RectangleF scan = Box("scan");
                using (var shape = Ink.Round(scan, 18)) using (var fill = new LinearGradientBrush(scan, Color.FromArgb(251, 218, 147), Color.FromArgb(229, 178, 83), 90f)) using (var edge = new Pen(Ink.Gold)) { g.FillPath(fill, shape); g.DrawPath(edge, shape); }
                using (var centred = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center }) using (var label = new SolidBrush(Ink.Dark)) g.DrawString("Scansione disco", button, label, scan, centred);
                RectangleF license = Card(g, "licenseHit", "Licenza", ink);
                Write(g, LicenseText, normal, text, new RectangleF(license.X, license.Y, license.Width, license.Height - 30));
                Write(g, Licensed ? "Gestisci la licenza ›" : "Attiva la prova o la licenza ›", button, gold, new RectangleF(license.X, license.Bottom - 24, license.Width, 24));
                RectangleF report = Card(g, "reportHit", "Ultime attività", ink);
                Write(g, Report, normal, text, report);
            }
        }
    }
    static PointF Centre(RectangleF r) { return new PointF(r.X + r.Width / 2, r.Y + r.Height / 2); }
    static void Write(Graphics g, string s, Font font, Brush brush, RectangleF r) {
        using (var format = new StringFormat { LineAlignment = r.Height <= 44 ? StringAlignment.Center : StringAlignment.Near, Trimming = StringTrimming.EllipsisCharacter }) g.DrawString(s ?? "", font, brush, r, format);
    }
    /// <summary>
    /// A rounded card with a shadow, as Card paints it, and its heading; returns the room left for
    /// the content.
    /// </summary>
    RectangleF Card(Graphics g, string key, string title, Brush ink) {
        RectangleF r = Box(key);
        using (var shadow = Ink.Round(new RectangleF(r.X, r.Y + 2, r.Width, r.Height), 20)) using (var fill = new SolidBrush(Color.FromArgb(226, 233, 242))) g.FillPath(fill, shadow);
        using (var face = Ink.Round(r, 20)) using (var pen = new Pen(Ink.Line)) { g.FillPath(Brushes.White, face); g.DrawPath(pen, face); }
        g.DrawString(title, heading, ink, r.X + 20, r.Y + 16);
        return new RectangleF(r.X + 22, r.Y + 52, r.Width - 44, r.Height - 66);
    }
    protected override void Dispose(bool disposing) { if (disposing) foreach (Font f in new[] { caption, item, h1, heading, state, normal, button }) f.Dispose(); base.Dispose(disposing); }
}

/// <summary>
/// A small offer in the corner of the screen. Device offers close by themselves after a minute
/// without an answer, so one left unanswered does not hold back the later ones; the new-version
/// offer (update) stays until it is answered.
/// </summary>
sealed class ChoiceNotice : Form {
    internal ChoiceNotice(string caption, string text, string accept, string decline, bool update, Action onAccept) {
        Compose(this, caption, text, new ActionButton(accept, delegate { Close(); onAccept(); }, true), new ActionButton(decline, Close));
        if (update) return;
        var wait = new Timer { Interval = 60000 }; wait.Tick += delegate { Close(); };
        Shown += delegate { wait.Start(); }; Disposed += delegate { wait.Dispose(); };
    }
    /// <summary>
    /// Notices sit in the lower right corner of the work area, above any notice already open there.
    /// </summary>
    internal static void Compose(Form form, string caption, string text, params ActionButton[] buttons) {
        Font normal = Ink.Font(10), heading = Ink.Font(12, FontStyle.Bold);
        form.Text = App.Name; form.Font = normal; form.BackColor = Ink.Paper; form.FormBorderStyle = FormBorderStyle.FixedToolWindow;
        form.ShowInTaskbar = false; form.TopMost = true; form.StartPosition = FormStartPosition.Manual; form.AutoSize = true; form.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        var body = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(16, 12, 16, 8) };
        body.Controls.Add(new Label { AutoSize = true, Text = caption, Font = heading, ForeColor = Ink.Navy, MaximumSize = new Size(380, 0), UseMnemonic = false });
        body.Controls.Add(new Label { AutoSize = true, Text = text, ForeColor = Ink.Text, MaximumSize = new Size(380, 0), Margin = new Padding(0, 6, 0, 8), UseMnemonic = false });
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false }; row.Controls.AddRange(buttons);
        body.Controls.Add(row); form.Controls.Add(body);
        form.Load += delegate {
            Rectangle area = Screen.PrimaryScreen.WorkingArea; int bottom = area.Bottom - 12;
            foreach (Form other in Application.OpenForms) if (other != form && other.Visible && (other is ChoiceNotice || other is MailPopup)) bottom = Math.Min(bottom, other.Top - 8);
            form.Location = new Point(area.Right - form.Width - 12, Math.Max(area.Top, bottom - form.Height));
        };
        form.Disposed += delegate { normal.Dispose(); heading.Dispose(); };
    }
}

/// <summary>
/// The mail alert: the finding's title and message, until closed.
/// </summary>
sealed class MailPopup : Form {
    internal MailPopup(string title, string message) { ChoiceNotice.Compose(this, title, message, new ActionButton("Chiudi", Close, true)); }
}

/// <summary>
/// The data devices the window knows (volumes or portable devices, internal disks left out). The
/// same device listed again keeps its object, so its flags last; one that is gone is marked
/// Removed and dropped, and its return is a new arrival.
/// </summary>
sealed class AttachmentList {
    readonly List<DataDevice> known = new List<DataDevice>();
    internal IEnumerable<DataDevice> Available { get { return known.Where(d => !d.Removed).ToList(); } }
    internal void Update(List<DataDevice> devices) {
        List<DataDevice> present = devices.Where(d => !d.Internal).ToList();
        foreach (DataDevice old in known) if (!present.Any(d => Same(d, old))) old.Removed = true;
        known.RemoveAll(d => d.Removed);
        foreach (DataDevice d in present) if (!known.Any(old => Same(old, d))) known.Add(d);
    }
    static bool Same(DataDevice a, DataDevice b) { return string.Equals(a.Id, b.Id, StringComparison.OrdinalIgnoreCase) && string.Equals(a.Path, b.Path, StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// A device is offered once: handing it out marks it PromptHandled, whatever the answer.
    /// </summary>
    internal DataDevice Next() { DataDevice next = known.FirstOrDefault(d => !d.Removed && !d.PromptHandled); if (next != null) next.PromptHandled = true; return next; }
    /// <summary>
    /// Bit 0 of the mask is A:, bit 1 B:, and so on.
    /// </summary>
    internal void Unplug(int mask) {
        foreach (DataDevice d in known) {
            int letter = d.Path.Length >= 2 && d.Path[1] == ':' ? char.ToUpperInvariant(d.Path[0]) - 'A' : -1;
            if (letter >= 0 && letter < 26 && (mask >> letter & 1) != 0) d.Removed = true;
        }
    }
}

/// <summary>
/// Whether the window comes back visible when an update restarts it with --after-update. The note
/// is read once; without one the window starts in the tray, as any start after an update does.
/// </summary>
static class RestartSessions {
    static readonly string Saved = Path.Combine(App.Profile, "finestra-dopo-aggiornamento.txt");
    internal static void Remember(bool visible) { App.Save(Saved, visible ? "visibile" : "nascosta"); }
    internal static bool StartHidden() { string state = App.Read(Saved, "").Trim(); try { File.Delete(Saved); } catch (IOException) { } return state != "visibile"; }
}
