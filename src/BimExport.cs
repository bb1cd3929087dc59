/*
 * Walks the elements of a Revit document in the listed categories and reclassifies each one as
 * pile, masonry or finish, or drops it if it is a curtain wall. It finds each element's level from
 * LevelId, then from level parameters, then from the base of its bounding box. Collect adds
 * volume, area and length into one group per level and work kind. Each element then goes either to
 * a BOQ row, merged with identical rows on the same level and type, or to a size item inside its
 * group. Members of a truss that has BOQ go to neither. Walk yields elements lazily, and Collect
 * builds the truss-member set before walking because every element is checked against it; the
 * finished model is written by ToJson into indented JSON stored on the model.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace WelvoLin.Cpm;

/// <summary>รวบรวมปริมาณงานจากแบบจำลอง Revit เป็นกลุ่มตามระดับ/หมวด และแถว BOQ แล้วเขียนเป็น JSON</summary>
public static partial class BimExport
{
    /// <summary>
    /// Maps each collected built-in category to its work kind; two categories can share a kind.
    /// Walk turns this into a dictionary keyed by category, so listing the same category twice
    /// would make ToDictionary throw. The order of kinds here also sets the order of groups within
    /// a level in Collect.
    /// </summary>
    static readonly (BuiltInCategory Cat, string Kind)[] CATS =
    {
        (BuiltInCategory.OST_StructuralFoundation, "footing"),
        (BuiltInCategory.OST_Walls,                "wall"),
        (BuiltInCategory.OST_Floors,               "slab"),
        (BuiltInCategory.OST_StructuralColumns,    "column"),
        (BuiltInCategory.OST_Columns,              "column"),
        (BuiltInCategory.OST_StructuralFraming,    "beam"),
        (BuiltInCategory.OST_StructConnections,    "rebar"),
        (BuiltInCategory.OST_Rebar,                "rebar"),
        (BuiltInCategory.OST_StructuralTruss,      "truss"),
        (BuiltInCategory.OST_GenericModel,         "generic"),
        (BuiltInCategory.OST_Ramps,                "ramp"),
        (BuiltInCategory.OST_Stairs,               "stair"),
        (BuiltInCategory.OST_Roofs,                "roof"),
    };
    /// <summary>
    /// Tested only against footing names in Classify; a match turns "footing" into "pile".
    /// </summary>
    static readonly Regex PILE   = new(@"pile|bore|เสาเข็ม|เจาะ", RegexOptions.IgnoreCase);
    /// <summary>
    /// A floor whose name matches any of these words is classed as "finish", whatever its
    /// structural flag or thickness.
    /// </summary>
    static readonly Regex FINISH = new(@"finish|ermite|intumescen|กันไฟ|สารกัน|typ-k|หนีไฟ|ฉาบ|tile|vinyl|carpet|marble|พื้น(?:ไม้|หินแกรนิต|หินอ่อน|ไวนิล|พรม|เซรามิก)|หินแกรนิต|หินอ่อน|ไม้|กระเบื้อง|ปาร์เก้|เซรามิก|ยาง|พรม", RegexOptions.IgnoreCase);
    static readonly Regex MASONRY = new(@"masonry|block|บล็อก|อิฐ", RegexOptions.IgnoreCase);
    /// <summary>
    /// Tried in this order by LevelOf, and only after the element's own LevelId fails to resolve to
    /// a Level.
    /// </summary>
    static readonly BuiltInParameter[] LEVEL_PARAMS =
    {
        BuiltInParameter.WALL_BASE_CONSTRAINT, BuiltInParameter.FAMILY_LEVEL_PARAM,
        BuiltInParameter.LEVEL_PARAM, BuiltInParameter.SCHEDULE_LEVEL_PARAM,
    };

    /// <summary>แยก pile | masonry | finish จากชื่อ Family/Type — ผนังม่านคืน null, นอกนั้นคืนหมวดเดิม</summary>
    static string Classify(Element e, string cat)
    {
        // Both the element name and, for family instances, the family name are searched, so a
        // keyword in either one triggers the match.
        string name = e.Name + " " + ((e as FamilyInstance)?.Symbol?.FamilyName ?? "");
        if (cat == "footing" && PILE.IsMatch(name)) return "pile";
        if (e is Wall w)
        {
            // A null return makes Walk skip the element entirely.
            if (w.WallType.Kind == WallKind.Curtain) return null;        // ผนังม่าน — ไม่นับ
            int str = e.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT)?.AsInteger() ?? 0;
            // A wall stays "wall" only if its structural flag is 1 and no masonry word appears; a
            // missing flag counts as 0, so such walls become "masonry".
            return str == 1 && !MASONRY.IsMatch(name) ? "wall" : "masonry";
        }
        if (e is Floor f && cat == "slab")
        {
            int str = e.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL)?.AsInteger() ?? 0;
            double t = Meters(f.FloorType?.get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM));
            // Example: a non-structural floor type 0.05 m thick gives t = 0.05, which lies inside
            // 0 < t < 0.06, so it becomes "finish"; a thickness of 0 (missing parameter) never
            // triggers this test.
            if (FINISH.IsMatch(name) || (str != 1 && t > 0 && t < 0.06)) return "finish";
        }
        return cat;
    }

    /// <summary>
    /// Returns 0 rather than throwing when the parameter is missing, empty or not stored as a
    /// double, so callers can add results without null checks.
    /// </summary>
    static double Conv(Parameter p, ForgeTypeId unit) =>
        p == null || !p.HasValue || p.StorageType != StorageType.Double
            ? 0 : UnitUtils.ConvertFromInternalUnits(p.AsDouble(), unit);
    static double Meters(Parameter p) => Conv(p, UnitTypeId.Meters);
    /// <summary>
    /// For each parameter in turn it reads the instance value, then falls back to the type; the
    /// first positive value wins. Example: instance 0 and type 0.3 gives 0.3. If nothing is
    /// positive, the result is 0.
    /// </summary>
    static double Len(Document doc, Element e, params BuiltInParameter[] bips)
    {
        Element t = doc.GetElement(e.GetTypeId());
        foreach (BuiltInParameter bip in bips)
        {
            double v = Meters(e.get_Parameter(bip));
            if (v <= 0 && t != null) v = Meters(t.get_Parameter(bip));
            if (v > 0) return v;
        }
        return 0;
    }

    /// <summary>ชื่อแสดงผลของชิ้นงาน — "Family · Type" เมื่อชื่อ family ต่างจากชื่อ Type, ไม่งั้นชื่อ Type (ไม่มี Type ใช้ชื่อชิ้นงาน)</summary>
    public static string TypeName(Document doc, Element e)
    {
        var t = doc.GetElement(e.GetTypeId()) as ElementType;
        if (t == null) return e.Name ?? "";
        var fam = t as FamilySymbol;
        // Example: family "Beam" with type "300x600" gives "Beam · 300x600"; when the family and
        // type names are equal, only the type name is returned.
        return fam != null && !string.IsNullOrEmpty(fam.FamilyName) && fam.FamilyName != t.Name
            ? fam.FamilyName + " · " + t.Name : t.Name;
    }

    /// <summary>ผนังภายนอก — ตัวผนังเองหรือผนังที่เป็น host ของชิ้นงาน</summary>
    static bool Exterior(Element e)
    {
        // Hosted instances such as doors or windows inherit the exterior status of their host
        // wall; any other element gives false.
        var w = e as Wall ?? (e as FamilyInstance)?.Host as Wall;
        return w != null && w.WallType.Function == WallFunction.Exterior;
    }

    /// <summary>ระดับของชิ้นงาน — LevelId ก่อน แล้วพารามิเตอร์ระดับตามลำดับใน LEVEL_PARAMS</summary>
    static Level LevelOf(Document doc, Element e)
    {
        // An invalid LevelId resolves to no Level, so the parameter loop is tried next; null means
        // no level was found at all.
        if (doc.GetElement(e.LevelId) is Level l) return l;
        foreach (BuiltInParameter bip in LEVEL_PARAMS)
        {
            Parameter p = e.get_Parameter(bip);
            if (p?.StorageType == StorageType.ElementId && doc.GetElement(p.AsElementId()) is Level v) return v;
        }
        return null;
    }

    /// <summary>ชิ้นงานหมวดที่สนใจทั้งหมด พร้อมประเภทงาน</summary>
    public static IEnumerable<(Element E, string Cat)> Walk(Document doc)
    {
        var byId = CATS.ToDictionary(c => (long)c.Cat, c => c.Kind);
        // Distinct keeps the filter list unique even though several categories share one kind.
        var filter = new ElementMulticategoryFilter(CATS.Select(c => c.Cat).Distinct().ToList());
        foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType().WherePasses(filter))
        {
            // The filter should already restrict categories; this lookup also supplies the kind,
            // and it relies on a built-in category's id value equalling the enum value.
            if (e.Category == null || !byId.TryGetValue(e.Category.Id.Value, out string cat)) continue;
            if (e is FamilyInstance fi && fi.SuperComponent != null) continue;                       // ชิ้นส่วนย่อยที่ซ้อนใน family อื่น
            if (e.DesignOption != null && !e.DesignOption.IsPrimary) continue;                        // option ที่ไม่เลือก
            // Elements whose parameter with this id holds a valid element id are skipped.
            Parameter isCopy = e.get_Parameter((BuiltInParameter)(-1012101));
            if (isCopy != null && isCopy.AsElementId() != ElementId.InvalidElementId) continue;
            string kind = Classify(e, cat);
            if (kind == null) continue;
            yield return (e, kind);
        }
    }

    public static BimModel Collect(Document doc, string revitVersion)
    {
        // (ชื่อ, ระดับ m) เรียงจากล่าง
        List<(string Name, double Elev)> levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
            .Select(l => (Name: l.Name, Elev: Math.Round(UnitUtils.ConvertFromInternalUnits(l.Elevation, UnitTypeId.Meters), 3)))
            .OrderBy(l => l.Elev).ToList();
        // Without a saved path, the file name is built from the title plus ".rvt".
        var model = new BimModel
        {
            Name = string.IsNullOrEmpty(doc.Title) ? "โมเดล Revit" : doc.Title,
            File = string.IsNullOrEmpty(doc.PathName) ? doc.Title + ".rvt" : Path.GetFileName(doc.PathName),
            Source = "Revit " + revitVersion
        };
        var groups = new Dictionary<string, BimGroup>();
        // Truss ที่มี BOQ (หรือเปิด auto) → ชิ้นส่วนของ truss ไม่นับเป็นแถว BOQ หรือรายการขนาดแยก
        var trussMembers = new HashSet<long>();
        // Must run before the element loop, which checks every element against trussMembers.
        foreach (Truss truss in new FilteredElementCollector(doc).OfClass(typeof(Truss)).Cast<Truss>())
            if (BoqCatalog.Get(truss) != null || Settings.Auto)
                foreach (ElementId id in truss.Members) trussMembers.Add(id.Value);
        foreach ((Element e, string cat) in Walk(doc))
        {
            string level = LevelOf(doc, e)?.Name;
            // ไม่พบระดับ → ใช้ระดับสูงสุดที่ไม่เกินฐาน bounding box + 0.3 ม. (ไม่มีเลยใช้ระดับล่างสุด)
            if (level == null)
            {
                BoundingBoxXYZ z = e.get_BoundingBox(null);
                // Elements with neither a level nor a bounding box, or documents with no levels,
                // are only counted in Skipped and left out of every group.
                if (z == null || levels.Count == 0) { model.Skipped++; continue; }
                double v = UnitUtils.ConvertFromInternalUnits(z.Min.Z, UnitTypeId.Meters) + 0.3;
                // Example: a base at 2.85 m becomes 3.15, so a level at 3.0 m is chosen over one
                // at 3.5 m. Below every level, LastOrDefault returns a default tuple whose Name is
                // null, so the lowest level is used instead.
                level = levels.LastOrDefault(l => l.Elev <= v).Name ?? levels[0].Name;
            }
            // One group per level and kind; CatName is taken from the first element that creates
            // it.
            string gk = level + "|" + cat;
            if (!groups.TryGetValue(gk, out BimGroup g))
                groups[gk] = g = new BimGroup
                {
                    Level = level, Category = cat,
                    CatName = e.Category.Name,
                    Elev = levels.FirstOrDefault(l => l.Name == level).Elev,
                };
            double vol = Conv(e.get_Parameter(BuiltInParameter.HOST_VOLUME_COMPUTED), UnitTypeId.CubicMeters);  // คอนกรีต
            double area = Conv(e.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED), UnitTypeId.SquareMeters); // ไม้แบบ
            // Volume and area go to the group for every element, whether it ends up as a BOQ row
            // or a size item.
            g.Volume += vol; g.Area += area;
            bool isTrussMember = trussMembers.Contains(e.Id.Value);
            string tn = TypeName(doc, e);
            // BOQ จากชิ้น → BOQ อัตโนมัติ → ไม่มี BOQ
            (string Tbl, Dictionary<string, object> Row)? boq = isTrussMember ? null :
                BoqCatalog.Get(e) ?? BoqCatalog.Auto(e, cat, tn + " " + e.Name + " " + e.Category.Name);
            if (boq != null)
            {
                // งานเดียวกันในระดับเดียวกันที่ค่าแถวตรงกัน → รวมเป็นแถวเดียว
                Dictionary<string, object> cmp = BoqCatalog.Row(boq.Value.Tbl, boq.Value.Row, BoqCatalog.Measure(e));
                // Keys are sorted with ordinal comparison so the same values in a different
                // dictionary order still give the same key. Example: {b=1, a=2} becomes "a=2&b=1".
                // Rows that match on table, level, type name and values share one row and only
                // raise Quantity.
                string gk2 = boq.Value.Tbl + "|" + level + "|" + tn + "|"
                    + string.Join("&", cmp.OrderBy(x => x.Key, StringComparer.Ordinal).Select(x => x.Key + "=" + BoqCatalog.Str(x.Value)));
                if (!model.Rows.TryGetValue(gk2, out BimRow row))
                    model.Rows[gk2] = row = new BimRow { TableKey = boq.Value.Tbl, Level = level, Name = tn, Row = cmp };
                row.Quantity++;
            }
            else if (!isTrussMember)
            {
                BimItem d = Dims(doc, e, cat, vol, area);
                // Sizes are rounded to centimetres for the key, so widths of 0.296 and 0.304 m
                // both give 30 and merge. The merged item keeps the first element's sizes.
                string ik = d.Name + "|" + d.Material + "|" + d.Exterior + "|" + Math.Round(d.Width * 100) + "|" + Math.Round(d.Depth * 100) + "|" + Math.Round(d.Height * 100);
                if (!g.Items.TryGetValue(ik, out BimItem it)) g.Items[ik] = it = new BimItem { Name = d.Name, Material = d.Material, Exterior = d.Exterior, Width = d.Width, Depth = d.Depth, Height = d.Height, Thickness = d.Thickness };
                // Thickness keeps the smallest value seen across merged elements.
                it.Quantity++; it.Area += d.Area; it.Volume += d.Volume; it.Len += d.Len; it.Thickness = Math.Min(it.Thickness, d.Thickness);
            }
            // The curve length and the framing cut length are both added; a parameter that is
            // absent adds 0.
            g.Len += Meters(e.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH))
                   + Meters(e.get_Parameter(BuiltInParameter.STRUCTURAL_FRAME_CUT_LENGTH));
            g.Ids.Add(e.Id.Value.ToString());
            model.Elements++;
        }
        // ลำดับหมวดตาม CATS แล้วตามด้วย pile / masonry / finish
        var order = CATS.Select(c => c.Kind).Concat(new[] { "pile", "masonry", "finish" }).Distinct().ToList();
        model.Levels = levels;
        // Groups sort by level elevation, then by the kind's first position in CATS. The kinds
        // pile, masonry and finish come after all kinds from CATS.
        model.Groups = groups.Values.OrderBy(g => g.Elev).ThenBy(g => order.IndexOf(g.Category)).ToList();
        model.Json = ToJson(model);
        return model;
    }

    /// <summary>เนื้อหา JSON ของแบบจำลอง — ระดับ กลุ่ม รายการขนาด และแถว BOQ</summary>
    public static string ToJson(BimModel m, string target = null)
    {
        using var ms = new MemoryStream();
        // The writer is disposed at the end of this block, which flushes it before the stream is
        // read below.
        using (var w = new Utf8JsonWriter(ms, JSON))
        {
            w.WriteStartObject();
            w.WriteString("kind", "cpm-bim-model");
            // v3 = มีแถว BOQ (rows) · v2 = ขนาดล้วน
            w.WriteNumber("version", m.Rows.Count > 0 ? 3 : 2);
            if (target != null) w.WriteString("target", target);
            w.WriteString("source", m.Source);
            w.WriteStartObject("model"); w.WriteString("name", m.Name); w.WriteString("file", m.File); w.WriteEndObject();
            w.WriteStartArray("levels");
            foreach ((string n, double el) in m.Levels) { w.WriteStartObject(); w.WriteString("name", n); w.WriteNumber("elev", el); w.WriteEndObject(); }
            w.WriteEndArray();
            w.WriteStartArray("groups");
            foreach (BimGroup g in m.Groups)
            {
                w.WriteStartObject();
                w.WriteString("level", g.Level); w.WriteString("cat", g.Category); w.WriteString("catName", g.CatName);
                // "n" is the number of element ids in the group, which counts BOQ and size-item
                // elements alike.
                w.WriteNumber("n", g.Ids.Count);
                w.WriteNumber("vol", Math.Round(g.Volume, 3)); w.WriteNumber("area", Math.Round(g.Area, 3)); w.WriteNumber("len", Math.Round(g.Len, 3));
                w.WriteStartArray("ids"); foreach (string id in g.Ids) w.WriteStringValue(id); w.WriteEndArray();
                w.WriteStartArray("items");
                // At most 500 items are written per group and at most 2000 rows overall; the rest
                // are not written.
                foreach (BimItem it in g.Items.Values.Take(500))
                {
                    w.WriteStartObject();
                    w.WriteString("name", it.Name); w.WriteString("mat", it.Material); w.WriteNumber("n", it.Quantity);
                    // Sizes are written as stored, unrounded; only area, volume and length are
                    // rounded to 3 decimals.
                    w.WriteNumber("a", it.Width); w.WriteNumber("b", it.Depth); w.WriteNumber("c", it.Height);
                    w.WriteNumber("area", Math.Round(it.Area, 3)); w.WriteNumber("vol", Math.Round(it.Volume, 3)); w.WriteNumber("len", Math.Round(it.Len, 3));
                    w.WriteNumber("z", it.Thickness); w.WriteNumber("ext", it.Exterior);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                w.WriteEndObject();
            }
            w.WriteEndArray();
            if (m.Rows.Count > 0)
            {
                w.WriteStartArray("rows");
                foreach (BimRow r in m.Rows.Values.Take(2000))
                {
                    w.WriteStartObject();
                    w.WriteString("tbl", r.TableKey); w.WriteString("level", r.Level); w.WriteString("name", r.Name); w.WriteNumber("n", r.Quantity);
                    w.WritePropertyName("row");
                    BoqCatalog.WriteRow(w, r.Row);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
            }
            w.WriteNumber("skipped", m.Skipped);
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>
    /// Shared writer options, with output indented; ToJson uses them for its writer.
    /// </summary>
    public static readonly JsonWriterOptions JSON = new() { Indented = true };
}
