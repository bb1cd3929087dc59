/*
 * Turns schedule JSON text into a Schedule of activities, each with its start and finish dates, a
 * percentage, a critical flag and the Revit element ids bound to it. Parse checks the root kind
 * marker, copies the optional project fields, then builds one Act per entry of the required acts
 * array.
 */
using Autodesk.Revit.DB;

namespace WelvoLin.Cpm;

/// <summary>
/// Activity ของ CPM BIM + รายการชิ้นงาน (element Id) ที่ผูกกับ activity นี้
/// </summary>
public sealed class Act
{
    public string Id;
    public string Name;
    public DateTime Start;
    public DateTime Finish;
    /// <summary>
    /// Taken from pct only when it is a JSON number; any other value or a missing key gives 0.
    /// </summary>
    public double Pct;
    /// <summary>
    /// True only for the JSON literal true; the string "true" or a number gives false.
    /// </summary>
    public bool Crit;
    public List<ElementId> Els = new();
}

public sealed class Schedule
{
    public string Code;
    public string Name;
    public string DataDate;
    public List<Act> Acts = new();
    public static Schedule Current;

    /// <summary>
    /// With no activities, First and Last both fall back to today, so an empty schedule spans a
    /// single day.
    /// </summary>
    public DateTime First => Acts.Count > 0 ? Acts.Min(a => a.Start) : DateTime.Today;
    public DateTime Last => Acts.Count > 0 ? Acts.Max(a => a.Finish) : DateTime.Today;

    /// <summary>
    /// The key must exist and hold text in exactly four-digit year, two-digit month and two-digit
    /// day form; otherwise it throws, and the whole Parse fails.
    /// </summary>
    private static DateTime Day(System.Text.Json.JsonElement o, string k)
        => DateTime.ParseExact(o.GetProperty(k).GetString(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>อ่านไฟล์ตารางงาน (.bimsched.json) ที่ CPM Studio สร้าง</summary>
    public static Schedule Parse(string json)
    {
        using var doc = System.Text.Json.JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (!root.TryGetProperty("kind", out var kind) || kind.GetString() != "cpm-bim-schedule")
            throw new FormatException("ไม่ใช่ตารางงานจาก CPM Studio (kind ต้องเป็น cpm-bim-schedule)");
        var s = new Schedule();
        if (root.TryGetProperty("project", out var proj))
        {
            // Missing keys become empty strings, but if project itself is absent all three stay
            // null.
            s.Code = proj.TryGetProperty("code", out var c) ? c.GetString() : "";
            s.Name = proj.TryGetProperty("name", out var n) ? n.GetString() : "";
            s.DataDate = proj.TryGetProperty("dataDate", out var d) ? d.GetString() : "";
        }
        foreach (var el in root.GetProperty("acts").EnumerateArray())
        {
            var act = new Act
            {
                Id = el.TryGetProperty("id", out var id) ? id.ToString() : "",
                Name = el.TryGetProperty("name", out var nm) ? nm.GetString() : "",
                Start = Day(el, "start"), Finish = Day(el, "finish"),
                Pct = el.TryGetProperty("pct", out var p) && p.ValueKind == System.Text.Json.JsonValueKind.Number ? p.GetDouble() : 0,
                Crit = el.TryGetProperty("crit", out var cr) && cr.ValueKind == System.Text.Json.JsonValueKind.True,
            };
            // Numeric entries and numeric strings both parse, so 12345 and "12345" give the same
            // ElementId; non-numeric entries are skipped without error.
            if (el.TryGetProperty("els", out var els))
                foreach (var v in els.EnumerateArray())
                    if (long.TryParse(v.ToString(), out long eid)) act.Els.Add(new ElementId(eid));
            s.Acts.Add(act);
        }
        return s;
    }
}
