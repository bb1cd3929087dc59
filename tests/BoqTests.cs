/*
 * Drives the BOQ catalogue and its forms against the sample model. Tests assign tables through
 * BoqForm, read the summary shown by CmdBoqSum, and call BoqCatalog's Options, Row and Auto
 * directly. Hand entries are written with BoqCatalog.Set inside a transaction and read back with
 * Get, which returns null for an element without an entry. Settings.Auto is static and switches
 * automatic classification for whatever runs after it.
 */
using System.Reflection;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace WelvoLin.Cpm.Tests
{
    public class BoqTests
    {
        static Element El(UIApplication ui, long id) => ui.ActiveUIDocument.Document.GetElement(new ElementId(id));

        /// <summary>
        /// Revit changes need an open transaction, so the hand entry with an empty row is written
        /// between Start and Commit.
        /// </summary>
        static void Set(UIApplication ui, long id, string table)
        {
            using (var t = new Transaction(ui.ActiveUIDocument.Document, "BOQ")) { t.Start(); BoqCatalog.Set(El(ui, id), table, new Dictionary<string, object>()); t.Commit(); }
        }

        [Fact]
        public void FormAppliesATableToPickedElementsLeavingLinkedSizesOutAndClears()
        {
            UIApplication ui = Rig.Open(Rig.Sample("model.json"));
            // The form is driven while the command shows it; closing it at the end lets Run
            // return.
            Rig.When<BoqForm>(f =>
            {
                // The pick takes its element ids from the console answer "100 101" passed to Run.
                Rig.Button(f, "เลือกองค์ประกอบ…").PerformClick();
                Assert.Equal(new[] { new ElementId(100), new ElementId(101) }, ui.ActiveUIDocument.Selection.GetElementIds());
                ComboBox tables = Rig.All<ComboBox>(f).First();
                Assert.Equal("07 42 13  ·  Metal Sheet Wall", tables.Items[4]);
                tables.SelectedIndex = 4;
                Rig.All<TextBox>(f).First().Text = "Metal sheet 0.5 mm";
                // The stored row keeps only the typed description; sizes still linked to the model
                // are not written.
                Rig.Button(f, "กำหนดให้ 2 ชิ้นที่เลือก").PerformClick();
                Assert.Contains(Rig.All<Label>(f), l => l.Text == "กำหนด Metal Sheet Wall ให้ 2 ชิ้นแล้ว");
                foreach (long id in new long[] { 100, 101 })
                {
                    var entry = BoqCatalog.Get(El(ui, id)).Value;
                    Assert.Equal("metalWall", entry.tbl);
                    Assert.Equal(new Dictionary<string, object> { ["itemDescription"] = "Metal sheet 0.5 mm" }, entry.row);
                }

                // A size unlinked from the model is stored with the measured value as its number.
                Rig.All<CheckBox>(f).Where(c => c.Text.StartsWith("วัดจากโมเดล")).Last().Checked = false;
                // Processes pending UI messages so the unlinked size takes effect before the table
                // is applied again.
                Application.DoEvents();
                Rig.Button(f, "กำหนดให้ 2 ชิ้นที่เลือก").PerformClick();
                Assert.Equal(3.05, BoqCatalog.Get(El(ui, 101)).Value.row["height"]);

                Rig.Button(f, "ล้างรายการ").PerformClick();
                Assert.Null(BoqCatalog.Get(El(ui, 100)));
                Assert.Null(BoqCatalog.Get(El(ui, 101)));
                f.Close();
            });
            Rig.Run(new CmdBoq(), ui, "100 101\n");
        }

        static string[] Rows(ListView sum) => sum.Items.Cast<ListViewItem>().Select(i => string.Join("|", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))).ToArray();

        [Fact]
        public void SummaryCountsHandEntriesOverAutomaticOnesAndTheAutoOptionTurnsThemOff()
        {
            Settings.Auto = true;
            UIApplication ui = Rig.Open(Rig.Sample("model.json"));
            Set(ui, 100, "metalWall");
            Set(ui, 150, "peb");
            Rig.When<BoqForm>(f =>
            {
                ListView sum = Rig.All<ListView>(f).Single();
                // Each row reads table|source|count. The hand entries on 100 and 150 are listed
                // first. Element 150 is not counted a second time under trs, the table Auto gives
                // it.
                Assert.Equal(new[] { "Metal Sheet Wall|กำหนดเอง|1 ชิ้น", "PEB Frame|กำหนดเอง|1 ชิ้น", "Cellular Beam|จากหมวด/ชื่อ|1 ชิ้น" }, Rows(sum));
                // Unchecking the option writes false to Settings.Auto and immediately drops the
                // automatic Cellular Beam row.
                Rig.All<CheckBox>(f).Single(c => c.Text.StartsWith("จัดเข้าตาราง")).Checked = false;
                Assert.False(Settings.Auto);
                Assert.Equal(new[] { "Metal Sheet Wall|กำหนดเอง|1 ชิ้น", "PEB Frame|กำหนดเอง|1 ชิ้น" }, Rows(sum));

                // Double-clicking a row selects its elements in the model.
                sum.Items[1].Selected = true;
                // OnDoubleClick is protected, so it is invoked by reflection to raise DoubleClick
                // as a user's double-click would.
                typeof(Control).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(sum, new object[] { EventArgs.Empty });
                Assert.Equal(new[] { new ElementId(150) }, ui.ActiveUIDocument.Selection.GetElementIds());
                f.Close();
            });
            Rig.Run(new CmdBoqSum(), ui, "");
        }

        [Fact]
        public void OptionsFollowDependenciesThroughListIndexIntoLists()
        {
            // The ListIndex key joins the dependency values with \x01. The literal is split
            // because \x takes up to four hex digits, so "\x012" would be a single character. An
            // index of -1 means no options.
            var size = new CatField { Key = "size", Type = "sel", Options = { "any" }, Dependencies = new List<string> { "grade", "n" },
                                      ListIndex = new Dictionary<string, int> { ["A\x01" + "2"] = 1, ["B\x01" + "2"] = -1 } };
            var t = new CatTable { Fields = { new CatField { Key = "grade" }, new CatField { Key = "n", Data = 2.0 }, size } };
            // Worked example: n is not in the row, so its Data 2.0 supplies "2". Grade A with that
            // gives the key A, \x01, 2, which maps to index 1 and so to Lists[1].
            Assert.Same(BoqCatalog.Lists[1], BoqCatalog.Options(t, size, new Dictionary<string, object> { ["grade"] = "A" }));
            Assert.Null(BoqCatalog.Options(t, size, new Dictionary<string, object> { ["grade"] = "B" }));
            // A key missing from ListIndex falls back to the field's own Options list, returned as
            // the same instance.
            Assert.Same(size.Options, BoqCatalog.Options(t, size, new Dictionary<string, object> { ["grade"] = "C" }));

            var plain = new CatField { Options = { "x" } };
            // A field without dependencies returns its Options even for a null row; setting
            // NotApplicable overrides that with null.
            Assert.Same(plain.Options, BoqCatalog.Options(t, plain, null));
            plain.NotApplicable = true;
            Assert.Null(BoqCatalog.Options(t, plain, null));

            CatTable pile = BoqCatalog.Table("ConvP");
            // A catalogue table can point a field at a shared list: ConvP's cptGrade gets Lists[0]
            // even with an empty row.
            Assert.Same(BoqCatalog.Lists[0], BoqCatalog.Options(pile, pile.Field("cptGrade"), new Dictionary<string, object>()));
        }

        [Fact]
        public void RowFillsOnlyBlankGeometryFieldsWithPositiveMeasures()
        {
            var row = new Dictionary<string, object> { ["span"] = 5.0, ["itemDescription"] = "", ["rise"] = null };
            // span already holds 5.0 and is kept, while the blank description and the null rise
            // are dropped. H of 0 is not positive, so rise stays empty, and SLOPE 12 fills slope
            // as a double. L's 9.14 does not appear in the result.
            var r = BoqCatalog.Row("trs", row, new Dictionary<string, double> { ["L"] = 9.14, ["H"] = 0, ["SLOPE"] = 12 });
            Assert.Equal(new Dictionary<string, object> { ["span"] = 5.0, ["slope"] = 12.0 }, r);
        }

        [Fact]
        public void AutoGivesTrussesTrsAndNeverPicksATableWithoutKeyword()
        {
            Settings.Auto = true;
            UIApplication ui = Rig.Open(Rig.Sample("model.json"));
            // Only names carrying a keyword get a table. A concrete beam or a conventional pile
            // returns null rather than a nearest table.
            Assert.Equal("trs", BoqCatalog.Auto(El(ui, 150), "truss", "Howe Flat").Value.tbl);
            Assert.Equal("cellular", BoqCatalog.Auto(El(ui, 131), "beam", "Cellular Beam · CB 450").Value.tbl);
            Assert.Null(BoqCatalog.Auto(El(ui, 130), "beam", "Concrete-Rectangular Beam · B1 200x400"));
            Assert.Null(BoqCatalog.Auto(El(ui, 141), "pile", "Conventional Pile"));
            // With Auto off, even a keyword match returns null.
            Settings.Auto = false;
            Assert.Null(BoqCatalog.Auto(El(ui, 150), "truss", "Howe Flat"));
        }
    }
}
