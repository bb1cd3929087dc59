/*
 * Shows a schedule as 4D in a Revit view: each activity gets a state by comparing the chosen date
 * with its start and finish dates, and its bound elements are recoloured for that state and, if
 * asked, hidden before the activity starts. Apply records the ids it hides per view in Hidden, so
 * a later Apply or Reset unhides only those and leaves elements hidden by other means as they are.
 */
using Autodesk.Revit.DB;

namespace WelvoLin.Cpm;

public enum TaskState { Done, Progress, Critical, Future }

/// <summary>
/// จำลอง 4 มิติบน Revit — สีในมุมมอง + ซ่อน/แสดงชิ้นงาน เพื่อเล่นไทม์ไลน์
/// สถานะคำนวณจากวันที่เทียบกับช่วงเริ่ม–เสร็จของ activity
/// </summary>
public static class Schedule4D
{
    /// <summary>
    /// Only the date part counts, and both end days are inclusive. For start on day 10 and finish
    /// on day 12, day 9 is Future, days 10 to 12 are Progress or Critical, and day 13 is Done.
    /// Critical is reported only while the activity is under way.
    /// </summary>
    public static TaskState Status(Act a, DateTime d)
    {
        if (d.Date < a.Start.Date) return TaskState.Future;
        if (d.Date > a.Finish.Date) return TaskState.Done;
        return a.Crit ? TaskState.Critical : TaskState.Progress;
    }

    // สีของแต่ละสถานะ
    private static readonly Dictionary<TaskState, (byte r, byte g, byte b, int t)> COLORS = new()
    {
        [TaskState.Done]     = (46, 160, 90, 0),    // เขียว
        [TaskState.Progress] = (232, 138, 60, 0),   // ส้ม (กำลังทำ)
        [TaskState.Critical] = (200, 55, 45, 0),    // แดง (วิกฤต)
        [TaskState.Future]   = (190, 198, 208, 75), // เทา จาง (ยังไม่เริ่ม)
    };
    public static readonly Dictionary<TaskState, string> LABELS = new() {
        [TaskState.Done] = "เสร็จแล้ว", [TaskState.Progress] = "กำลังทำ", [TaskState.Critical] = "กำลังทำ (วิกฤต)", [TaskState.Future] = "ยังไม่เริ่ม" };

    // ซ่อนเฉพาะที่ "เรา" ซ่อน (จำ id ไว้คืนสถานะเดิมได้)
    private static readonly Dictionary<long, HashSet<long>> Hidden = new();

    /// <summary>
    /// Takes the first solid fill pattern in the document, or InvalidElementId if there is none.
    /// </summary>
    private static ElementId SolidFill(Document doc)
        => new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
            .FirstOrDefault(f => f.GetFillPattern().IsSolidFill)?.Id ?? ElementId.InvalidElementId;

    private static OverrideGraphicSettings Ogs(TaskState st, ElementId solid)
    {
        var (r, g, b, t) = COLORS[st];
        var c = new Color(r, g, b);
        var o = new OverrideGraphicSettings();
        // Without a solid pattern, only the line colour and transparency are applied.
        if (solid != ElementId.InvalidElementId)
        {
            o.SetSurfaceForegroundPatternId(solid);
            o.SetSurfaceForegroundPatternColor(c);
            o.SetCutForegroundPatternId(solid);
            o.SetCutForegroundPatternColor(c);
        }
        o.SetProjectionLineColor(c);
        if (t > 0) { o.SetSurfaceTransparency(t); o.SetHalftone(true); }
        return o;
    }

    /// <summary>ทาสีทุกชิ้นใน schedule + ซ่อน/แสดงตามวันที่ แล้วคืนจำนวนนับแต่ละสถานะ</summary>
    public static Dictionary<TaskState, int> Apply(Document doc, View view, Schedule s, DateTime date, bool hideFuture)
    {
        var count = new Dictionary<TaskState, int> { [TaskState.Done] = 0, [TaskState.Progress] = 0, [TaskState.Critical] = 0, [TaskState.Future] = 0 };
        var solid = SolidFill(doc);
        // The four override sets are built once per call and shared by every element.
        var cache = COLORS.Keys.ToDictionary(k => k, k => Ogs(k, solid));
        if (!Hidden.TryGetValue(view.Id.Value, out var myHide)) Hidden[view.Id.Value] = myHide = new();
        var toHide = new List<ElementId>();
        var toShow = new List<ElementId>();
        foreach (var a in s.Acts)
        {
            var st = Status(a, date);
            foreach (var id in a.Els)
            {
                var el = doc.GetElement(id);
                if (el == null) continue; // ชิ้นงานถูกลบ/ย้ายแล้ว (ผูกไว้ก่อน)
                view.SetElementOverrides(id, cache[st]);
                // Counts each binding, so an element bound to two activities is counted twice, and
                // the later activity's colour stays.
                count[st]++;
                bool wantHide = hideFuture && st == TaskState.Future;
                // Only elements that are visible and hideable are hidden and recorded. An element
                // is unhidden only if its id was recorded here.
                if (wantHide && !el.IsHidden(view) && el.CanBeHidden(view)) { toHide.Add(id); myHide.Add(id.Value); }
                else if (!wantHide && myHide.Contains(id.Value)) { toShow.Add(id); myHide.Remove(id.Value); }
            }
        }
        // Hiding and unhiding are batched into at most one call each.
        if (toHide.Count > 0) view.HideElements(toHide);
        if (toShow.Count > 0) view.UnhideElements(toShow);
        return count;
    }

    /// <summary>คืนสีเดิม + แสดงสิ่งที่เราซ่อน — คืนจำนวนที่รีเซ็ต</summary>
    public static int Reset(Document doc, View view, Schedule s)
    {
        int n = 0;
        var clear = new OverrideGraphicSettings();
        // Distinct clears each element once. A null schedule clears no overrides, but the recorded
        // ids below are still unhidden.
        foreach (var id in (s?.Acts.SelectMany(a => a.Els) ?? Enumerable.Empty<ElementId>()).Distinct())
            if (doc.GetElement(id) != null) { view.SetElementOverrides(id, clear); n++; }
        if (Hidden.TryGetValue(view.Id.Value, out var myHide) && myHide.Count > 0)
        {
            // Recorded ids of deleted elements are skipped here but still dropped by Clear.
            var show = myHide.Select(v => new ElementId(v)).Where(id => doc.GetElement(id) != null).ToList();
            if (show.Count > 0) view.UnhideElements(show);
            myHide.Clear();
        }
        return n;
    }

    /// <summary>จำนวนชิ้นงานใน schedule ที่ยังอยู่ใน model (ผูกได้)</summary>
    public static int Linked(Document doc, Schedule s)
        => s.Acts.Sum(a => a.Els.Count(id => doc.GetElement(id) != null));
}
