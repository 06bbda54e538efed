/*
 * Builds a fixed-size, right-to-left window in which the user picks a game ISO, sees whether it is
 * eligible and patched, and installs or removes the patch through the engine. The buttons lead to
 * AutoFind, Check and Run. Searching, installing and removing run on background threads. Their
 * results, the engine's log messages and its progress values all come back through UI, which posts
 * to the window thread. Busy disables the action buttons for the whole of each job.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Windows.Forms;

internal class Ps2Form : Form
{
    /// <summary>
    /// Colour palette shared by the header, buttons, log and checkboxes.
    /// </summary>
    static readonly Color Navy = Color.FromArgb(11, 20, 38);
    static readonly Color Panel2 = Color.FromArgb(18, 30, 56);
    static readonly Color Gold = Color.FromArgb(222, 178, 84);
    static readonly Color Gold2 = Color.FromArgb(160, 118, 40);
    static readonly Color Txt = Color.FromArgb(225, 230, 240);
    static readonly Color Red = Color.FromArgb(150, 40, 40);
    TextBox path; RichTextBox log; ProgressBar bar;
    Button bInstall, bRemove, bBrowse, bFind;
    CheckBox cQuality, cUnlock;
    Ps2Cfg cfg; Ps2Engine eng;

    public Ps2Form()
    {
        cfg = Ps2Cfg.Load();
        // The engine may call this from a worker thread, so Log is routed through UI. An error
        // message is drawn in salmon; otherwise null selects the default text colour.
        eng = new Ps2Engine(cfg, (m, err) => UI(() => Log(m, err ? Color.Salmon : (Color?)null)));
        // The value is clamped because ProgressBar rejects values outside its default range of 0
        // to 100: p = 120 becomes 100, and p = -5 becomes 0.
        eng.Progress = p => UI(() => bar.Value = Math.Max(0, Math.Min(100, p)));

        Text = cfg.Title + " - " + cfg.Brand;
        ClientSize = new Size(760, 600);
        BackColor = Navy; ForeColor = Txt;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        // The whole form is mirrored, so the path box below turns right-to-left off to keep file
        // paths readable.
        RightToLeft = RightToLeft.Yes; RightToLeftLayout = true;
        Font = new Font("Segoe UI", 10);
        // If the icon resource is missing or invalid, the form keeps its default icon.
        try { Icon = new Icon(Ps2Cfg.Res("app.ico")); } catch { }

        Panel header = new Panel { Dock = DockStyle.Top, Height = 190, BackColor = Navy };
        header.Paint += (s, e) =>
        {
            // Paints a 3-pixel gold gradient at rows 186 to 188, just inside the 190-pixel header,
            // as wide as the form.
            using (LinearGradientBrush b = new LinearGradientBrush(new Rectangle(0, 186, Width, 3), Gold2, Gold, 0f))
                e.Graphics.FillRectangle(b, 0, 186, Width, 3);
        };
        PictureBox logo = new PictureBox { Size = new Size(150, 154), Location = new Point(18, 18), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent };
        try { logo.Image = Image.FromStream(Ps2Cfg.Res("logo.png")); } catch { }
        Label t = new Label { Text = cfg.Title, Font = new Font("Segoe UI", 24, FontStyle.Bold), ForeColor = Gold, AutoSize = true, Location = new Point(190, 34), BackColor = Color.Transparent };
        Label sub = new Label { Text = cfg.Subtitle, Font = new Font("Segoe UI", 12), ForeColor = Txt, AutoSize = true, Location = new Point(192, 88), BackColor = Color.Transparent };
        Label cred = new Label { Text = cfg.Credit, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), ForeColor = Gold, AutoSize = true, Location = new Point(192, 124), BackColor = Color.Transparent };
        header.Controls.AddRange(new Control[] { logo, t, sub, cred });

        Label lp = new Label { Text = "ملف اللعبة الأصلي (ISO):", AutoSize = true, Location = new Point(20, 208), ForeColor = Gold };
        path = new TextBox { Location = new Point(20, 234), Width = 480, BackColor = Panel2, ForeColor = Txt, BorderStyle = BorderStyle.FixedSingle, RightToLeft = RightToLeft.No };
        bBrowse = Btn("استعراض...", Panel2, Txt, new Point(512, 231), 110);
        bFind = Btn("بحث تلقائي", Panel2, Txt, new Point(630, 231), 110);
        cQuality = new CheckBox { Text = "جودة عالية HD — يُضبط المحاكي تلقائياً", Checked = true, AutoSize = true, Location = new Point(20, 272), ForeColor = Txt };
        cUnlock = new CheckBox { Text = "كل شيء متاح في اللعبة (الشخصيات والمراحل والأدوات)", Checked = true, AutoSize = true, Location = new Point(380, 272), ForeColor = Txt };
        // The unlock option appears only when its resource exists. Run also checks Visible, so the
        // hidden box, which defaults to checked, can't turn unlocking on.
        cUnlock.Visible = Ps2Cfg.Res("unlock.pnach") != null;

        bInstall = Btn("ثبّت التعريب", Gold, Navy, new Point(20, 308), 350);
        bInstall.Height = 50; bInstall.Font = new Font("Segoe UI", 14, FontStyle.Bold);
        bRemove = Btn("إزالة التعريب", Red, Color.White, new Point(390, 308), 350);
        bRemove.Height = 50; bRemove.Font = new Font("Segoe UI", 14, FontStyle.Bold);

        bar = new ProgressBar { Location = new Point(20, 370), Width = 720, Height = 10, Style = ProgressBarStyle.Continuous };
        log = new RichTextBox { Location = new Point(20, 390), Size = new Size(720, 192), BackColor = Panel2, ForeColor = Txt, BorderStyle = BorderStyle.None, ReadOnly = true, Font = new Font("Segoe UI", 10) };

        Controls.AddRange(new Control[] { header, lp, path, bBrowse, bFind, cQuality, cUnlock, bInstall, bRemove, bar, log });

        bBrowse.Click += (s, e) =>
        {
            // After a file is chosen, Check reports whether it is eligible and already patched.
            using (OpenFileDialog d = new OpenFileDialog { Filter = "ملف ISO|*.iso|كل الملفات|*.*", Title = "اختر ملف اللعبة الأصلي (" + cfg.Serial + ")" })
                if (d.ShowDialog(this) == DialogResult.OK) { path.Text = d.FileName; Check(); }
        };
        bFind.Click += (s, e) => AutoFind();
        bInstall.Click += (s, e) => Run(true);
        bRemove.Click += (s, e) => Run(false);
        // This work is done in Shown, not in the constructor, because UI drops actions until the
        // window handle exists, so search results posted earlier would be lost.
        Shown += (s, e) =>
        {
            Log("مرحباً بك في مثبت تعريب " + cfg.Brand + ".", Gold);
            foreach (string n in cfg.Notes) Log(n, Color.Orange);
            AutoFind();
        };
    }

    Button Btn(string t, Color bg, Color fg, Point p, int w)
    {
        Button b = new Button { Text = t, BackColor = bg, ForeColor = fg, FlatStyle = FlatStyle.Flat, Location = p, Width = w, Height = 30, Cursor = Cursors.Hand };
        b.FlatAppearance.BorderColor = Gold2; return b;
    }

    /// <summary>
    /// Moving the selection to the end first makes the colour apply only to the appended line. A
    /// null colour falls back to Txt.
    /// </summary>
    void Log(string s, Color? c = null) { log.SelectionStart = log.TextLength; log.SelectionColor = c ?? Txt; log.AppendText(s + "\n"); log.ScrollToCaret(); }
    /// <summary>
    /// BeginInvoke queues the action and returns at once. Without a handle, the action is silently
    /// skipped.
    /// </summary>
    void UI(Action a) { if (IsHandleCreated) BeginInvoke(a); }
    /// <summary>
    /// Only the four buttons are locked; the path box and checkboxes stay editable while a job
    /// runs.
    /// </summary>
    void Busy(bool b) { bInstall.Enabled = bRemove.Enabled = bBrowse.Enabled = bFind.Enabled = !b; }

    void AutoFind()
    {
        Log("جارٍ البحث عن ملف اللعبة (" + cfg.Serial + ") في مجلدات المحاكي والأقراص...");
        Busy(true);
        // Searching drives can be slow, so it runs off the window thread. Background threads don't
        // keep the process alive after the window closes.
        new Thread(() =>
        {
            string f = null;
            // Any exception during the search is treated the same as finding nothing.
            try { f = eng.FindIso(); } catch { }
            UI(() =>
            {
                Busy(false);
                if (f != null) { path.Text = f; Log("تم العثور على اللعبة: " + f, Color.LightGreen); Check(); }
                else Log("لم أجد ملف اللعبة تلقائياً. اضغط «استعراض» واختر ملف الـ ISO الأصلي (النسخة الأمريكية " + cfg.Serial + ").", Color.Orange);
            });
        }) { IsBackground = true }.Start();
    }

    void Check()
    {
        string f = path.Text.Trim();
        // A missing path is ignored here without a message, unlike in Run.
        if (!File.Exists(f)) return;
        // A file that isn't a candidate gets a warning and no install-status line.
        if (!eng.IsCandidate(f)) { Log("هذا الملف ليس النسخة المطلوبة. التعريب يحتاج النسخة الأمريكية " + cfg.Serial + " غير المعدّلة.", Color.Orange); return; }
        Log(eng.IsInstalled(f) ? "الحالة: التعريب مثبت (" + cfg.Out + ")." : "الحالة: التعريب غير مثبت.");
    }

    void Run(bool install)
    {
        string f = path.Text.Trim();
        if (!File.Exists(f)) { Log("اختر ملف اللعبة أولاً.", Color.Orange); return; }
        // Both the Qt and the older process names of the emulator block the job, whichever one is
        // running.
        if (Process.GetProcessesByName("pcsx2-qt").Length > 0 || Process.GetProcessesByName("pcsx2").Length > 0)
        {
            Log("أغلق محاكي PCSX2 أولاً ثم أعد المحاولة.", Color.Orange); return;
        }
        // The checkbox states are read here on the window thread, before the worker starts, so the
        // worker never touches controls.
        bool q = cQuality.Checked, u = cUnlock.Visible && cUnlock.Checked;
        Busy(true); bar.Value = 0;
        new Thread(() =>
        {
            try
            {
                // Only Install takes the quality and unlock flags. A false result from either call
                // logs a general error summary instead of success.
                bool ok = install ? eng.Install(f, q, u) : eng.Remove(f);
                UI(() => { if (ok) { Log(install ? "تم تثبيت التعريب بنجاح! شغّل «" + cfg.Out + "» من محاكي PCSX2." : "تمت إزالة التعريب.", Color.LightGreen); if (install) Log("تعريب: " + cfg.Brand, Gold); } else Log("انتهت العملية مع أخطاء، راجع الرسائل أعلاه.", Color.Salmon); });
            }
            catch (Exception ex) { UI(() => Log("خطأ: " + ex.Message + "\nملفك الأصلي لم يتضرر، أعد المحاولة.", Color.Salmon)); }
            // This runs after both a success and a caught exception, so the buttons are always
            // re-enabled.
            UI(() => Busy(false));
        }) { IsBackground = true }.Start();
    }
}
