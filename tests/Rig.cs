using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices { sealed class ModuleInitializerAttribute : Attribute { } }

namespace WelvoLin.Cpm.Tests
{
    /// <summary>Runs the add-in the way the example host does: a model file as the active document,
    /// commands executed with console answers, forms driven while they are shown.</summary>
    static class Rig
    {
        public static readonly string Root = Up(AppContext.BaseDirectory);
        public static string Sample(string name) => Path.Combine(Root, "example", name);
        static string Up(string d) => Directory.Exists(Path.Combine(d, "stubs")) ? d : Up(Path.GetDirectoryName(d.TrimEnd('/')));

        /// <summary>Settings (and Mono's trusted certificates) go to a temporary folder, never to a real user's.</summary>
        [ModuleInitializer]
        internal static void Init() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Temp());

        public static string Temp() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cpm-" + Guid.NewGuid().ToString("N"))).FullName;

        public static UIApplication Open(string path)
        {
            var ui = new UIApplication(new Autodesk.Revit.ApplicationServices.Application());
            ui.OpenAndActivateDocument(path);
            return ui;
        }

        /// <summary>A small model: levels L1 (0 ft) and L2 (10 ft), a view, then the given elements.</summary>
        public static UIApplication Model(params string[] elements)
        {
            string path = Path.Combine(Temp(), "model.json");
            File.WriteAllText(path, "{\"title\":\"T\",\"elements\":[" + string.Join(",", new[] {
                "{\"id\":1,\"class\":\"Level\",\"name\":\"L1\",\"elev\":0}", "{\"id\":2,\"class\":\"Level\",\"name\":\"L2\",\"elev\":10}",
                "{\"id\":9,\"class\":\"View\",\"name\":\"3D\"}" }.Concat(elements)) + "]}");
            return Open(path);
        }

        /// <summary>Executes a command with the given console answers; returns what it printed.</summary>
        public static string Run(IExternalCommand cmd, UIApplication ui, string answers, Result expect = Result.Succeeded)
        {
            TextReader oldIn = Console.In; TextWriter oldOut = Console.Out;
            var output = new StringWriter();
            Console.SetIn(new StringReader(answers)); Console.SetOut(output);
            try
            {
                string message = "";
                Assert.Equal(expect, cmd.Execute(new ExternalCommandData { Application = ui }, ref message, new ElementSet()));
            }
            finally { Console.SetIn(oldIn); Console.SetOut(oldOut); }
            Rethrow();
            return output.ToString();
        }

        static Exception failure;

        /// <summary>When a form picked by <paramref name="pick"/> is shown, runs <paramref name="act"/> on it;
        /// a failure (or 30 s without the form) closes every form and is thrown by Run.</summary>
        public static void When<T>(Action<T> act, Func<T, bool> pick = null) where T : Form
        {
            var timer = new Timer { Interval = 50 };
            var clock = Stopwatch.StartNew();
            timer.Tick += (s, e) =>
            {
                T f = Application.OpenForms.OfType<T>().FirstOrDefault(x => x.Visible && (pick == null || pick(x)));
                if (f == null && clock.Elapsed.TotalSeconds < 30) return;
                timer.Dispose();
                try
                {
                    if (f == null) throw new TimeoutException(typeof(T).Name + " was not shown");
                    Application.DoEvents();
                    act(f);
                    Application.DoEvents();
                }
                catch (Exception ex)
                {
                    failure = failure ?? ex;
                    foreach (Form o in Application.OpenForms.Cast<Form>().ToList()) o.Close();
                }
            };
            timer.Start();
        }

        public static void Rethrow()
        {
            Exception f = failure; failure = null;
            if (f != null) throw new Exception("while the form was shown: " + f.Message, f);
        }

        public static IEnumerable<T> All<T>(Control root) where T : Control
            => root.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : new T[0]).Concat(All<T>(c)));

        public static Button Button(Control root, string text) => All<Button>(root).First(b => b.Text == text);

        /// <summary>The MCP stand-in, started as the start command starts it, with the sample schedule in its folder.</summary>
        public static string Data;
        static string link;
        public static string Link
        {
            get
            {
                if (link != null) return link;
                Data = Temp();
                File.Copy(Sample("schedule.bimsched.json"), Path.Combine(Data, "schedule.bimsched.json"));
                var p = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(Root, "stubs", "mcp", "server.py")}\" \"{Data}\"")
                { UseShellExecute = false, RedirectStandardOutput = true });
                return link = p.StandardOutput.ReadLine();
            }
        }
    }
}
