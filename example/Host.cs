// Example host: does Revit's part and no more. It reads the add-in manifest, loads the add-in, calls
// OnStartup, opens a model file as the active document, lists the ribbon buttons and runs the ones typed.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

static class Host
{
    [STAThread]
    static int Main(string[] args)
    {
        // Both the manifest and the model path are needed, while the third argument, the MCP link,
        // is optional; exit code 2 marks wrong usage.
        if (args.Length < 2) { Console.Error.WriteLine("usage: Host.exe <manifest.addin> <model.json> [MCP link]"); return 2; }
        XElement addIn = XDocument.Load(args[0]).Root.Element("AddIn");
        // The assembly named in the manifest is looked up in the manifest's own folder, so the
        // host works from any working directory.
        Assembly asm = Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[0])), addIn.Element("Assembly").Value));
        var app = (IExternalApplication)asm.CreateInstance(addIn.Element("FullClassName").Value);
        var ribbon = new UIControlledApplication();
        app.OnStartup(ribbon);
        // The link is saved through the add-in's own settings, as its settings form would.
        if (args.Length > 2) asm.GetType("WelvoLin.Cpm.Settings").GetProperty("Link").SetValue(null, args[2]);
        var ui = new UIApplication(new Autodesk.Revit.ApplicationServices.Application());
        ui.OpenAndActivateDocument(args[1]);
        // Buttons are gathered once, in panel order, from the WelvoLin tab that OnStartup created;
        // asking for a tab that was never created would throw here.
        var buttons = ribbon.GetRibbonPanels("WelvoLin").SelectMany(p => p.GetItems()).ToList();
        for (;;)
        {
            Console.WriteLine("\n" + ui.ActiveUIDocument.Document.Title + " — แท็บ WelvoLin:");
            for (int i = 0; i < buttons.Count; i++) Console.WriteLine($"  {i + 1}. {buttons[i].ItemText}");
            Console.Write("button number or name · select <ids> · quit> ");
            string line = Console.ReadLine()?.Trim();
            // End of input (ReadLine gives null) ends the loop just like quit, so OnShutdown still
            // runs.
            if (line == null || line == "quit") break;
            if (line.StartsWith("select"))
            {
                // Text after "select" is split on spaces and commas, so "select 12, 40" selects
                // ids 12 and 40; a token that is not a whole number makes long.Parse throw.
                ui.ActiveUIDocument.Selection.SetElementIds(line.Substring(6).Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => new ElementId(long.Parse(s))).ToList());
                continue;
            }
            // A number from 1 to the button count picks by position; anything else is matched
            // against the button text or its internal name, and no match simply shows the menu
            // again.
            PushButton b = int.TryParse(line, out int n) && n >= 1 && n <= buttons.Count ? buttons[n - 1]
                         : buttons.FirstOrDefault(x => x.ItemText == line || x.Name == line);
            if (b == null) continue;
            // A new command object is made for every run, so no instance state carries over
            // between runs.
            var cmd = (IExternalCommand)Assembly.LoadFrom(b.AssemblyName).CreateInstance(b.ClassName);
            string message = "";
            // message starts empty and may be set by the command through ref; it is printed after
            // the result only when not empty.
            Result r = cmd.Execute(new ExternalCommandData { Application = ui }, ref message, new ElementSet());
            Console.WriteLine(b.ItemText + ": " + r + (message.Length > 0 ? " — " + message : ""));
        }
        app.OnShutdown(ribbon);
        return 0;
    }
}
