/*
 * Checks the BIM export against small models built from JSON element lists. Each test builds a
 * document with Rig.Model, then runs either BimExport.Collect or the send command, and compares
 * the resulting groups, each element's level and category, and the sized items. Two helpers
 * flatten a model into an id-to-"level|category" map and an exported item into a pipe-joined
 * string, so a whole expectation reads as one array or dictionary. Lengths in the input are in
 * feet and the expected sizes are in metres, so 32.8084 becomes 10 and 0.65617 becomes 0.2.
 */
using System.Text.Json;
using System.Windows.Forms;
using Autodesk.Revit.UI;
using Xunit;

namespace WelvoLin.Cpm.Tests
{
    public class BimExportTests
    {
        static BimModel Collect(UIApplication ui) => BimExport.Collect(ui.ActiveUIDocument.Document, "2025");

        /// <summary>
        /// Maps every element id to the "level|category" of its group. ToDictionary throws on a
        /// repeated id, so an element placed in two groups fails the test.
        /// </summary>
        static Dictionary<string, string> Kinds(BimModel m)
            => m.Groups.SelectMany(g => g.Ids.Select(id => (id, g.Level + "|" + g.Category))).ToDictionary(x => x.id, x => x.Item2);

        /// <summary>
        /// Joins an item's fields in a fixed order. GetProperty throws if any field is missing, and
        /// numbers are printed with the invariant culture so 0.2 never turns into 0,2.
        /// </summary>
        static string Item(JsonElement i) => string.Join("|", new[] { "name", "mat", "n", "a", "b", "c", "z", "ext", "len", "vol", "area" }.Select(k => i.GetProperty(k))
            .Select(v => v.ValueKind == JsonValueKind.Number ? v.GetDouble().ToString(System.Globalization.CultureInfo.InvariantCulture) : v.GetString()));

