// Stand-in for Revit's API (Autodesk.Revit.DB): Revit is a host program that can't be had here.
// Only the types and members that the add-in and the example host call. A Document is opened from a
// JSON model file (see README): lengths in feet, built-in parameters by name in internal units.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory
    {
        /// <summary>
        /// Apart from OST_StructuralTruss, these numbers are not Revit's category ids (Revit's
        /// OST_Walls is -2000011), so a category id compared or saved as a number agrees only with
        /// this stub.
        /// </summary>
        OST_StructuralFoundation = -2000100, OST_Walls, OST_Floors, OST_StructuralColumns, OST_Columns, OST_StructuralFraming,
        OST_StructConnections, OST_Rebar, OST_GenericModel, OST_Ramps, OST_Stairs, OST_Roofs, OST_StructuralTruss = -2001336,
    }

    public enum BuiltInParameter
    {
        /// <summary>
        /// These numbers are not Revit's parameter ids; the stub finds a parameter by its name in
        /// the model file, so only the names matter here.
        /// </summary>
        WALL_BASE_CONSTRAINT = 1, FAMILY_LEVEL_PARAM, LEVEL_PARAM, SCHEDULE_LEVEL_PARAM, WALL_STRUCTURAL_SIGNIFICANT,
        FLOOR_PARAM_IS_STRUCTURAL, FLOOR_ATTR_THICKNESS_PARAM, ROOF_ATTR_THICKNESS_PARAM, HOST_VOLUME_COMPUTED, HOST_AREA_COMPUTED,
        CURVE_ELEM_LENGTH, STRUCTURAL_FRAME_CUT_LENGTH, STRUCTURAL_SECTION_SHAPE, RAMP_ATTR_SLOPE, WALL_ATTR_WIDTH_PARAM,
        WALL_USER_HEIGHT_PARAM, STRUCTURAL_SECTION_COMMON_WIDTH, STRUCTURAL_SECTION_COMMON_HEIGHT, INSTANCE_LENGTH_PARAM,
        STRUCTURAL_MATERIAL_PARAM,
    }

    public enum StorageType { None, Integer, Double, String, ElementId }
    public enum WallKind { Basic, Curtain }
    public enum WallFunction { Interior, Exterior }

    public class ElementId : IEquatable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1);
        public ElementId(long id) { Value = id; }
        public long Value { get; }
        public bool Equals(ElementId o) => !(o is null) && o.Value == Value;
        public override bool Equals(object o) => Equals(o as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public class XYZ
    {
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
    }

    public class Curve { public double Length { get; internal set; } }
    public class Location { }
    public class LocationCurve : Location { public Curve Curve { get; internal set; } }

    public class ForgeTypeId
    {
        internal readonly double PerFoot;
        internal ForgeTypeId(double perFoot) { PerFoot = perFoot; }
    }

    public static class UnitTypeId
    {
        public static readonly ForgeTypeId Meters = new ForgeTypeId(0.3048);
        public static readonly ForgeTypeId SquareMeters = new ForgeTypeId(0.3048 * 0.3048);
        public static readonly ForgeTypeId CubicMeters = new ForgeTypeId(0.3048 * 0.3048 * 0.3048);
    }

    public static class UnitUtils
    {
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unit) => value * unit.PerFoot;
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
    }

    public class Category
    {
        internal Category(BuiltInCategory c) { Id = new ElementId((long)c); Name = Regex.Replace(c.ToString().Substring(4), "(?<=[a-z])(?=[A-Z])", " "); }
        public ElementId Id { get; }
        public string Name { get; }
    }

    /// <summary>A parameter's value keeps its storage type: a JSON number is Double, true/false is
    /// Integer 1/0, {"int": n} Integer, {"id": n} ElementId, a string String.</summary>
    public class Parameter
    {
        readonly object v;
        internal Parameter(JsonElement j)
        {
            v = j.ValueKind == JsonValueKind.Number ? j.GetDouble()
              : j.ValueKind == JsonValueKind.True || j.ValueKind == JsonValueKind.False ? (j.ValueKind == JsonValueKind.True ? 1 : 0)
              : j.ValueKind == JsonValueKind.String ? j.GetString()
              : j.ValueKind != JsonValueKind.Object ? null
              : j.TryGetProperty("id", out JsonElement id) ? new ElementId(id.GetInt64()) : (object)j.GetProperty("int").GetInt32();
        }
        public StorageType StorageType => v is double ? StorageType.Double : v is int ? StorageType.Integer
            : v is ElementId ? StorageType.ElementId : v is string ? StorageType.String : StorageType.None;
        public bool HasValue => v != null;
        public double AsDouble() => v is double d ? d : 0;
        public int AsInteger() => v is int i ? i : 0;
        public ElementId AsElementId() => v as ElementId ?? ElementId.InvalidElementId;
    }

    /// <summary>An element reads everything from its JSON object in the model file.</summary>
    public class Element
    {
        internal Document Doc;
        internal JsonElement J;
        readonly Dictionary<Guid, Entity> entities = new Dictionary<Guid, Entity>();

        internal string Str(string k) => J.TryGetProperty(k, out JsonElement v) ? v.ToString() : null;
        internal bool Flag(string k) => J.TryGetProperty(k, out JsonElement v) && v.ValueKind == JsonValueKind.True;
        internal ElementId Ref(string k) => J.TryGetProperty(k, out JsonElement v) ? new ElementId(v.GetInt64()) : ElementId.InvalidElementId;
        internal Element Get(string k) => Doc.GetElement(Ref(k));

        public ElementId Id => Ref("id");
        public string Name => Str("name") ?? "";
        public Category Category => Str("category") is string c ? new Category((BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), c)) : null;
        public ElementId LevelId => Ref("level");
        public DesignOption DesignOption => Get("option") as DesignOption;
        /// <summary>
        /// An element without "curve" gets null here, where Revit gives point-placed elements a
        /// LocationPoint; the curve keeps only its length.
        /// </summary>
        public Location Location => J.TryGetProperty("curve", out JsonElement c) ? new LocationCurve { Curve = new Curve { Length = c.GetDouble() } } : null;
        public ElementId GetTypeId() => Ref("type");

        public Parameter get_Parameter(BuiltInParameter p)
            => J.TryGetProperty("params", out JsonElement ps) && ps.TryGetProperty(p.ToString(), out JsonElement v) ? new Parameter(v) : null;

        /// <summary>"box": [minX, minY, minZ, maxX, maxY, maxZ] in feet; the view is not used.</summary>
        public BoundingBoxXYZ get_BoundingBox(View view)
        {
            if (!J.TryGetProperty("box", out JsonElement b)) return null;
            double[] c = b.EnumerateArray().Select(x => x.GetDouble()).ToArray();
            return new BoundingBoxXYZ { Min = new XYZ(c[0], c[1], c[2]), Max = new XYZ(c[3], c[4], c[5]) };
        }

        public Entity GetEntity(Schema schema) => entities.TryGetValue(schema.GUID, out Entity e) ? e : new Entity();
        public void SetEntity(Entity entity) { Doc.Change(); entities[entity.Schema.GUID] = entity; }
        public bool DeleteEntity(Schema schema) { Doc.Change(); return entities.Remove(schema.GUID); }
        public bool IsHidden(View view) => view.Hidden.Contains(Id.Value);
        public bool CanBeHidden(View view) => Category != null;
    }

    public class ElementType : Element { }
    public class FamilySymbol : ElementType { public string FamilyName => Str("family") ?? ""; }
    public class FloorType : ElementType { }
    public class WallType : ElementType
    {
        public WallKind Kind => (WallKind)Enum.Parse(typeof(WallKind), Str("kind") ?? "Basic");
        public WallFunction Function => (WallFunction)Enum.Parse(typeof(WallFunction), Str("function") ?? "Interior");
    }
    public class Level : Element { public double Elevation => J.GetProperty("elev").GetDouble(); }
    public class Material : Element { }
    public class DesignOption : Element { public bool IsPrimary => Flag("primary"); }
    public class FillPattern { public bool IsSolidFill { get; internal set; } }
    public class FillPatternElement : Element { public FillPattern GetFillPattern() => new FillPattern { IsSolidFill = Flag("solid") }; }
    public class Wall : Element
    {
        public WallType WallType => Get("type") as WallType;
        public double Width => WallType?.get_Parameter(BuiltInParameter.WALL_ATTR_WIDTH_PARAM)?.AsDouble() ?? 0;
    }
    public class Floor : Element { public FloorType FloorType => Get("type") as FloorType; }
    public class FamilyInstance : Element
    {
        public FamilySymbol Symbol => Get("type") as FamilySymbol;
        public Element Host => Get("host");
        public Element SuperComponent => Get("super");
    }

    public class OverrideGraphicSettings
    {
        public ElementId SurfaceForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public Color SurfaceForegroundPatternColor { get; private set; }
        public ElementId CutForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public Color CutForegroundPatternColor { get; private set; }
        public Color ProjectionLineColor { get; private set; }
        public int Transparency { get; private set; }
        public bool Halftone { get; private set; }
        public void SetSurfaceForegroundPatternId(ElementId id) => SurfaceForegroundPatternId = id;
        public void SetSurfaceForegroundPatternColor(Color c) => SurfaceForegroundPatternColor = c;
        public void SetCutForegroundPatternId(ElementId id) => CutForegroundPatternId = id;
        public void SetCutForegroundPatternColor(Color c) => CutForegroundPatternColor = c;
        public void SetProjectionLineColor(Color c) => ProjectionLineColor = c;
        public void SetSurfaceTransparency(int t) => Transparency = t;
        public void SetHalftone(bool h) => Halftone = h;
    }

    /// <summary>A view keeps its own element overrides and hidden elements; "templated": true
    /// refuses overrides, as a view template would.</summary>
    public class View : Element
    {
        readonly Dictionary<long, OverrideGraphicSettings> overrides = new Dictionary<long, OverrideGraphicSettings>();
        internal readonly HashSet<long> Hidden = new HashSet<long>();
        public bool AreGraphicsOverridesAllowed() => !Flag("templated");
        public OverrideGraphicSettings GetElementOverrides(ElementId id) => overrides.TryGetValue(id.Value, out OverrideGraphicSettings o) ? o : new OverrideGraphicSettings();
        public void SetElementOverrides(ElementId id, OverrideGraphicSettings o) { Doc.Change(); overrides[id.Value] = o; }
        public void HideElements(ICollection<ElementId> ids) { Doc.Change(); foreach (ElementId id in ids) Hidden.Add(id.Value); }
        public void UnhideElements(ICollection<ElementId> ids) { Doc.Change(); foreach (ElementId id in ids) Hidden.Remove(id.Value); }
    }

    public class Reference
    {
        public Reference(ElementId id) { ElementId = id; }
        public ElementId ElementId { get; }
    }

    public class ElementSet { }

    /// <summary>The model file: {"title", "elements": [{"id", "class", "category", "type", "level", "name",
    /// "box", "curve", "params", ...}]}; the active view is the first View.</summary>
    public class Document
    {
        static readonly Type[] CLASSES =
        {
            typeof(Element), typeof(ElementType), typeof(FamilySymbol), typeof(FloorType), typeof(WallType), typeof(Level),
            typeof(Material), typeof(DesignOption), typeof(FillPatternElement), typeof(View), typeof(Wall), typeof(Floor),
            typeof(FamilyInstance), typeof(Structure.Truss),
        };
        readonly Dictionary<long, Element> els = new Dictionary<long, Element>();
        internal object Open;

        internal Document(string path)
        {
            PathName = Path.GetFullPath(path);
            using (JsonDocument d = JsonDocument.Parse(File.ReadAllText(path)))
            {
                JsonElement root = d.RootElement.Clone();
                Title = root.TryGetProperty("title", out JsonElement t) ? t.GetString() : Path.GetFileNameWithoutExtension(path);
                IsFamilyDocument = root.TryGetProperty("family", out JsonElement f) && f.ValueKind == JsonValueKind.True;
                foreach (JsonElement j in root.GetProperty("elements").EnumerateArray())
                {
                    string cls = j.TryGetProperty("class", out JsonElement c) ? c.GetString() : "Element";
                    var e = (Element)Activator.CreateInstance(CLASSES.First(x => x.Name == cls));
                    e.Doc = this; e.J = j;
                    els.Add(e.Id.Value, e);
                }
            }
            ActiveView = els.Values.OfType<View>().FirstOrDefault();
        }

        public string Title { get; }
        public string PathName { get; }
        public bool IsFamilyDocument { get; }
        public View ActiveView { get; }
        internal IEnumerable<Element> Elements => els.Values;

        public Element GetElement(ElementId id) => id != null && els.TryGetValue(id.Value, out Element e) ? e : null;

        internal void Change()
        {
            // This throws System.InvalidOperationException, while Revit throws its own
            // ModificationOutsideTransactionException, so a catch written for Revit's type would
            // not catch this.
            if (Open == null) throw new InvalidOperationException("Modification of the document is forbidden outside of a started transaction.");
        }
    }

    public class Transaction : IDisposable
    {
        readonly Document doc;
        /// <summary>
        /// The name is ignored here; Revit needs a name before Start.
        /// </summary>
        public Transaction(Document doc, string name) { this.doc = doc; }
        public void Start()
        {
            if (doc.Open != null) throw new InvalidOperationException("Another transaction is already open.");
            doc.Open = this;
        }
        /// <summary>
        /// Commit and Dispose do the same here, and changes made stay either way, while Revit rolls
        /// back a started transaction that is disposed without a commit; Revit's Commit also
        /// returns a TransactionStatus.
        /// </summary>
        public void Commit() => Dispose();
        public void Dispose() { if (doc.Open == this) doc.Open = null; }
    }

    /// <summary>
    /// The group ignores its document and name and only records whether it was started; Assimilate
    /// merges nothing here, unlike Revit, which merges the group's transactions into one undo step.
    /// </summary>
    public class TransactionGroup
    {
        bool started;
        public TransactionGroup(Document doc, string name) { }
        public void Start() => started = true;
        public bool HasStarted() => started;
        public void Assimilate() => started = false;
    }

    public abstract class ElementFilter { internal abstract bool Passes(Element e); }

    public class ElementMulticategoryFilter : ElementFilter
    {
        readonly HashSet<long> cats;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) { cats = new HashSet<long>(categories.Select(c => (long)c)); }
        internal override bool Passes(Element e) => e.Category != null && cats.Contains(e.Category.Id.Value);
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        IEnumerable<Element> q;
        public FilteredElementCollector(Document doc) { q = doc.Elements; }
        public FilteredElementCollector WhereElementIsNotElementType() { q = q.Where(e => !(e is ElementType)); return this; }
        public FilteredElementCollector WherePasses(ElementFilter filter) { q = q.Where(filter.Passes); return this; }
        public FilteredElementCollector OfClass(Type type) { q = q.Where(type.IsInstanceOfType); return this; }
        /// <summary>
        /// Enumerating with no filter applied gives every element here, while Revit throws for a
        /// collector with no filter.
        /// </summary>
        public IEnumerator<Element> GetEnumerator() => q.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public class Truss : Element
    {
        public ICollection<ElementId> Members => J.TryGetProperty("members", out JsonElement m)
            ? m.EnumerateArray().Select(x => new ElementId(x.GetInt64())).ToList() : new List<ElementId>();
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        /// <summary>
        /// Always "2025" here, while Revit reports the release that is running.
        /// </summary>
        public string VersionNumber => "2025";
        public DB.Document OpenDocumentFile(string path) => new DB.Document(path);
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class OperationCanceledException : Exception { public OperationCanceledException(string message) : base(message) { } }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute { public TransactionAttribute(TransactionMode mode) { Mode = mode; } public TransactionMode Mode { get; } }
}
