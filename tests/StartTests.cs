/*
 * Tests that the add-in manifest points at the application class that builds the ribbon, that the
 * about command reports the version and every catalogue label, and that the settings form refuses
 * an http link but saves an https one. All three share the Rig helper, which opens sample models,
 * runs commands and acts on forms as they appear, and the settings test also depends on the static
 * Settings values.
 */
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Autodesk.Revit.UI;
using Xunit;

namespace WelvoLin.Cpm.Tests
{
    public class StartTests
    {
        [Fact]
        public void ManifestAppMakesTheRibbonTabWithEightCommandButtons()
        {
            // Checking the manifest's assembly and class name against the built assembly makes a
            // renamed class or file fail here rather than inside Revit.
            XElement addIn = XDocument.Load(Path.Combine(Rig.Root, "src", "WelvoLin.Cpm.addin")).Root.Element("AddIn");
            Assert.Equal(Path.GetFileName(typeof(App).Assembly.Location), addIn.Element("Assembly").Value);
            var app = (IExternalApplication)typeof(App).Assembly.CreateInstance(addIn.Element("FullClassName").Value);
            var ribbon = new UIControlledApplication();
            Assert.Equal(Result.Succeeded, app.OnStartup(ribbon));
            var buttons = ribbon.GetRibbonPanels("WelvoLin").SelectMany(p => p.GetItems()).ToList();
            Assert.Equal(8, buttons.Count);
            // Each button's assembly path and class name must create a command, so a button
            // pointing at a missing class fails.
            Assert.All(buttons, b => Assert.IsAssignableFrom<IExternalCommand>(Assembly.LoadFrom(b.AssemblyName).CreateInstance(b.ClassName)));
            Assert.Contains(buttons, b => b.ItemText == "ตั้งค่า" && b.ClassName == typeof(CmdSettings).FullName);
            Assert.Contains(buttons, b => b.ItemText == "ส่งโมเดลไปถอด BOQ" && b.ClassName == typeof(CmdSendBoq).FullName);
            Assert.Equal(Result.Succeeded, app.OnShutdown(ribbon));
        }

        [Fact]
        public void AboutShowsTheVersionAndEveryCatalogueTable()
        {
            string said = Rig.Run(new CmdAbout(), Rig.Open(Rig.Sample("model.json")), "");
            Assert.Contains("v1.0.0", said);
            Assert.All(new[] { "Conventional Pile (2020 Version)", "Steel Truss", "Cellular Beam", "PEB Frame", "Metal Sheet Wall", "Timber Frame" },
                label => Assert.Contains(label, said));
        }

        [Fact]
        public void SettingsFormRefusesAnHttpLinkAndSavesAnHttpsLinkWithTheAutoOption()
        {
            // Settings is static, so starting from an empty link with auto on makes the later
            // assertions show only what the form saved.
            Settings.Link = ""; Settings.Auto = true;
            Rig.When<SettingsForm>(f =>
            {
                TextBox link = Rig.All<TextBox>(f).Single();
                link.Text = "http://example.test/mcp";
                // Closes any other form that opens during the click, so PerformClick does not
                // block on it.
                Rig.When<Form>(box => box.Close(), box => !(box is SettingsForm));
                Rig.Button(f, "บันทึก").PerformClick();
                // DialogResult stays None, so the form stays open and nothing is stored.
                Assert.Equal(DialogResult.None, f.DialogResult);
                Assert.Equal("", Settings.Link);
                // The surrounding spaces check that the saved link is trimmed.
                link.Text = " https://example.test/mcp ";
                Rig.All<CheckBox>(f).Single().Checked = false;
                Rig.Button(f, "บันทึก").PerformClick();
            });
            // Running the command shows the form and so fires the handler above; the assertions
            // below read what it saved.
            Rig.Run(new CmdSettings(), Rig.Open(Rig.Sample("model.json")), "");
            Assert.Equal("https://example.test/mcp", Settings.Link);
            Assert.False(Settings.Auto);
        }
    }
}
