/*
 * Tracks scan progress under a lock and draws it as a rounded bar. A scanner calls Preparing and
 * Found while it counts files, then Begin for each phase, Advance for each file, and End once at
 * the end. Read takes a consistent snapshot (View), and ScanBar.ShowProgress turns it into a fill
 * width and an accessible description. Begin folds each finished phase into running totals, so a
 * single percentage spans every phase. A short phase, a Coverage mismatch or Warn makes the
 * outcome read as finished with warnings.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

// Progress shared between a (possibly background) scanner and the UI: a reference total per
// phase, file counts and elapsed time.
sealed class ScanProgress {
    readonly object gate = new object(); readonly Stopwatch clock = Stopwatch.StartNew(); string phase = "Conteggio dei file";
    /// <summary>
    /// total = -1 means no phase has begun, so the percentage is unknown. previous and previousPlan
    /// add up the files done and planned in earlier phases. later holds the announced size of the
    /// next phase.
    /// </summary>
    long found, count, total = -1, previous, previousPlan, later; TimeSpan firstResult; string outcome; bool partial, success;
    internal void Preparing(string text) { lock (gate) phase = text; }
    internal void Found() { lock (gate) found++; }
    // `following` is the size of a later phase (ClamAV, then the heuristic reading), so one
    // percentage covers both.
    internal void Begin(string text, long files, long following = 0) { lock (gate) { if (total >= 0) { if (count < total) partial = true; previous += Math.Min(count, total); previousPlan += total; } phase = text; count = 0; total = files; later = following; } }
    /// <summary>
    /// firstResult marks when the first file finished, so the time estimate leaves out startup. If
    /// more files arrive than announced, total grows so the phase never passes 100%.
    /// </summary>
    internal void Advance() { lock (gate) { count++; if (count == 1) firstResult = clock.Elapsed; if (count > total) total = count; } }
    /// <summary>
    /// Returns "" when the phase processed exactly the inventoried number of files. Any difference
    /// sets partial and returns the coverage message.
    /// </summary>
    internal string Coverage(long inventoried) {
        lock (gate) {
            if (count == inventoried) return "";
            partial = true;
            return "Copertura da verificare · file individuati: " + inventoried + ", esiti individuali ricevuti da ClamAV: " + count + ".";
        }
    }
    internal void Warn() { lock (gate) partial = true; }
    /// <summary>
    /// success needs four things: no interruption text, every earlier phase finished its plan
    /// (previous == previousPlan), at least one phase begun, and the current phase reaching its
    /// total.
    /// </summary>
    internal void End(string interrupted = null) { lock (gate) { clock.Stop(); success = interrupted == null && previous == previousPlan && total >= 0 && count >= total; outcome = interrupted ?? (!partial && success ? "Completata" : "Terminata con avvisi · consulta il rapporto"); } }
    /// <summary>
    /// 3725 s gives "1 h 2 min", 125 s gives "2 min 5 s" and 45.9 s gives "45 s", because each part
    /// is truncated.
    /// </summary>
    internal static string Duration(TimeSpan t) { return t.TotalHours >= 1 ? (long) t.TotalHours + " h " + t.Minutes + " min" : t.TotalMinutes >= 1 ? (int) t.TotalMinutes + " min " + t.Seconds + " s" : (int) t.TotalSeconds + " s"; }
    internal View Read() {
        lock (gate) {
            // Phase 1 is begun with 100 files and following 100. At 50 done, current = 50 and plan
            // = 0 + 100 + 100, which gives 25%. In phase 2 at 30 of 100, current = 130 of 200,
            // which gives 65%.
            TimeSpan elapsed = clock.Elapsed; long current = previous + Math.Min(count, Math.Max(0, total)), plan = previousPlan + Math.Max(0, total) + later;
            // The value stays capped at 99 until End reports success. It is -1 before any Begin,
            // which makes the bar animate instead.
            int percent = success ? 100 : total < 0 ? -1 : plan == 0 ? 0 : (int) Math.Min(99, Math.Floor(100.0 * current / plan));
            string head = (outcome ?? phase) + (percent < 0 ? "" : "   ·   " + percent + (outcome == null && (previousPlan > 0 || later > 0) ? "% complessivo" : "%"));
            string info = (total < 0 ? "File individuati: " + found.ToString("N0") : "File della fase: " + count.ToString("N0") + " / " + total.ToString("N0")) + "   ·   Trascorso: " + Duration(elapsed);
            if (outcome == null && total >= 0) {
                string remainLabel = later > 0 ? "Residuo fase" : "Tempo residuo"; long remaining = total - count; double learned = (elapsed - firstResult).TotalSeconds;
                // The seconds since the first result are divided by count - 1 intervals. With 11
                // done, 20 s learned and 50 remaining, that is 20 * 50 / 10 = 100 s, shown as "1
                // min 40 s". The MaxValue check keeps FromSeconds from overflowing.
                if (count >= 3 && learned >= 1 && remaining > 0) { double estimate = Math.Ceiling(learned * remaining / (count - 1)); if (estimate < TimeSpan.MaxValue.TotalSeconds - 1) info += "   ·   " + remainLabel + " stimato: circa " + Duration(TimeSpan.FromSeconds(estimate)); }
                else if (count >= total && count > 0) info += "   ·   Finalizzazione fase"; else if (total > 0) info += "   ·   " + remainLabel + ": in calcolo";
            }
            return new View { Percent = percent, Head = head, Info = info, Running = outcome == null };
        }
    }
    /// <summary>
    /// A plain snapshot that can be handed to the UI thread without holding the lock.
    /// </summary>
    internal sealed class View { internal int Percent; internal string Head; internal string Info; internal bool Running; }
}

// Percentage progress bar (-1 = unknown pace, an animated segment shows it is alive) that
// also announces its value to assistive technologies.
sealed class ScanBar : Control {
    bool running; int percent = -1;
    internal ScanBar() { DoubleBuffered = true; SetStyle(ControlStyles.ResizeRedraw, true); AccessibleRole = AccessibleRole.ProgressBar; AccessibleName = "Avanzamento scansione"; Height = 14; Margin = new Padding(0, 3, 0, 5); BackColor = Ink.Paper; }
    /// <summary>
    /// Copies the snapshot and invalidates, so the next paint uses it.
    /// </summary>
    internal void ShowProgress(ScanProgress.View view) { percent = view.Percent; running = view.Running; AccessibleDescription = view.Head + ". " + view.Info; Invalidate(); }
    protected override void OnPaint(PaintEventArgs e) {
        // Sizes below 2 pixels would give an empty or negative drawing area.
        if (Width < 2 || Height < 2) return; var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
        var area = new RectangleF(0, 0, Width - 1, Height - 1);
        using (var shape = Ink.Round(area, 12f)) using (var frame = new SolidBrush(Ink.Line)) using (var fill = new SolidBrush(Ink.Gold)) { g.FillPath(frame, shape); g.SetClip(shape);
            // A known percentage fills that share of the width. When the percentage is unknown and
            // the scan is running, a quarter-width segment loops every 3200 ms: TickCount is
            // masked to stay non-negative, and x moves from -segment to the full width, so the
            // segment slides in and out.
            if (percent >= 0) g.FillRectangle(fill, 0, 0, area.Width * percent / 100f, Height);
            else if (running) { float segment = area.Width / 4; float x = ((Environment.TickCount & int.MaxValue) % 3200) / 3200f * (area.Width + segment) - segment; g.FillRectangle(fill, x, 0, segment, Height); }
        }
    }
}
