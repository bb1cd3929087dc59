/*
 * Revit commands that export the open model to CPM Studio or BOQ Studio, colour the active view by
 * a 4D schedule, undo that colouring, open BOQ forms, and show the about and settings dialogs.
 * Sending first collects the model into a BimModel. The result then goes out either as an MCP call
 * or as a UTF-8 JSON file, and a failed call falls back to saving a file. Schedule.Current is
 * shared across commands for the session: Cmd4D sets it, and CmdReset needs it already set. All
 * user prompts go through the Box helpers, so every dialog shares one title.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using TaskDialog = Autodesk.Revit.UI.TaskDialog;

namespace WelvoLin.Cpm
{
    internal static class Box
    {
        public const string TITLE = "WelvoLin BOQ & CPM";

        public static void Info(string text) { TaskDialog.Show(TITLE, text); }

        /// <summary>
        /// Shows Cancel plus one or two command links and returns 1 or 2 for the chosen link, or 0
        /// for Cancel or closing the dialog; with opt2 null only 1 or 0 can come back.
        /// </summary>
        public static int Ask(string main, string body, string opt1, string opt2)
        {
            TaskDialog dlg = new TaskDialog(TITLE) { MainInstruction = main, MainContent = body, CommonButtons = TaskDialogCommonButtons.Cancel };
            dlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, opt1);
            if (opt2 != null) dlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, opt2);
            switch (dlg.Show())
            {
                case TaskDialogResult.CommandLink2: return 2;
                case TaskDialogResult.CommandLink1: return 1;
                default: return 0;
            }
        }

        /// <summary>
        /// Replaces every character the OS forbids in file names with '-', so on Windows "Tower
        /// A/B" becomes "Tower A-B".
        /// </summary>
        public static string Safe(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '-');
            return name;
        }
    }

    /// <summary>
    /// Shared send flow for both studios; subclasses only supply the target key and the texts shown
    /// to the user.
    /// </summary>
    public abstract class SendBase : IExternalCommand
    {
        protected abstract string Target { get; }
        protected abstract string App { get; }
        protected abstract string Inbox { get; }
        protected abstract string ImportPath { get; }

        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // ActiveUIDocument is null when no project is open, so the command stops before
            // collecting anything.
            Document doc = data.Application.ActiveUIDocument?.Document;
            if (doc == null) { Box.Info("เปิดโมเดลก่อน"); return Result.Failed; }

            // An empty group list means nothing recognisable was found, and sending is refused.
            BimModel bm = BimExport.Collect(doc, data.Application.Application.VersionNumber);
            if (bm.Groups.Count == 0)
            { Box.Info("ไม่พบองค์ประกอบในโมเดล (เสา คาน พื้น ผนัง ฐานราก ประตู หน้าต่าง หลังคา ระบบ ฯลฯ)"); return Result.Failed; }

            // Link 1 means MCP and link 2 means a JSON file; link 1's text changes when MCP is not
            // yet configured, but it stays selectable.
            int how = Box.Ask("ส่งโมเดลไป " + App, bm.Summary,
                Mcp.Ready ? "ส่งผ่านลิงก์ MCP ส่วนตัว\nขึ้นในกล่อง \"" + Inbox + "\" ของ " + App : "ส่งผ่านลิงก์ MCP (ยังไม่ได้ตั้งลิงก์ — ตั้งค่าก่อน)",
                "บันทึกเป็นไฟล์ .json\nนำเข้าเองใน " + App + " → " + ImportPath);

            if (how == 1)
            {
                // When MCP is not configured, the settings form opens first, and cancelling it
                // ends the command without trying the file route.
                if (!Mcp.Ready) using (SettingsForm f = new SettingsForm()) if (f.ShowDialog() != DialogResult.OK) return Result.Failed;
                // The server's reply text is shown as is; any exception switches how to 2, so the
                // code below offers a file save instead.
                try { Box.Info(Mcp.Call("submit_bim_model", BimExport.ToJson(bm, Target))); return Result.Succeeded; }
                catch (Exception ex) { Box.Info("ส่งไม่สำเร็จ: " + ex.Message + "\n\nบันทึกเป็นไฟล์แทน"); how = 2; }
            }
            // Only a Cancel (0) reaches this return, since link 1 either succeeded or was turned
            // into 2.
            if (how != 2) return Result.Failed;
            // The default name joins the safe model name and the upper-cased target, e.g. model
            // "Tower" sent to CPM gives "Tower - CPM.json".
            using (var dlg = new SaveFileDialog { Title = "บันทึกโมเดลสำหรับ " + App, Filter = "JSON (*.json)|*.json",
                                                 FileName = Box.Safe(bm.Name) + " - " + Target.ToUpperInvariant() + ".json" })
            {
                if (dlg.ShowDialog() != DialogResult.OK) return Result.Failed;
                // UTF8Encoding(false) writes no byte-order mark; the JSON is built again here
                // rather than reused from the MCP attempt.
                File.WriteAllText(dlg.FileName, BimExport.ToJson(bm, Target), new UTF8Encoding(false));
                Box.Info("บันทึกแล้ว: " + dlg.FileName + "\nเปิด " + App + " → " + ImportPath);
                return Result.Succeeded;
            }
        }
    }

    // ------------------------------------------------------------ ส่งโมเดลไปวางแผน (CPM Studio)
    [Transaction(TransactionMode.ReadOnly)]
    public class CmdSend : SendBase
    {
        /// <summary>
        /// "cpm" is passed to BimExport.ToJson and also appears in the default file name.
        /// </summary>
        protected override string Target { get { return "cpm"; } }
        protected override string App { get { return "CPM Studio"; } }
        protected override string Inbox { get { return "แผนจาก AI รอนำเข้า"; } }
        protected override string ImportPath { get { return "วางแผนด้วย AI → นำเข้าไฟล์โมเดล (.json)"; } }
    }

    // ------------------------------------------------------------ ส่งโมเดลไป BOQ Studio
    [Transaction(TransactionMode.ReadOnly)]
    public class CmdSendBoq : SendBase
    {
        /// <summary>
        /// "boq" selects the BOQ form of the export JSON and names the saved file.
        /// </summary>
        protected override string Target { get { return "boq"; } }
        protected override string App { get { return "BOQ Studio"; } }
        protected override string Inbox { get { return "รายการจาก AI รอนำเข้า"; } }
        protected override string ImportPath { get { return "แบบก่อสร้าง → ถอดปริมาณด้วย AI → นำเข้าไฟล์โมเดล (.json)"; } }
    }

    // ------------------------------------------------------------ โชว์แผน (4D)
    [Transaction(TransactionMode.Manual)]
    public class Cmd4D : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            UIDocument uiDoc = data.Application.ActiveUIDocument;
            if (uiDoc == null) { Box.Info("เปิดโมเดลก่อน"); return Result.Failed; }
            // Views whose graphics are controlled by a template reject overrides, so this check
            // runs before any schedule is loaded.
            if (!uiDoc.Document.ActiveView.AreGraphicsOverridesAllowed())
            { Box.Info("มุมมองนี้ระบายสีไม่ได้ — เปิดมุมมอง 3D (หรือแปลน) ที่ไม่ได้ใช้ View Template คุม Visibility/Graphics แล้วลองใหม่"); return Result.Failed; }

            // With no schedule loaded, Ask is skipped by short-circuit and Load runs; otherwise 1
            // or Cancel (0) keep the loaded schedule and only 2 reloads.
            if (Schedule.Current == null || Box.Ask("ตารางงาน 4D", "โหลดไว้แล้ว: " + Schedule.Current.Code + " " + Schedule.Current.Name + " · " + Schedule.Current.Acts.Count + " กิจกรรม",
                "ใช้ตารางงานที่โหลดไว้", "ดึงตารางงานใหม่") == 2)
            {
                // Current is replaced only after a successful parse, so a failed reload leaves the
                // earlier schedule in place.
                Schedule s = Load(); if (s == null) return Result.Failed; Schedule.Current = s;
            }
            // Zero linked elements means the schedule's ids do not match this model, so colouring
            // would change nothing.
            if (Schedule4D.Linked(uiDoc.Document, Schedule.Current) == 0)
            { Box.Info("ไม่พบองค์ประกอบของตารางงานนี้ในโมเดลที่เปิดอยู่ — ตารางงานต้องมาจากแผนที่สร้างจากโมเดลนี้ (ส่งโมเดล → นำเข้าใน CPM Studio → ส่งตารางงาน)"); return Result.Failed; }

            // Manual transaction mode lets the modal form open its own transactions while it
            // recolours the view.
            using (Form4D form = new Form4D(uiDoc, Schedule.Current)) form.ShowDialog();
            return Result.Succeeded;
        }

        /// <summary>
        /// Returns null on Cancel, on a declined settings form, or on any error from the MCP call,
        /// file read or Schedule.Parse; errors are reported here, so callers only check for null.
        /// </summary>
        private static Schedule Load()
        {
            int how = Box.Ask("ดึงตารางงานจาก CPM Studio", "ในโครงการ CPM Studio กด \"ส่งตารางงานไปยัง SketchUp / Revit\" ก่อน",
                Mcp.Ready ? "ดึงผ่านลิงก์ MCP ส่วนตัว (ตารางงานล่าสุด)" : "ดึงผ่านลิงก์ MCP (ยังไม่ได้ตั้งลิงก์ — ตั้งค่าก่อน)",
                "เปิดไฟล์ .json ที่ดาวน์โหลดจาก CPM Studio");
            string json = null;
            try
            {
                if (how == 1)
                {
                    if (!Mcp.Ready) using (SettingsForm f = new SettingsForm()) if (f.ShowDialog() != DialogResult.OK) return null;
                    // "{}" passes no arguments, so the server returns its latest schedule.
                    json = Mcp.Call("get_bim_schedule", "{}");
                }
                else if (how == 2)
                {
                    using (var dlg = new OpenFileDialog { Title = "เปิดตารางงาน 4D จาก CPM Studio", Filter = "JSON (*.json)|*.json" })
                    {
                        if (dlg.ShowDialog() != DialogResult.OK) return null;
                        json = File.ReadAllText(dlg.FileName, Encoding.UTF8);
                    }
                }
                else return null;
                return Schedule.Parse(json);
            }
            catch (Exception ex) { Box.Info("อ่านตารางงานไม่ได้: " + ex.Message); return null; }
        }
    }

    // ------------------------------------------------------------ คืนสีเดิม (4D)
    [Transaction(TransactionMode.Manual)]
    public class CmdReset : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            UIDocument uiDoc = data.Application.ActiveUIDocument;
            // Without Schedule.Current there is no record of which elements were coloured, so
            // nothing can be restored.
            if (uiDoc == null || Schedule.Current == null) { Box.Info("ยังไม่ได้ระบายสี 4D ในรอบนี้"); return Result.Failed; }
            Document doc = uiDoc.Document;
            // Reset changes element overrides, which must happen inside an open transaction; n is
            // the number of elements restored in the active view.
            using (Transaction tx = new Transaction(doc, "CPM คืนสีเดิม"))
            {
                tx.Start();
                int n = Schedule4D.Reset(doc, doc.ActiveView, Schedule.Current);
                tx.Commit();
                Box.Info("คืนสีเดิม " + n + " ชิ้นในมุมมอง " + doc.ActiveView.Name);
            }
            return Result.Succeeded;
        }
    }

    // ------------------------------------------------------------ ถอดปริมาณ (BOQ)
    [Transaction(TransactionMode.Manual)]
    public class CmdBoq : IExternalCommand
    {
        /// <summary>
        /// false opens BoqForm in its detailed mode; CmdBoqSum overrides this to true for the
        /// summary mode.
        /// </summary>
        protected virtual bool Summary { get { return false; } }

        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            UIDocument uiDoc = data.Application.ActiveUIDocument;
            if (uiDoc == null) { Box.Info("เปิดโมเดลก่อน"); return Result.Failed; }
            // Family documents are rejected before the form is built.
            if (uiDoc.Document.IsFamilyDocument) { Box.Info("ใช้กับโมเดลโครงการ (.rvt) — ไม่ใช่ไฟล์แฟมิลี"); return Result.Failed; }

            using (BoqForm form = new BoqForm(uiDoc, Summary)) form.ShowDialog();
            return Result.Succeeded;
        }
    }
    [Transaction(TransactionMode.Manual)]
    public class CmdBoqSum : CmdBoq { protected override bool Summary { get { return true; } } }

    // ------------------------------------------------------------ เกี่ยวกับ / ตั้งค่า MCP
    [Transaction(TransactionMode.ReadOnly)]
    public class CmdAbout : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // The feature line lists the label of each table in BoqCatalog.Tables, so new tables
            // show up here without edits.
            new TaskDialog(Box.TITLE)
            {
                MainInstruction = Box.TITLE + " สำหรับ Revit  v" + App.Version,
                MainContent = "บริษัท ตัวอย่าง จำกัด · www.welvolin.example\n\n" +
                              "• ส่งโมเดลไปถอดปริมาณ (BOQ Studio) และวางแผนงาน (CPM Studio)\n" +
                              "• กำหนดรายการ BOQ ให้องค์ประกอบ — " + string.Join(" · ", BoqCatalog.Tables.Select(t => t.Label)) + "\n" +
                              "• ตารางงาน 4D: ระบายสีตามสถานะ ณ วันที่ · เล่นทีละสัปดาห์ · คืนสีเดิม",
                FooterText = "<a href=\"https://www.welvolin.example/manual-boq-studio.html#bim\">คู่มือการใช้งาน</a>",
            }.Show();
            return Result.Succeeded;
        }
    }

    [Transaction(TransactionMode.ReadOnly)]
    public class CmdSettings : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Closing the settings form with anything other than OK reports the command as failed.
            using (SettingsForm f = new SettingsForm()) return f.ShowDialog() == DialogResult.OK ? Result.Succeeded : Result.Failed;
        }
    }

    // ================================================================== โมเดล
    public sealed class BimItem
    {
        /// <summary>
        /// One type/size entry inside a BimGroup's Items; Summary counts these entries as the
        /// model's types/sizes.
        /// </summary>
        public string Name, Material;
        public int Quantity, Exterior;
        public double Width, Depth, Height;
        public double Area, Volume, Len, Thickness;
    }

    public sealed class BimGroup
    {
        public string Level, Category, CatName;
        public double Elev, Volume, Area, Len;
        /// <summary>
        /// Ids holds the element ids of the group as strings.
        /// </summary>
        public List<string> Ids = new List<string>();
        public Dictionary<string, BimItem> Items = new Dictionary<string, BimItem>();
    }

    public sealed class BimRow
    {
        /// <summary>
        /// TableKey is resolved through BoqCatalog.Table to get the label that Summary prints, and
        /// Quantity is summed per table.
        /// </summary>
        public string TableKey, Level, Name;
        public int Quantity;
        public Dictionary<string, object> Row;
    }

    public sealed class BimModel
    {
        public string Name, File, Source, Json;
        /// <summary>
        /// Elements is the count read from the model; Skipped counts elements left out because no
        /// level could be found for them.
        /// </summary>
        public int Elements, Skipped;
        public Dictionary<string, BimRow> Rows = new Dictionary<string, BimRow>();
        public List<(string, double)> Levels = new List<(string, double)>();
        public List<BimGroup> Groups = new List<BimGroup>();

        public string Summary
        {
            get
            {
                // With 120 elements, 3 levels and 5 groups holding 2, 3, 1, 4 and 2 items, the
                // first line reads 120 · 3 · 5 · 12. The skipped part appears only when Skipped >
                // 0, and the BOQ line only when Rows is not empty, e.g. two rows in one table with
                // quantities 4 and 6 print that table's label followed by 10.
                return "อ่านได้ " + Elements + " องค์ประกอบ · " + Levels.Count + " ชั้น · " + Groups.Count +
                       " กลุ่ม · " + Groups.Sum(g => g.Items.Count) + " ชนิด/ขนาด" +
                       (Skipped > 0 ? " · ข้าม " + Skipped + " ชิ้น (หาชั้นไม่ได้)" : "") +
                       "\nหมวด: " + string.Join(", ", Groups.Select(g => g.Category).Distinct()) +
                       (Rows.Count == 0 ? "" : "\nรายการ BOQ: " + string.Join(" · ", Rows.Values.GroupBy(r => r.TableKey)
                        .Select(x => BoqCatalog.Table(x.Key).Label + " " + x.Sum(r => r.Quantity))));
            }
        }
    }
}
