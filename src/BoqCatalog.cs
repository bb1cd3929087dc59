/*
 * Holds the BOQ tables loaded from a JSON catalog and stores one BOQ row per Revit element in
 * extensible storage, as a table key plus a JSON object of numbers and strings. Set writes that
 * pair and Get reads it back, dropping any value that is not a number or string and ignoring
 * entries whose table is no longer in Tables. Options resolves a field's choice list, which may
 * depend on the current values of other fields in the row. Auto picks a table from category and
 * name, Measure derives metric sizes from geometry, and Row copies those sizes into the row's
 * empty fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace WelvoLin.Cpm
{
    /// <summary>
    /// รายการ BOQ ที่กำหนดให้องค์ประกอบ
    ///
    ///   • หนึ่ง "ตาราง" (CatTable) ต่อ Category/สาขา — แต่ละตาราง = ลิสต์คอลัมน์ (CatField)
    ///   • ตัวเลือกของช่องอาจอิงค่าช่องอื่น (Dependencies) → ดัชนีเข้า Lists
    ///   • แถว BOQ เก็บใน Extensible Storage ขององค์ประกอบ (ตาราง + แถวเป็น JSON)
    ///   • เลือกตารางอัตโนมัติจาก Category + ชื่อ และวัดขนาดจากเรขาคณิต (ม.)
    /// </summary>
    public static partial class BoqCatalog
    {
        /// <summary>ตาราง BOQ ทั้งหมด — แถวต่อ Category/สาขา.</summary>
        public static readonly List<CatTable> Tables = Load("catalog-boq.json");

        /// <summary>
        /// Numbers become double and strings become string; every other JSON kind gives null, which
        /// Get uses to skip that property.
        /// </summary>
        private static object Val(JsonElement v)
        {
            return v.ValueKind == JsonValueKind.Number ? v.GetDouble()
                 : v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        }

        public static CatTable Table(string k)
        {
            // Returns the first table whose Key equals k, or null when none does.
            return Tables.FirstOrDefault(t => t.Key == k);
        }

        /// <summary>ค่าที่ควรเป็น ณ โหลด: ค่าใน row ก่อน ไม่มี → default</summary>
        public static object Value(CatField f, IDictionary<string, object> row)
        {
            object v;
            // A key that is present keeps its stored value even when that value is null; only a
            // null row or a missing key falls back to f.Data.
            return row != null && row.TryGetValue(f.Key, out v) ? v : f.Data;
        }

        /// <summary>รายการชนิดของช่อง f — ไม่อิงช่องอื่น → Options (หรือ null ถ้า NotApplicable),
        /// อิงช่องอื่น (Dependencies) → หาดัชนีใน ListIndex จากค่าช่องที่อิง: ติดลบ → null,
        /// ไม่พบ → Options</summary>
        public static List<string> Options(CatTable t, CatField f, IDictionary<string, object> row)
        {
            if (f.Dependencies == null) return f.NotApplicable ? null : f.Options;

            // The lookup key joins the dependency fields' current values in Dependencies order,
            // separated by \x01; for example, values "A" and 2.5 give "A\x012.5".
            string key = string.Join("\x01", f.Dependencies.Select(k => Str(Value(t.Field(k), row))));
            int i;
            // A stored negative index means no list at all, while a combination absent from
            // ListIndex falls back to the field's static Options.
            return f.ListIndex.TryGetValue(key, out i) ? (i < 0 ? null : Lists[i]) : f.Options;
        }

        /// <summary>ค่าช่อง → ข้อความสำหรับใส่เซลล์ (เลขกลมได้)</summary>
        public static string Str(object v)
        {
            // Invariant culture keeps 2.5 as "2.5" in every locale, so dependency keys stay
            // stable; null becomes an empty string.
            return v is double d ? d.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                 : (v?.ToString() ?? "");
        }

        // --- Entity (บันทึก/โหลดกลับระหว่าง session) -------------------------------------

        private static Schema Schema()
        {
            // Reuses the schema when it is already registered; otherwise it builds one with two
            // string fields, one for the table key and one for the row JSON.
            Schema s = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(SCHEMA);
            if (s != null) return s;
            var b = new SchemaBuilder(SCHEMA);
            b.SetSchemaName("WelvoLinBoq");
            b.SetDocumentation("WelvoLin BOQ & CPM — รายการ BOQ ที่กำหนดให้องค์ประกอบ");
            b.SetReadAccessLevel(AccessLevel.Public);
            b.SetWriteAccessLevel(AccessLevel.Public);
            b.AddSimpleField("Tbl", typeof(string));
            b.AddSimpleField("Row", typeof(string));
            return b.Finish();
        }

        /// <summary>กลับไปเป็นตารางและค่าเดิม (หรือไม่มี entity)</summary>
        public static (string tbl, Dictionary<string, object> row)? Get(Element e)
        {
            // Any exception, such as malformed JSON, is caught and reported as null, the same
            // result as having no entry.
            try
            {
                // Uses Lookup rather than Schema(), so reading never registers the schema; if it
                // is not registered, no element can carry the entity.
                Schema s = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(SCHEMA);
                if (s == null) return null;
                Entity en = e.GetEntity(s);
                if (en == null || !en.IsValid()) return null;
                string tbl = en.Get<string>("Tbl");
                // An entity whose table key is no longer in Tables is treated as absent.
                if (Table(tbl) == null) return null;
                var row = new Dictionary<string, object>();
                // Empty stored text is parsed as "{}", which yields an empty row.
                using (JsonDocument d = JsonDocument.Parse(string.IsNullOrEmpty(en.Get<string>("Row")) ? "{}" : en.Get<string>("Row")))
                    foreach (JsonProperty p in d.RootElement.EnumerateObject())
                    {
                        object v = Val(p.Value);
                        if (v != null) row[p.Name] = v;
                    }
                return (tbl, row);
            }
            catch (Exception) { return null; }
        }

        /// <summary>บันทึกแถว BOQ — tbl = null = ลบรายการ (ใน transaction)</summary>
        public static bool Set(Element e, string tbl, IDictionary<string, object> row)
        {
            try
            {
                // The first write registers the schema when it does not yet exist.
                Schema s = Schema();
                if (tbl == null)
                {
                    // Passing a null tbl removes the element's entry instead of writing one.
                    e.DeleteEntity(s);
                    return true;
                }
                var en = new Entity(s);
                en.Set<string>("Tbl", tbl);
                en.Set<string>("Row", ToJson(row));
                // SetEntity replaces any existing entity of this schema, so each element holds at
                // most one row.
                e.SetEntity(en);
                return true;
            }
            catch (Exception) { return false; }
        }

        public static string ToJson(IDictionary<string, object> row)
        {
            using (var ms = new MemoryStream())
            {
                // The writer is disposed at the end of this using, which flushes it before
                // ms.ToArray reads the bytes.
                using (var w = new Utf8JsonWriter(ms, BimExport.JSON)) WriteRow(w, row);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        public static void WriteRow(Utf8JsonWriter w, IDictionary<string, object> row)
        {
            w.WriteStartObject();
            foreach (KeyValuePair<string, object> kv in row)
            {
                // Doubles are rounded to 3 places, so 1.23456 is stored as 1.235. Other non-null
                // values are written as their ToString text, so they read back as strings, and
                // null values are omitted.
                if (kv.Value is double dv) w.WriteNumber(kv.Key, Math.Round(dv, 3));
                else if (kv.Value != null) w.WriteString(kv.Key, kv.Value.ToString());
            }
            w.WriteEndObject();
        }

        // --- BOQ อัตโนมัติ (เมื่อ Settings.Auto) ----------------------------------------

        /// <summary>หา (ตาราง, แถวว่าง) ให้องค์ประกอบ — ตารางแรกที่ Category ตรงและ
        /// KeywordPattern ตรงกับ name. null = ไม่เข้าเงื่อนไข (หรือ Settings.Auto = false)</summary>
        public static (string tbl, Dictionary<string, object> row)? Auto(Element e, string cat, string name)
        {
            // Returns null when Settings.Auto is off, before any other check.
            if (!Settings.Auto) return null;
            // โครงถัก (Structural Truss) → ตาราง "trs" เสมอ
            if (e.Category != null && e.Category.Id.Value == (long)BuiltInCategory.OST_StructuralTruss)
                return ("trs", new Dictionary<string, object>());
            // Table order decides ties: the first table whose Cats contains cat and whose pattern
            // matches wins. A table with no KeywordPattern is never chosen here.
            foreach (CatTable t in Tables)
            {
                if (t.KeywordPattern == null || !t.Cats.Contains(cat) || !t.KeywordPattern.IsMatch(name)) continue;
                return (t.Key, new Dictionary<string, object>());
            }
            return null;
        }

        // --- วัดจากเรขาคณิต (ฟุต → ม.) ---------------------------------------------------

        private static double FeetToMeters(double ft) { return UnitUtils.ConvertFromInternalUnits(ft, UnitTypeId.Meters); }

        /// <summary>ความยาว/หน้ากว้าง/ความสูง/ความลาด — คีย์ "L","W","H","LEN","SLOPE"</summary>
        public static Dictionary<string, double> Measure(Element e)
        {
            var m = new Dictionary<string, double>();
            BoundingBoxXYZ b = e.get_BoundingBox(null);
            double bl = 0, bw = 0, bh = 0;
            // If the element has no model bounding box, all three extents stay 0.
            if (b != null) { bl = FeetToMeters(b.Max.X - b.Min.X); bw = FeetToMeters(b.Max.Y - b.Min.Y); bh = FeetToMeters(b.Max.Z - b.Min.Z); }

            // Example: a 6 m by 0.3 m footprint gives L = 6 and W = 0.3. Len starts as the larger of
            // L and the box height, and it is written to "LEN".
            double L = Math.Max(bl, bw), W = Math.Min(bl, bw), Len = Math.Max(L, bh);
            // For curve-based elements, the curve length replaces the footprint's longer side; a
            // diagonal 5 m member with a 4 m by 3 m box gives L = 5 rather than 4.
            if (e.Location is LocationCurve lc && lc.Curve != null)
            {
                double len = FeetToMeters(lc.Curve.Length);
                if (len > 0) { L = len; Len = Math.Max(len, bh); }
            }
            // For a wall, its Width replaces the shorter side of the box.
            if (e is Wall wall) W = FeetToMeters(wall.Width);

            double h = bh;
            Parameter p = e.get_Parameter(BuiltInParameter.STRUCTURAL_SECTION_SHAPE);
            // A positive value of this parameter, converted from feet, replaces the box height in
            // H.
            if (p != null && p.HasValue && p.AsDouble() > 0) h = FeetToMeters(p.AsDouble());
            // All four keys are always written, even when their value is 0.
            m["L"] = Math.Round(L, 2); m["W"] = Math.Round(W, 2); m["H"] = Math.Round(h, 2); m["LEN"] = Math.Round(Len, 2);

            double sl = 0;                                                             // ความลาด (องศา)
            Parameter s = e.get_Parameter(BuiltInParameter.RAMP_ATTR_SLOPE);
            // The ramp parameter is read as a rise-over-run ratio, so 0.1 gives about 5.7 degrees.
            // Otherwise the slope uses H over half of W; H = 1 and W = 4 give atan2(1, 2), about
            // 26.6 degrees.
            if (s != null && s.HasValue && s.AsDouble() > 0) sl = Math.Atan(s.AsDouble()) * 180 / Math.PI;
            else if (W > 0) sl = Math.Atan2(h, W / 2) * 180 / Math.PI;
            // The slope is clamped to 3 through 75 degrees, and SLOPE is left out entirely when
            // the computed slope is 0.
            if (sl > 0) m["SLOPE"] = Math.Round(Math.Min(75, Math.Max(3, sl)), 1);
            return m;
        }

        /// <summary>เติมวัดจริงลงช่องตาม Geometry เมื่อช่องนั้นยังว่าง (ไม่ทับค่าที่ผู้ใช้ใส่)</summary>
        public static Dictionary<string, object> Row(string tbl, Dictionary<string, object> row,
            Dictionary<string, double> geo)
        {
            // Works on a copy that drops null values and empty strings, so cleared cells count as
            // empty and can be filled; the input row is not changed.
            var r = new Dictionary<string, object>();
            foreach (KeyValuePair<string, object> kv in row)
                if (kv.Value != null && !(kv.Value is string str && str.Length == 0)) r[kv.Key] = kv.Value;
            // tbl must name a table in Tables, because Table returns null otherwise.
            foreach (CatField f in Table(tbl).Fields)
            {
                double v;
                // Only fields with a Geometry key are filled, only when that field has no value
                // yet, and only from a measurement above 0. For example, a field whose Geometry is
                // "L" receives 6 when geo["L"] is 6.
                if (f.Geometry != null && !r.ContainsKey(f.Key) && geo.TryGetValue(f.Geometry, out v) && v > 0) r[f.Key] = v;
            }
            return r;
        }
    }
}
