/*
 * Holds the add-in's two WinForms dialogs and the fonts, colour and button factory they share.
 * SettingsForm fills its controls from Settings, checks the link and writes both values back on
 * save. Form4D lets a date picker, a weekly track bar and a play timer pick a date, and Render
 * hands that date to Schedule4D.Apply. Each change runs in its own Revit transaction inside one
 * TransactionGroup. The group opens when the form is built and is assimilated when the form
 * closes, so the whole session becomes one undo step. A busy flag keeps the picker and the bar in
 * step without each one firing the other's handler.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Form = System.Windows.Forms.Form;
using Color = System.Drawing.Color;
using View = Autodesk.Revit.DB.View;
using TextBox = System.Windows.Forms.TextBox;
using CheckBox = System.Windows.Forms.CheckBox;

namespace WelvoLin.Cpm
{
    /// <summary>
    /// Shared by both dialogs so fonts, text colour and button size match.
    /// </summary>
    static class Theme
    {
        public static readonly Font Body = new Font("Segoe UI", 9.5f);
        public static readonly Font Bold = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        public static readonly Color Ink = Color.FromArgb(31, 59, 87);
        /// <summary>
        /// Every button gets height 30 and a right margin of 8, which spaces buttons placed side by
        /// side in a flow row. Only the width varies, with 120 as the default.
        /// </summary>
        public static Button Btn(string text, int w = 120)
        {
            return new Button { Text = text, AutoSize = false, Width = w, Height = 30, Font = Body,
                                FlatStyle = FlatStyle.System, Margin = new Padding(0, 0, 8, 0) };
        }
    }

    /// <summary>BOQ & CPM settings: the personal MCP link and the automatic BOQ grouping option.</summary>
    public sealed class SettingsForm : Form
    {
        /// <summary>
        /// Base64 image data that is decoded into the window icon.
        /// </summary>
        private const string ICON = "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAAJbUlEQVR42s2XeXDV1RXHP/f3+70l2zMJCSEJSTCEXQVNkTUuVVBQy0gVa7XWWpepjq1T2+o4VVud2o5adTqitlOtSrE2uIylbmglIIFgAsEI2UjgZd8geUleXvLe7/e7p3+8BGOpy0z/sGfmzNy5y/mee+69556v4kukVMS8ErRSSib6tu2ry/E4npyYxNIBvMrbb1t25+rieZ0Tc0REbQFjg1LuF9m3Pm9ARBSg1LiB7VXNK/1ec73Pa5Z4LXOmZRqpCX6fAhgdi4rj6tD++rbmaMz9cCzmvqaU2gW4ImIAMnkDXyrjiwAoq2xYW1XXtiPYFZKYlv8UPa4nJKZFgl0hqapr21FW2bD2v9n84pCXlpoA27dXp+6pOfpCS8+QuJ+C2SLiiojWWstkHR93x+doV0RaeoZkT83RF7Zvr06dbPtLwbeW7Z9VVdd+aNQRERFHRBytRfTJETg5JJ/Oc0TEGXVEquraD20t2z/rC52YCNE7uw8WVTd0tDoTEdWfxlhrEcd1xXZccV09CVSL47jiOO5ENOJnE2/GHBGpbuhofWf3waL/ehwiokTEqGhsDOw9GKwfB7cn79hxXPmq4rhxRxz3hKO2IyJ7DwbrKxobAyJijF/y+CvYsgVjwwbl7qhq2LjkzII5JtgieJQCEQEUpmngOg7vVwV5typIc7ATOzKM1wSv38+UzEwWLShkzdmF5GcmAmAqNb5BLFNhL5xXMGdvdeNGpdT3SkvFBFwlIqZSyn2/snHV7ILsbXmZyY4IllKgtWAYcSN/eaOChzftJNxSQ0lKJyvzDWZOSyHRZxIODdDeO8gnoQQakxYxt+QS7rzmXNrbO8nNSiM3KxWFwjCU09YXthpbulZfuHj2eyJiWoAgohIOND2Ql5ks8bf/KfixUJjv3/M8ZR/Vc8eiAW65KJn8s2+F3DMgZSr4/KAjcPQgPXu2UrfzDSp2budHVZex44jJy7+5kvzsdBxXY6BUXmaytHWoBxB5HxBLKaXf3lW7LLcodymgRcQUwDAUXX2DXHjj47gaKp69hdNnBiC54DP3p7ljgCf/vosFc2bQLesZnHkmfSN/4zzZzJGUpdz22DscH4xw3bplaC2mYSidmz116dvldUvVyvl7LICkBM+G3KyAxB3AABiN2Vz+k6cRLZRv+jlTUpNPgNbUt/JhdTO9/cO8t7uOlq5+Kq5eQV72FD4+fCqVpy/i4Y2Pcm3aNsojY9z80DF6B8L87PpVADo3K6BaO3o3AHssEVGVh4LnWKAAQxBMw+BXG7dy8HAHNa/ffwK8uraFB//0Nu+U15IWSOLVx2/i44YOuo4NUbqtmnOKZ/GHzf9i3ydHuPi8b1N5MEBy27NcunwZDUf76OwNkTM11bBA+X3WOSKizDNXfCsnc0rg3qwpAb/rakzTUA3BHq6753meuPsqVi2bB8DuA81ce/dz1B3t5buXLOH5B6/jtKIcbMflpTc/ovxAM7aj6e0fZnAkyuL501i6dCVmQQkXL19MVX0fyxfmk5GWDKD6B0cSK/Y3vWj4fb7pXo8VIH4bFcCTL21nRs4Ubrh8OSJCZDTGnY+8QntPiMULCnj63u9QkJNOzHa5YnUxV605m0gkxnt7atEijEZt7t/4T+56eDORET9Plm4jIdbAjNwMtNYKwOuxAn6fb7ollqQlJPgUIJZpqmjMYWtZDTddUYLHimfNnfsaqQ/2cuHyBWz+3fV80tiB1sKiudNxXMUTd11Jgs/i3fJaWjuP0x8a4YrVxWRnpKAVrMk9xlVWOX7zPiSeGyQhwafEkrSTvuP6o90MDEVYW3Laib4DDR2ckuTnkZ9eTkqin7ojXdz92Gu8+fTtzJ+ZTVogkWfuu4ZFVzzE1PRkfrh+BbdsOIdEvzduIFzM4V9sYaylBn9h8WfrAeWogdHRaDzdAY3BHgLJfmYVTJ1I07R29bNm5XzmzMgC4I0PPqbn+BCX3vYkl557BgvnTGfT1gpGIqMMWAaFeZkk+r3EbAfDMFCJ2VjpOYy1TjgganQ0KspRA8ZYNNoes52hiW/hWChMeiCJ5EQfWgSlFB09ISzLpKXzODfev4k3d9QwdUqAcCTKUy+X8edXdzFnRhau1tx+zfls2rqXmO3isSxMA0zDwJM6DSfUHb9qKGK2MzQWjbZb61ad1VV5KNgscJYCcbUo04x/VoZS1B/tpm8gzGmzcqg90s17e+rIyUol2HGc+2+9jEVzp/NJYwfLFxXR1HaMzNQk8qelYTsuXo+JaAEFhscP2hl3ADUWs5vXrTqry1BKyVjU2RlzEUCfkpzAUHiUaMwBoLU7xA3rl5OWksDC2TlcvXYxiCYrI5VVS+eyaslsTEMxMBzB77V4Zds+aho7sEwDAVDxzTjhfvAmAmhHI2NRZ6dSSiyAkVG7tKMndEdhTqoxMy+DgaEInX0hTs3NYPWyuXT1DfLE5g853D7MW+XNzCuaQXt3Hy+9X8uI+GnrG6GptYbZhQWcNT+fzPQUBkeiTPVaoBQ6FsHpb8c79VQAo71nQI2M2qUAlogYCip2VTdVFOakLjmtKNc1DMPcWXWY/Ox0ojGHmx94ibq6KraXvUJ0OEKLk4Or0mne8Sx/LH+KTplJc8hPXmI3DQcSsV1N0/Fknr73elatmE+4aT/R8CAJpxa7gNHZ3VexZsW8ChExDEChlIy59n3BniEVSPbLum8uZNPWvZiGQaLfw6GWAX487QDP5b/Fq6fvpERVIcrkt3MO8+uMHazOHcOnw/w+511+mfQaj2b8A3O4g47+UUzDgF3PkLegGE9mgbT2DqlR172PeJUczwqlpWJu2KDcssr6v/r8ide8+NqH9usfHPBceVExg8MRdn/cQqbZSYrPJiYeIgSIkkayNYBSGpsAtmMSMPswtI1X2RwZSiM/L5+i/AxU9XPkn15il6z/gUecyOaS4rnXTmCqyRxg35EjKXv2tu0tKsiek5OR6IQjMSvR72HKKUmI6cO0PHhMhccQPKaglQelFIa4gCbmmjhacFzB0FHCIxFC4TEcK8np6x+2gsGWhrVnn7GksDBt+CSuMFEoikjR0a6B1okyX/53iYmIBDv7W0XkpKL0REMppUtLS02lVNPuqvoLKmvbaiM2HsAFXK0FrQWRycokjffpcZ1YF7HxVNa21Zbva7hAKdU0jqH/P4nJ10HN1Fcgp/qrktOY454gp+d/Y+auScCfS07V103P/w0CdsJEhdhP8QAAAABJRU5ErkJggg==";

        private readonly TextBox link = new TextBox { Width = 520, Font = Theme.Body };
        private readonly CheckBox auto = new CheckBox
        {
            AutoSize = true, Font = Theme.Body, MaximumSize = new Size(520, 0), Margin = new Padding(0, 14, 0, 0),
            Text = "จัดองค์ประกอบเข้าตาราง BOQ อัตโนมัติ — โครงถัก Revit → โครงถักเหล็ก · ชื่อชนิดมี truss / cellular / PEB / ผนังเมทัลชีท / โครงไม้ → ตารางนั้น (กำหนดเองทับได้เสมอ)"
        };

        public SettingsForm()
        {
            Text = "WelvoLin BOQ & CPM — ตั้งค่า"; FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false; StartPosition = FormStartPosition.CenterScreen; AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink; Padding = new Padding(14);
            // Any failure while decoding the icon is caught, and the form keeps its default icon.
            try { using (var s = new System.IO.MemoryStream(Convert.FromBase64String(ICON))) using (var b = new Bitmap(s)) Icon = Icon.FromHandle(b.GetHicon()); }
            catch (Exception) { /* embedded logo optional */ }

            var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };

            // MCP link
            panel.Controls.Add(new Label { Text = "ลิงก์ MCP ส่วนตัว", Font = Theme.Bold, ForeColor = Theme.Ink, AutoSize = true });
            panel.Controls.Add(new Label { Text = "คัดลอกจาก BOQ Studio (ถอดปริมาณด้วย AI) หรือ CPM Studio (วางแผนด้วย AI → ข้อ 1) — ลิงก์เดียวกัน · เว้นว่าง = ใช้การบันทึก/เปิดไฟล์ .json",
                Font = Theme.Body, AutoSize = true, MaximumSize = new Size(520, 0), ForeColor = Color.DimGray, Margin = new Padding(0, 2, 0, 6) });
            // Each Settings getter reads the file again, so these two lines reflect whatever is on
            // disk when the form opens.
            link.Text = Settings.Link;
            panel.Controls.Add(link);
            auto.Checked = Settings.Auto;
            panel.Controls.Add(auto);
            var row = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 12, 0, 0) };
            var save = Theme.Btn("บันทึก", 100); var cancel = Theme.Btn("ยกเลิก", 100);
            save.Click += delegate
            {
                var l = link.Text.Trim();
                if (l.Length > 0 && !l.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                { MessageBox.Show(this, "ลิงก์ต้องขึ้นต้นด้วย https://", Text); return; }
                // Each setter rewrites the whole file and reads the other value back from disk, so
                // after both lines the file holds the new link and the new flag. Setting
                // DialogResult closes the dialog when it is shown modally.
                Settings.Link = l; Settings.Auto = auto.Checked; DialogResult = DialogResult.OK;
            };
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; };
            row.Controls.Add(save); row.Controls.Add(cancel);
            panel.Controls.Add(row);
            Controls.Add(panel);
            // Enter triggers save and Escape triggers cancel.
            AcceptButton = save; CancelButton = cancel;
        }
    }

    /// <summary>4D timeline dialog: a date picker and a weekly track bar drive Schedule4D.Apply, which colours the
    /// scheduled elements by status; every change runs inside one TransactionGroup that is assimilated on close,
    /// and the "restore colours" button resets the colours.</summary>
    public sealed class Form4D : Form
    {
        /// <summary>
        /// uidoc is used to refresh the view after each transaction; doc and view are passed to
        /// every Schedule4D call.
        /// </summary>
        private readonly UIDocument uidoc;
        private readonly Document doc;
        /// <summary>
        /// The view is captured once, at construction, as the document's active view at that
        /// moment.
        /// </summary>
        private readonly View view;
        private readonly Schedule sch;
        /// <summary>
        /// This group stays open for the life of the form, and every transaction made by Run is
        /// nested inside it.
        /// </summary>
        private readonly TransactionGroup group;

        private readonly DateTimePicker date = new DateTimePicker { Format = DateTimePickerFormat.Long, Width = 220, Font = Theme.Body };
        private readonly TrackBar track = new TrackBar { Width = 520, TickStyle = TickStyle.BottomRight, SmallChange = 1, LargeChange = 4 };
        private readonly CheckBox hide = new CheckBox { Text = "ซ่อนงานที่ยังไม่เริ่ม", AutoSize = true, Font = Theme.Body, Margin = new Padding(14, 6, 0, 0) };
        private readonly Label status = new Label { AutoSize = true, Font = Theme.Body, ForeColor = Theme.Ink, Margin = new Padding(0, 8, 0, 0) };
        private readonly Button play = Theme.Btn("▶ เล่น 4D", 120);
        /// <summary>
        /// The timer fires every 700 ms, and each tick advances the bar by one week.
        /// </summary>
        private readonly Timer timer = new Timer { Interval = 700 };
        /// <summary>
        /// busy is set while code changes the date or the bar, so the handlers return early instead
        /// of rendering twice.
        /// </summary>
        private bool busy;

        public Form4D(UIDocument uidoc, Schedule sch)
        {
            this.uidoc = uidoc; doc = uidoc.Document; view = doc.ActiveView; this.sch = sch;
            Text = "WelvoLin BOQ & CPM — 4D · " + sch.Code + " " + sch.Name;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen; AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink; Padding = new Padding(14);

            var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
            // The heading shows the number of activities, the number of model elements
            // Schedule4D.Linked finds for this schedule, and the view name.
            panel.Controls.Add(new Label { Text = sch.Acts.Count + " กิจกรรม · พบชิ้นในโมเดล " + Schedule4D.Linked(doc, sch) + " ชิ้น · มุมมอง: " + view.Name,
                                           Font = Theme.Bold, ForeColor = Theme.Ink, AutoSize = true });
            var legend = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 8, 0, 4) };
            foreach (var (st, color) in new[] { (TaskState.Done, Color.FromArgb(46, 160, 90)), (TaskState.Progress, Color.FromArgb(232, 138, 60)),
                                                (TaskState.Critical, Color.FromArgb(200, 55, 45)), (TaskState.Future, Color.FromArgb(190, 198, 208)) })
            {
                legend.Controls.Add(new Label { BackColor = color, Width = 14, Height = 14, Margin = new Padding(0, 3, 4, 0) });
                legend.Controls.Add(new Label { Text = Schedule4D.LABELS[st], AutoSize = true, Font = Theme.Body, Margin = new Padding(0, 1, 14, 0) });
            }
            panel.Controls.Add(legend);

            // The picker allows dates from a week before the first date to a week after the last.
            // For example, a schedule from 1 Jan to 1 Mar 2025 allows 25 Dec 2024 to 8 Mar 2025.
            var first = sch.First.Date;
            var last = sch.Last.Date.AddDays(7);
            date.MinDate = first.AddDays(-7); date.MaxDate = last;
            var today = DateTime.Today;
            DateTime parsed;
            // A DataDate in yyyy-MM-dd form replaces today's date. If the chosen date falls
            // outside the picker range, the picker starts at the first date instead.
            if (DateTime.TryParseExact(sch.DataDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)) today = parsed;
            date.Value = (today < date.MinDate || today > date.MaxDate) ? first : today;
            track.Minimum = 0;
            // The bar has one position per week, rounded up, with at least 1. In the example, 1
            // Jan to 8 Mar is 66 days; 66 / 7 = 9.43, which rounds up to 10.
            track.Maximum = Math.Max(1, (int)Math.Ceiling((last - first).TotalDays / 7.0));
            // The position is the number of whole weeks since the first date, clamped to the bar's
            // range. A date 17 days in gives 2. A date up to a week before the start truncates
            // toward zero and gives 0.
            track.Value = Math.Min(track.Maximum, Math.Max(0, (int)((date.Value - first).TotalDays / 7.0)));

            var when = new FlowLayoutPanel { AutoSize = true };
            when.Controls.Add(new Label { Text = "ณ วันที่", AutoSize = true, Font = Theme.Body, Margin = new Padding(0, 6, 6, 0) });
            when.Controls.Add(date);
            when.Controls.Add(hide);
            panel.Controls.Add(when);
            panel.Controls.Add(new Label { Text = "เลื่อนทีละสัปดาห์ · " + first.ToString("d MMM yyyy") + " – " + sch.Last.ToString("d MMM yyyy"),
                                           AutoSize = true, Font = Theme.Body, ForeColor = Color.DimGray, Margin = new Padding(0, 10, 0, 0) });
            panel.Controls.Add(track);
            panel.Controls.Add(status);

            var row = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 12, 0, 0) };
            var reset = Theme.Btn("คืนสีเดิม", 120);
            var close = Theme.Btn("ปิด", 90);
            row.Controls.Add(play); row.Controls.Add(reset); row.Controls.Add(close);
            panel.Controls.Add(row);
            Controls.Add(panel);
            CancelButton = close;

            // Returns early while Step is setting the date. Otherwise it moves the bar to match
            // under busy, then renders once.
            date.ValueChanged += delegate { if (busy) return; busy = true;
                                            track.Value = Math.Min(track.Maximum, Math.Max(0, (int)((date.Value - first).TotalDays / 7.0))); busy = false; Render(date.Value); };
            // Bar position k maps to the first date plus 7k days; Step clamps that date to the
            // picker range.
            track.Scroll += delegate { if (!busy) Step(first.AddDays(track.Value * 7)); };
            hide.CheckedChanged += delegate { Render(date.Value); };
            play.Click += delegate
            {
                if (timer.Enabled) { timer.Stop(); play.Text = "▶ เล่น 4D"; return; }
                // Pressing play at the last position starts again from week 0.
                if (track.Value >= track.Maximum) track.Value = 0;
                play.Text = "■ หยุด"; timer.Start();
            };
            timer.Tick += delegate
            {
                // Playback stops on its own at the last position and restores the play label.
                if (track.Value >= track.Maximum) { timer.Stop(); play.Text = "▶ เล่น 4D"; return; }
                track.Value++; Step(first.AddDays(track.Value * 7));
            };
            // Stops playback, then resets the colours in a separate transaction and shows how many
            // elements were reset.
            reset.Click += delegate
            {
                timer.Stop(); play.Text = "▶ เล่น 4D";
                Run("CPM คืนสีเดิม", delegate { status.Text = "คืนสีเดิม " + Schedule4D.Reset(doc, view, sch) + " ชิ้น"; });
            };
            close.Click += delegate { Close(); };

            // Because the group starts before Shown, the first render on Shown also falls inside
            // it.
            group = new TransactionGroup(doc, "CPM 4D"); group.Start();
            Shown += delegate { Render(date.Value); };
            // On close the group is assimilated, which merges all the colouring transactions of
            // this session into one undo entry. The check skips this if the group is no longer
            // open.
            FormClosed += delegate { timer.Stop(); if (group.HasStarted()) group.Assimilate(); };
        }

        /// <summary>
        /// The date is clamped because the last week's position can lie past MaxDate; in the
        /// example, position 10 is 70 days in, which clamps to 8 Mar. busy keeps ValueChanged from
        /// rendering a second time.
        /// </summary>
        private void Step(DateTime d)
        {
            busy = true; date.Value = d < date.MinDate ? date.MinDate : (d > date.MaxDate ? date.MaxDate : d); busy = false;
            Render(date.Value);
        }

        /// <summary>
        /// Recolours the elements for date d and shows the counts in the status line. Progress and
        /// Critical together count as under way, and Critical is also listed on its own. The hide
        /// checkbox is passed to Apply with each call.
        /// </summary>
        private void Render(DateTime d)
        {
            Run("CPM 4D", delegate
            {
                var c = Schedule4D.Apply(doc, view, sch, d, hide.Checked);
                status.Text = d.ToString("d MMMM yyyy") + " · เสร็จ " + c[TaskState.Done] + " · กำลังทำ " + (c[TaskState.Progress] + c[TaskState.Critical]) +
                              " (วิกฤต " + c[TaskState.Critical] + ") · ยังไม่เริ่ม " + c[TaskState.Future] + " ชิ้น";
            });
        }

        /// <summary>
        /// Wraps the action in a named transaction, commits it and refreshes the active view. If
        /// the action throws, the commit and refresh are skipped. The error stops playback, and its
        /// message appears in the status line instead of escaping the event handler.
        /// </summary>
        private void Run(string name, Action act)
        {
            try
            {
                using (var t = new Transaction(doc, name))
                {
                    t.Start();
                    act();
                    t.Commit();
                }
                uidoc.RefreshActiveView();
            }
            catch (Exception ex) { timer.Stop(); play.Text = "▶ เล่น 4D"; status.Text = "ระบายสีไม่สำเร็จ: " + ex.Message; }
        }
    }

}
