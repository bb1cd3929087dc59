// Stand-in for Revit's user-interface API (Autodesk.Revit.UI): Revit can't be had here. TaskDialog and
// PickObjects work on the console: they print their text and read the user's answer from standard input.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result { Succeeded, Failed, Cancelled }

    public interface IExternalCommand { Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements); }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public class UIApplication
    {
        public UIApplication(ApplicationServices.Application application) { Application = application; }
        public ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument { get; private set; }
        public UIDocument OpenAndActivateDocument(string path) => ActiveUIDocument = new UIDocument(Application.OpenDocumentFile(path));
    }

    public class ExternalCommandData { public UIApplication Application { get; set; } }

    public class UIDocument
    {
        public UIDocument(Document document) { Document = document; }
        public Document Document { get; }
        public Selection.Selection Selection { get; } = new Selection.Selection();
        /// <summary>
        /// Does nothing here; Revit redraws the active view.
        /// </summary>
        public void RefreshActiveView() { }
    }

    public class PushButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) { Name = name; Text = text; AssemblyName = assemblyName; ClassName = className; }
        public string Name { get; }
        public string Text { get; }
        public string AssemblyName { get; }
        public string ClassName { get; }
    }

    public class PushButton
    {
        internal PushButton(PushButtonData d) { Data = d; }
        internal readonly PushButtonData Data;
        public string Name => Data.Name;
        public string ItemText => Data.Text;
        public string AssemblyName => Data.AssemblyName;
        public string ClassName => Data.ClassName;
    }

    public class RibbonPanel
    {
        readonly List<PushButton> items = new List<PushButton>();
        public PushButton AddItem(PushButtonData data) { var b = new PushButton(data); items.Add(b); return b; }
        public IList<PushButton> GetItems() => items;
    }

    /// <summary>What Revit hands an add-in at startup: its ribbon tabs and panels.</summary>
    public class UIControlledApplication
    {
        readonly Dictionary<string, List<RibbonPanel>> tabs = new Dictionary<string, List<RibbonPanel>>();
        public void CreateRibbonTab(string tabName) => tabs.Add(tabName, new List<RibbonPanel>());
        public RibbonPanel CreateRibbonPanel(string tabName, string panelName) { var p = new RibbonPanel(); tabs[tabName].Add(p); return p; }
        public List<RibbonPanel> GetRibbonPanels(string tabName) => tabs[tabName];
    }

    [Flags] public enum TaskDialogCommonButtons { None = 0, Cancel = 8 }
    public enum TaskDialogCommandLinkId { CommandLink1 = 1, CommandLink2 }
    public enum TaskDialogResult { Cancel, Close, CommandLink1, CommandLink2 }

    /// <summary>Prints its text and numbered command links; with links it reads the chosen number
    /// from standard input, and an empty line or the end of input is Cancel.</summary>
    public class TaskDialog
    {
        readonly string title;
        readonly List<(TaskDialogCommandLinkId Id, string Text)> links = new List<(TaskDialogCommandLinkId, string)>();
        public TaskDialog(string title) { this.title = title; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public string FooterText { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; }
        public void AddCommandLink(TaskDialogCommandLinkId id, string text) => links.Add((id, text));

        public static TaskDialogResult Show(string title, string text) => new TaskDialog(title) { MainContent = text }.Show();

        public TaskDialogResult Show()
        {
            Console.WriteLine("== " + title + " ==");
            foreach (string s in new[] { MainInstruction, MainContent, FooterText }.Where(s => !string.IsNullOrEmpty(s))) Console.WriteLine(s);
            // CommonButtons is never read, so no Cancel button is shown; any answer that is not a
            // link number counts as Cancel.
            if (links.Count == 0) return TaskDialogResult.Close;
            foreach (var l in links) Console.WriteLine($"  {(int)l.Id}. {l.Text.Replace("\n", "\n     ")}");
            Console.Write("> ");
            string answer = Console.ReadLine()?.Trim();
            foreach (var l in links)
                if (answer == ((int)l.Id).ToString()) return (TaskDialogResult)Enum.Parse(typeof(TaskDialogResult), l.Id.ToString());
            return TaskDialogResult.Cancel;
        }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Element }

    public class Selection
    {
        List<ElementId> ids = new List<ElementId>();
        public ICollection<ElementId> GetElementIds() => ids.ToList();
        public void SetElementIds(ICollection<ElementId> elementIds) => ids = elementIds.ToList();

        /// <summary>Reads element ids (separated by spaces or commas) from standard input; an empty
        /// line or the end of input is the user cancelling.</summary>
        public IList<Reference> PickObjects(ObjectType type, string prompt)
        {
            Console.Write(prompt + "\nids> ");
            string line = Console.ReadLine();
            // The object type is ignored, and the ids typed are not checked against the document,
            // while Revit only lets existing elements be picked.
            if (string.IsNullOrWhiteSpace(line)) throw new Exceptions.OperationCanceledException("The user aborted the pick operation.");
            return line.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => new Reference(new ElementId(long.Parse(s)))).ToList();
        }
    }
}
