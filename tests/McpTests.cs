using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace WelvoLin.Cpm.Tests
{
    public class McpTests
    {
        [Fact]
        public void SendForBoqDeliversTheModelWithItsRowsOverTheLink()
        {
            Settings.Link = Rig.Link; Settings.Auto = true;
            UIApplication ui = Rig.Open(Rig.Sample("model.json"));
            Document doc = ui.ActiveUIDocument.Document;
            using (var t = new Transaction(doc, "BOQ"))
            {
                t.Start();
                BoqCatalog.Set(doc.GetElement(new ElementId(100)), "metalWall", new Dictionary<string, object> { ["itemDescription"] = "MS 0.5" });
                t.Commit();
            }
            // The command reads "1" from the console, and its printout names the model's title.
            string said = Rig.Run(new CmdSendBoq(), ui, "1\n");
            Assert.Contains("รับโมเดล Sample House → BOQ แล้ว", said);

            string sent = new DirectoryInfo(Path.Combine(Rig.Data, "models")).GetFiles("*-boq.json").OrderBy(f => f.LastWriteTimeUtc).Last().FullName;
            using (JsonDocument d = JsonDocument.Parse(File.ReadAllText(sent)))
            {
                JsonElement root = d.RootElement;
                Assert.Equal(("boq", 3), (root.GetProperty("target").GetString(), root.GetProperty("version").GetInt32()));
                // ToDictionary throws on a repeated tbl, so each table appears once: metalWall
                // from the hand entry, cellular and trs from automatic classification.
                var rows = root.GetProperty("rows").EnumerateArray().ToDictionary(r => r.GetProperty("tbl").GetString());
                Assert.Equal(new[] { "metalWall", "cellular", "trs" }, rows.Keys);
                JsonElement wall = rows["metalWall"].GetProperty("row");
                // The sent row adds the measured length 9.14 and height 3.05 to the stored
                // description, although the stored row holds only the description.
                Assert.Equal(("MS 0.5", 9.14, 3.05), (wall.GetProperty("itemDescription").GetString(), wall.GetProperty("length").GetDouble(), wall.GetProperty("height").GetDouble()));
            }
        }

        [Fact]
        public void CallRefusesALinkThatIsNotHttpsBeforeAnyRequest()
        {
            Settings.Link = "http://localhost:1/mcp";
            // Only an https link is accepted, and the refusal is thrown before any connection is
            // tried.
            Assert.StartsWith("ยังไม่ได้ตั้งลิงก์ MCP", Assert.Throws<InvalidOperationException>(() => Mcp.Call("get_bim_schedule", "{}")).Message);
        }

        [Fact]
        public void CallReportsRpcErrorsToolErrorsAndRepliesThatAreNotJson()
        {
            Settings.Link = Rig.Link;
            // An RPC error's message passes through as is and a tool error carries the tool's own
            // text. After the path is changed, the 404 reply becomes a hint to check the link in
            // settings.
            Assert.Equal("Unknown tool: no_such_tool", Assert.Throws<InvalidOperationException>(() => Mcp.Call("no_such_tool", "")).Message);
            Assert.Contains("kind ต้องเป็น cpm-bim-model", Assert.Throws<InvalidOperationException>(() => Mcp.Call("submit_bim_model", "{\"kind\":\"x\"}")).Message);
            Settings.Link = Rig.Link.Replace("/mcp", "/other");
            Assert.Equal("เซิร์ฟเวอร์ตอบ 404 — ตรวจลิงก์ MCP ในหน้าตั้งค่า", Assert.Throws<InvalidOperationException>(() => Mcp.Call("get_bim_schedule", "{}")).Message);
        }
    }
}
