/*
 * Works out an element's three sides in metres for export, choosing per kind of element which
 * built-in parameters give width, depth and height. The bounding box fills any side that a
 * parameter leaves at zero. With a material from the element or its type, and the caller's area
 * and volume, it returns one BimItem.
 */
using Autodesk.Revit.DB;

namespace WelvoLin.Cpm;

public static partial class BimExport
{
    /// <summary>ขนาดของชิ้นงานที่ไม่มีแถว BOQ — a, b, c (ม.) ตามหมวด, วัสดุ, ความยาว, ความหนา; จำนวนนับโดยผู้เรียก</summary>
    static BimItem Dims(Document doc, Element e, string cat, double vol, double area)
    {
        // กล่องล้อม (ม.) — ใช้แทนเมื่อพารามิเตอร์ไม่ให้ค่า
        BoundingBoxXYZ z = e.get_BoundingBox(null);
        // Without a bounding box every box side is 0, so Or can only return the parameter value or
        // 0.
        double bx = z == null ? 0 : UnitUtils.ConvertFromInternalUnits(z.Max.X - z.Min.X, UnitTypeId.Meters);
        double by = z == null ? 0 : UnitUtils.ConvertFromInternalUnits(z.Max.Y - z.Min.Y, UnitTypeId.Meters);
        double bz = z == null ? 0 : UnitUtils.ConvertFromInternalUnits(z.Max.Z - z.Min.Z, UnitTypeId.Meters);
        // In plan the longer box side stands in for length and the shorter for thickness; a 5 m by
        // 0.2 m box gives wide 5 and narrow 0.2.
        double wide = Math.Max(bx, by), narrow = Math.Min(bx, by);
        double len = Len(doc, e, BuiltInParameter.CURVE_ELEM_LENGTH, BuiltInParameter.STRUCTURAL_FRAME_CUT_LENGTH);
        double secW = Len(doc, e, BuiltInParameter.STRUCTURAL_SECTION_COMMON_WIDTH), secD = Len(doc, e, BuiltInParameter.STRUCTURAL_SECTION_COMMON_HEIGHT);
        // Only these three categories take their thickness from the third side; all others except
        // walls use their smallest positive side.
        bool slab = cat == "slab" || cat == "finish" || cat == "roof";
        // ผนัง: หนา ยาว สูง · เสา: กว้าง ลึก สูง · คานและชิ้นตามเส้น: กว้าง ลึก ยาว · พื้น/หลังคา/บันได/ทางลาดและอื่น ๆ: ขนาดในแปลน + หนาหรือสูง
        double[] s = e is Wall
            ? new[] { Or(Len(doc, e, BuiltInParameter.WALL_ATTR_WIDTH_PARAM), narrow), Or(len, wide), Or(Len(doc, e, BuiltInParameter.WALL_USER_HEIGHT_PARAM), bz) }
            : cat == "column"
            ? new[] { Or(secW, bx), Or(secD, by), Or(Len(doc, e, BuiltInParameter.INSTANCE_LENGTH_PARAM), bz) }
            : e.Location is LocationCurve
            ? new[] { Or(secW, narrow), Or(secD, bz), Or(len, wide) }
            : new[] { Or(0, wide), Or(0, narrow), Or(Len(doc, e, BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM, BuiltInParameter.ROOF_ATTR_THICKNESS_PARAM), bz) };
        // The instance's structural material wins; the type's is used only when the instance gives
        // no Material.
        Material mat = MaterialOf(doc, e) ?? MaterialOf(doc, doc.GetElement(e.GetTypeId()));
        return new BimItem
        {
            Name = TypeName(doc, e), Material = mat?.Name ?? "", Exterior = Exterior(e) ? 1 : 0,
            Width = s[0], Depth = s[1], Height = s[2], Len = len, Area = area, Volume = vol,
            // ความหนา: ผนัง = ความหนาผนัง, พื้น/หลังคา = ความหนา, นอกนั้น = ด้านที่เล็กที่สุด
            Thickness = e is Wall ? s[0] : slab ? s[2] : s.Where(v => v > 0).DefaultIfEmpty(0).Min(),
        };
    }

    /// <summary>ค่าพารามิเตอร์เมื่อมากกว่า 0 ไม่งั้นค่าจากกล่องล้อม — ปัดเป็นมิลลิเมตร</summary>
    static double Or(double v, double box) => Math.Round(v > 0 ? v : box, 3);

    /// <summary>
    /// A null element, a missing parameter or an id that is not a Material all give null.
    /// </summary>
    static Material MaterialOf(Document doc, Element e)
        => e == null ? null : doc.GetElement(e.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM)?.AsElementId() ?? ElementId.InvalidElementId) as Material;
}