        [Fact]
        public void SendSavesTheModelsGroupsAndSizedItemsWhenTheLinkFails()
        {
            // The link points at port 1 on localhost, where the test expects no server. The send
            // therefore fails and the command falls back to saving the model to a file.
            Settings.Link = "https://localhost:1/mcp"; Settings.Auto = true;
            // Worked example for the wall item "Ext 200|C240|1|0.2|10|3|0.2|1|10|6|30": width
            // 0.65617 ft gives 0.2, length 32.8084 ft gives 10, height 9.84252 ft gives 3, 211.888
            // ft³ gives 6 m³ and 322.917 ft² gives 30 m². The material C240 comes through the
            // type's structural material id 7, and ext is 1 for the Exterior function.
            UIApplication ui = Rig.Model(
                "{\"id\":7,\"class\":\"Material\",\"name\":\"C240\"}",
                "{\"id\":10,\"class\":\"WallType\",\"name\":\"Ext 200\",\"function\":\"Exterior\",\"params\":{\"WALL_ATTR_WIDTH_PARAM\":0.65617,\"STRUCTURAL_MATERIAL_PARAM\":{\"id\":7}}}",
                "{\"id\":100,\"class\":\"Wall\",\"category\":\"OST_Walls\",\"type\":10,\"level\":1,\"name\":\"Ext 200\",\"box\":[0,0,0,32.8084,0.65617,9.84252],\"curve\":32.8084,"
                    + "\"params\":{\"WALL_STRUCTURAL_SIGNIFICANT\":true,\"CURVE_ELEM_LENGTH\":32.8084,\"WALL_USER_HEIGHT_PARAM\":9.84252,\"HOST_VOLUME_COMPUTED\":211.888,\"HOST_AREA_COMPUTED\":322.917}}",
                "{\"id\":11,\"class\":\"FloorType\",\"name\":\"Slab 150\",\"params\":{\"FLOOR_ATTR_THICKNESS_PARAM\":0.49213}}",
                "{\"id\":110,\"class\":\"Floor\",\"category\":\"OST_Floors\",\"type\":11,\"level\":2,\"name\":\"Slab 150\",\"box\":[0,0,9.5,32.8084,16.4042,10],\"params\":{\"FLOOR_PARAM_IS_STRUCTURAL\":true}}",
                "{\"id\":15,\"class\":\"FamilySymbol\",\"name\":\"C30x50\",\"family\":\"Column\",\"params\":{\"STRUCTURAL_SECTION_COMMON_WIDTH\":0.98425,\"STRUCTURAL_SECTION_COMMON_HEIGHT\":1.64042,\"STRUCTURAL_MATERIAL_PARAM\":{\"id\":7}}}",
                "{\"id\":120,\"class\":\"FamilyInstance\",\"category\":\"OST_StructuralColumns\",\"type\":15,\"level\":1,\"name\":\"C30x50\",\"params\":{\"INSTANCE_LENGTH_PARAM\":9.84252}}",
                "{\"id\":16,\"class\":\"FamilySymbol\",\"name\":\"B20x40\",\"family\":\"Beam\",\"params\":{\"STRUCTURAL_SECTION_COMMON_WIDTH\":0.65617,\"STRUCTURAL_SECTION_COMMON_HEIGHT\":1.31234}}",
                "{\"id\":130,\"class\":\"FamilyInstance\",\"category\":\"OST_StructuralFraming\",\"type\":16,\"level\":2,\"name\":\"B20x40\",\"curve\":19.68504,\"params\":{\"CURVE_ELEM_LENGTH\":19.68504}}",
                "{\"id\":140,\"class\":\"FamilyInstance\",\"category\":\"OST_StructuralFoundation\",\"level\":1,\"name\":\"F1\",\"box\":[0,0,-3.28084,4.92126,3.28084,0]}");
            string path = Path.Combine(Rig.Temp(), "sent.json");
            // This is registered before Run, so it is waiting when the save dialog (a form whose
            // class is named DialogForm) appears. It types the path into the only editable combo
            // box and clicks Save.
            Rig.When<Form>(dlg =>
            {
                Rig.All<ComboBox>(dlg).Single(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
                Rig.Button(dlg, "Save").PerformClick();
            }, dlg => dlg.GetType().Name == "DialogForm");
            // The command reads "1" from the console, and everything it printed comes back for the
            // asserts.
            string said = Rig.Run(new CmdSend(), ui, "1\n");
            // Five elements means 100, 110, 120, 130 and 140; the types and the material are not
            // counted. The footing 140 counts even though it has no type.
            Assert.Contains("อ่านได้ 5 องค์ประกอบ · 2 ชั้น · 5 กลุ่ม · 5 ชนิด/ขนาด", said);
            Assert.Contains("ส่งไม่สำเร็จ", said);

            using (JsonDocument d = JsonDocument.Parse(File.ReadAllText(path)))
            {
                JsonElement root = d.RootElement;
                Assert.Equal(("cpm-bim-model", 2, "cpm"), (root.GetProperty("kind").GetString(), root.GetProperty("version").GetInt32(), root.GetProperty("target").GetString()));
                // Groups are ordered by level, then by a fixed category order rather than by input
                // order. For example, the footing 140 is last in the model yet first within L1.
                Assert.Equal(new[] { "L1|footing", "L1|wall", "L1|column", "L2|slab", "L2|beam" },
                    root.GetProperty("groups").EnumerateArray().Select(g => g.GetProperty("level").GetString() + "|" + g.GetProperty("cat").GetString()));
                // Column and beam names join family and type with " · ". The slab and beam have
                // empty material because their types set none. The footing's sizes come from its
                // box: 4.92126 by 3.28084 by 3.28084 ft gives 1.5, 1 and 1. Field z repeats a for
                // the wall, column and beam, and repeats c for the footing and slab.
                Assert.Equal(new[]
                {
                    "F1||1|1.5|1|1|1|0|0|0|0",
                    "Ext 200|C240|1|0.2|10|3|0.2|1|10|6|30",
                    "Column · C30x50|C240|1|0.3|0.5|3|0.3|0|0|0|0",
                    "Slab 150||1|10|5|0.15|0.15|0|0|0|0",
                    "Beam · B20x40||1|0.2|0.4|6|0.2|0|6|0|0",
                }, root.GetProperty("groups").EnumerateArray().SelectMany(g => g.GetProperty("items").EnumerateArray()).Select(Item));
            }
        }

        [Fact]
        public void SendOfAnEmptyModelOnlySaysSo()
        {
            // An empty model ends with Result.Failed after one message, and the command asks
            // nothing, so no console answers are supplied.
            Assert.Contains("ไม่พบองค์ประกอบในโมเดล", Rig.Run(new CmdSend(), Rig.Model(), "", Result.Failed));
        }

        [Fact]
        public void ClassifyFindsPilesMasonryAndFinishesAndDropsCurtainWalls()
        {
            // Piles are recognised either by the type's family name (141) or by the element's name
            // alone with no type (142). The curtain wall 102 is left out entirely. A structural
            // wall named RC stays a wall, while Block 100 and the non-structural RC 150 become
            // masonry.
            BimModel m = Collect(Rig.Model(
                "{\"id\":18,\"class\":\"FamilySymbol\",\"name\":\"D600\",\"family\":\"Pile-Bored\"}",
                "{\"id\":141,\"class\":\"FamilyInstance\",\"category\":\"OST_StructuralFoundation\",\"type\":18,\"level\":1,\"name\":\"D600\"}",
                "{\"id\":142,\"class\":\"FamilyInstance\",\"category\":\"OST_StructuralFoundation\",\"level\":1,\"name\":\"เสาเข็ม I-22\"}",
                "{\"id\":143,\"class\":\"FamilyInstance\",\"category\":\"OST_StructuralFoundation\",\"level\":1,\"name\":\"F1\"}",
                "{\"id\":12,\"class\":\"WallType\",\"name\":\"Storefront\",\"kind\":\"Curtain\"}",
                "{\"id\":13,\"class\":\"WallType\",\"name\":\"Generic\"}",
                "{\"id\":102,\"class\":\"Wall\",\"category\":\"OST_Walls\",\"type\":12,\"level\":1,\"name\":\"Storefront\"}",
                "{\"id\":103,\"class\":\"Wall\",\"category\":\"OST_Walls\",\"type\":13,\"level\":1,\"name\":\"RC 200\",\"params\":{\"WALL_STRUCTURAL_SIGNIFICANT\":true}}",
                "{\"id\":104,\"class\":\"Wall\",\"category\":\"OST_Walls\",\"type\":13,\"level\":1,\"name\":\"Block 100\",\"params\":{\"WALL_STRUCTURAL_SIGNIFICANT\":true}}",
                "{\"id\":105,\"class\":\"Wall\",\"category\":\"OST_Walls\",\"type\":13,\"level\":1,\"name\":\"RC 150\"}",
                "{\"id\":14,\"class\":\"FloorType\",\"name\":\"Thin\",\"params\":{\"FLOOR_ATTR_THICKNESS_PARAM\":0.1}}",
                "{\"id\":15,\"class\":\"FloorType\",\"name\":\"Thick\",\"params\":{\"FLOOR_ATTR_THICKNESS_PARAM\":0.5}}",
                "{\"id\":111,\"class\":\"Floor\",\"category\":\"OST_Floors\",\"type\":14,\"level\":1,\"name\":\"Screed\"}",
                "{\"id\":112,\"class\":\"Floor\",\"category\":\"OST_Floors\",\"type\":14,\"level\":1,\"name\":\"Screed\",\"params\":{\"FLOOR_PARAM_IS_STRUCTURAL\":true}}",
                "{\"id\":113,\"class\":\"Floor\",\"category\":\"OST_Floors\",\"type\":15,\"level\":1,\"name\":\"Slab\"}",
                "{\"id\":114,\"class\":\"Floor\",\"category\":\"OST_Floors\",\"type\":15,\"level\":1,\"name\":\"Vinyl\",\"params\":{\"FLOOR_PARAM_IS_STRUCTURAL\":true}}"));
            // Floors: the thin type is a finish unless flagged structural (111 against 112), and
            // the thick type is a slab. The name Vinyl still makes 114 a finish despite its
            // structural flag.
            Assert.Equal(new Dictionary<string, string>
            {
                ["141"] = "L1|pile", ["142"] = "L1|pile", ["143"] = "L1|footing", ["103"] = "L1|wall", ["104"] = "L1|masonry", ["105"] = "L1|masonry",
                ["111"] = "L1|finish", ["112"] = "L1|slab", ["113"] = "L1|slab", ["114"] = "L1|finish",
            }, Kinds(m));
        }

        [Fact]
        public void CollectFindsTheLevelFromTheBoundingBoxAndSkipsNestedAndUnchosenOptionElements()
        {
            // Element 180 has no level and its box runs from 9.3504 to 10 ft, yet it lands on L2
            // at 10 ft. So the level is not simply the highest one at or below the box bottom.
            // Element 181 lies wholly below L1 and still gets L1.
            BimModel m = Collect(Rig.Model(
                "{\"id\":5,\"class\":\"DesignOption\",\"name\":\"A\",\"primary\":true}",
                "{\"id\":6,\"class\":\"DesignOption\",\"name\":\"B\"}",
                "{\"id\":180,\"class\":\"Element\",\"category\":\"OST_GenericModel\",\"name\":\"G\",\"box\":[0,0,9.3504,1,1,10]}",
                "{\"id\":181,\"class\":\"Element\",\"category\":\"OST_GenericModel\",\"name\":\"G\",\"box\":[0,0,-16.4,1,1,-15]}",
                "{\"id\":182,\"class\":\"Element\",\"category\":\"OST_GenericModel\",\"name\":\"G\"}",
                "{\"id\":183,\"class\":\"FamilyInstance\",\"category\":\"OST_GenericModel\",\"name\":\"G\",\"params\":{\"SCHEDULE_LEVEL_PARAM\":{\"id\":2}}}",
                "{\"id\":184,\"class\":\"FamilyInstance\",\"category\":\"OST_GenericModel\",\"level\":1,\"name\":\"G\",\"super\":183}",
                "{\"id\":185,\"class\":\"Element\",\"category\":\"OST_GenericModel\",\"level\":1,\"name\":\"G\",\"option\":6}",
                "{\"id\":186,\"class\":\"Element\",\"category\":\"OST_GenericModel\",\"level\":1,\"name\":\"G\",\"option\":5}"));
            // Element 183 takes L2 from its schedule level parameter. Absent from the result are
            // 182 (no level and no box), the nested 184, and 185 (in the non-primary option 6);
            // 186 in the primary option stays.
            Assert.Equal(new Dictionary<string, string> { ["180"] = "L2|generic", ["181"] = "L1|generic", ["183"] = "L2|generic", ["186"] = "L1|generic" }, Kinds(m));
            // Four elements are collected, but only one of the three left out is counted as
            // skipped.
            Assert.Equal((4, 1), (m.Elements, m.Skipped));
        }

        [Fact]
        public void ItemsOfEqualCentimetreSizesMerge()
        {
            // Builds a column that differs from the others only in its section width in feet; the
            // height and length are the same for every column.
            string column(int id, double width) => "{\"id\":" + id + ",\"class\":\"FamilyInstance\",\"category\":\"OST_StructuralColumns\",\"type\":15,\"level\":1,\"name\":\"C\",\"params\":{"
                + "\"STRUCTURAL_SECTION_COMMON_WIDTH\":" + width + ",\"STRUCTURAL_SECTION_COMMON_HEIGHT\":0.98425,\"INSTANCE_LENGTH_PARAM\":9.84252}}";
            BimModel m = Collect(Rig.Model("{\"id\":15,\"class\":\"FamilySymbol\",\"name\":\"C\",\"family\":\"Col\"}",
                column(120, 0.99738), column(121, 0.97113), column(122, 1.04987)));
            // Worked example: 0.99738 ft is 30.4 cm and 0.97113 ft is 29.6 cm, both 30 cm to the
            // centimetre, so they merge into one item of quantity 2. That item keeps the first
            // width, 0.304. Width 1.04987 ft is 32 cm and stays a separate item.
            Assert.Equal(new[] { (2, 0.304), (1, 0.32) }, m.Groups.Single().Items.Values.Select(i => (i.Quantity, i.Width)));
        }
    }
}
