/*
 * Tests the 4D schedule: Schedule.Parse reading cpm-bim-schedule JSON, Schedule4D.Status choosing
 * an activity's state on a date, and the Cmd4D, Form4D and CmdReset path that colours, hides and
 * restores linked elements of the sample model. Schedule.Current is static, so each test sets it
 * before running a command. Reds reads back the override colour the active view holds for every
 * element the current schedule links.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;
using View = Autodesk.Revit.DB.View;

namespace WelvoLin.Cpm.Tests
{
    public class ScheduleTests
    {
        /// <summary>
        /// A valid schedule up to the opening of its act list; tests append the acts and the
        /// closing brackets.
        /// </summary>
        const string HEAD = "{\"kind\":\"cpm-bim-schedule\",\"acts\":[";

        [Fact]
        public void ParseRefusesAnotherKindAMissingActListAndOtherDates()
        {
            // A wrong or missing kind gives FormatException and a missing act list gives
            // KeyNotFoundException. A day/month/year date also gives FormatException, because only
            // the year-month-day form is accepted.
            Assert.Throws<FormatException>(() => Schedule.Parse("{\"kind\":\"cpm-bim-model\",\"acts\":[]}"));
            Assert.Throws<FormatException>(() => Schedule.Parse("{\"acts\":[]}"));
            Assert.Throws<KeyNotFoundException>(() => Schedule.Parse("{\"kind\":\"cpm-bim-schedule\"}"));
            Assert.Throws<FormatException>(() => Schedule.Parse(HEAD + "{\"start\":\"15/03/2026\",\"finish\":\"2026-03-31\"}]}"));
        }

        [Fact]
        public void ParseReadsProjectPctCritAndElementIds()
        {
            // Mixed input types: the numeric id 7 becomes "7", els keeps 100 and "101" but drops
            // "x", pct "50" reads as 50, and crit 1 does not count as true.
            Schedule s = Schedule.Parse("{\"kind\":\"cpm-bim-schedule\",\"project\":{\"code\":\"P\",\"name\":\"N\",\"dataDate\":\"2026-03-15\"},\"acts\":["
                + "{\"id\":7,\"name\":\"A\",\"start\":\"2026-03-01\",\"finish\":\"2026-03-31\",\"pct\":50,\"crit\":true,\"els\":[100,\"101\",\"x\"]},"
                + "{\"id\":\"B\",\"start\":\"2026-04-01\",\"finish\":\"2026-04-02\",\"pct\":\"50\",\"crit\":1}]}");
            Assert.Equal(("P", "N", "2026-03-15"), (s.Code, s.Name, s.DataDate));
            Act a = s.Acts[0], b = s.Acts[1];
            Assert.Equal(("7", "A", new DateTime(2026, 3, 1), 50.0, true), (a.Id, a.Name, a.Start, a.Pct, a.Crit));
            Assert.Equal(new long[] { 100, 101 }, a.Els.Select(e => e.Value));
            // A missing name becomes an empty string and missing els an empty list.
            Assert.Equal(("B", "", 0.0, false), (b.Id, b.Name, b.Pct, b.Crit));
            Assert.Empty(b.Els);
            // First is the earliest start over all acts and Last the latest finish.
            Assert.Equal((new DateTime(2026, 3, 1), new DateTime(2026, 4, 2)), (s.First, s.Last));
        }

        [Fact]
        public void StatusCountsTheStartAndFinishDaysAsInProgress()
        {
            // Status compares whole days. A start at 08:00 counts from midnight of that day, a
            // finish day still counts at 18:00, and only the following day is Done.
            var a = new Act { Start = new DateTime(2026, 3, 1, 8, 0, 0), Finish = new DateTime(2026, 3, 31) };
            Assert.Equal(TaskState.Future, Schedule4D.Status(a, new DateTime(2026, 2, 28, 23, 0, 0)));
            Assert.Equal(TaskState.Progress, Schedule4D.Status(a, new DateTime(2026, 3, 1)));
            Assert.Equal(TaskState.Progress, Schedule4D.Status(a, new DateTime(2026, 3, 31, 18, 0, 0)));
            Assert.Equal(TaskState.Done, Schedule4D.Status(a, new DateTime(2026, 4, 1)));
            a.Crit = true;
            // Crit turns an in-progress date into Critical.
            Assert.Equal(TaskState.Critical, Schedule4D.Status(a, new DateTime(2026, 3, 15)));
        }

        static readonly long[] NOT_STARTED = { 150, 151, 152, 170, 171, 172 };

        /// <summary>The red of each linked element's 4D colour, or 0 for none.</summary>
        static Dictionary<long, int> Reds(Document doc) => Schedule.Current.Acts.SelectMany(a => a.Els)
            .ToDictionary(id => id.Value, id => (int?)doc.ActiveView.GetElementOverrides(id).ProjectionLineColor?.Red ?? 0);

        [Fact]
        public void FourDColoursEachLinkedElementByItsStatusHidesNotStartedAndRestores()
        {
            UIApplication ui = Rig.Open(Rig.Sample("model.json"));
            Document doc = ui.ActiveUIDocument.Document;
            View view = doc.ActiveView;
            Schedule.Current = Schedule.Parse(File.ReadAllText(Rig.Sample("schedule.bimsched.json")));
            Rig.When<Form4D>(f =>
            {
                // On the data date 2026-03-15: done green, in progress orange, critical red, not started grey.
                Assert.Contains(Rig.All<Label>(f), l => l.Text.EndsWith("เสร็จ 7 · กำลังทำ 7 (วิกฤต 4) · ยังไม่เริ่ม 6 ชิ้น"));
                // On the data date 20 linked elements split into 7 done, 7 in progress and 6 not
                // started. The 4 ids with red 200 match the critical count, and the 3 with red 232
                // are the rest of those in progress.
                Dictionary<long, int> red = Reds(doc);
                Assert.All(new long[] { 140, 141, 120, 121, 100, 101, 103 }, id => Assert.Equal(46, red[id]));
                Assert.All(new long[] { 130, 110, 160, 161 }, id => Assert.Equal(200, red[id]));
                Assert.All(new long[] { 111, 180, 122 }, id => Assert.Equal(232, red[id]));
                Assert.All(NOT_STARTED, id => Assert.Equal(190, red[id]));
                // Not-started elements are also drawn halftone.
                Assert.True(view.GetElementOverrides(new ElementId(150)).Halftone);

                // Changing the picker recolours at once; a date past every finish makes all 20
                // done.
                Rig.All<DateTimePicker>(f).Single().Value = new DateTime(2026, 5, 20);
                Assert.Contains(Rig.All<Label>(f), l => l.Text.EndsWith("เสร็จ 20 · กำลังทำ 0 (วิกฤต 0) · ยังไม่เริ่ม 0 ชิ้น"));
                Assert.All(Reds(doc).Values, r => Assert.Equal(46, r));

                Rig.All<DateTimePicker>(f).Single().Value = new DateTime(2026, 3, 15);
                // The single checkbox hides only the not-started elements, so the in-progress 111
                // stays visible.
                Rig.All<CheckBox>(f).Single().Checked = true;
                Assert.All(NOT_STARTED, id => Assert.True(doc.GetElement(new ElementId(id)).IsHidden(view)));
                Assert.False(doc.GetElement(new ElementId(111)).IsHidden(view));

                // The restore button removes every override and unhides the elements, reporting
                // 20.
                Rig.Button(f, "คืนสีเดิม").PerformClick();
                Assert.Contains(Rig.All<Label>(f), l => l.Text == "คืนสีเดิม 20 ชิ้น");
                Assert.All(Reds(doc).Values, r => Assert.Equal(0, r));
                Assert.All(NOT_STARTED, id => Assert.False(doc.GetElement(new ElementId(id)).IsHidden(view)));
                f.Close();
            });
            // "1": keep the schedule that is already loaded.
            Rig.Run(new Cmd4D(), ui, "1\n");
        }

        [Fact]
        public void ResetClearsTheFourDColoursAndShowsWhatFourDHid()
        {
            UIApplication ui = Rig.Open(Rig.Sample("model.json"));
            Document doc = ui.ActiveUIDocument.Document;
            Schedule.Current = Schedule.Parse(File.ReadAllText(Rig.Sample("schedule.bimsched.json")));
            // Applies 4D directly with hiding on, so the reset has hidden elements to show again.
            using (var t = new Transaction(doc, "4D")) { t.Start(); Schedule4D.Apply(doc, doc.ActiveView, Schedule.Current, new DateTime(2026, 3, 15), true); t.Commit(); }
            Assert.True(doc.GetElement(new ElementId(150)).IsHidden(doc.ActiveView));

            // The reset needs no console answer and names the active view in braces.
            Assert.Contains("คืนสีเดิม 20 ชิ้นในมุมมอง {3D}", Rig.Run(new CmdReset(), ui, ""));
            Assert.All(Reds(doc).Values, r => Assert.Equal(0, r));
            Assert.All(NOT_STARTED, id => Assert.False(doc.GetElement(new ElementId(id)).IsHidden(doc.ActiveView)));
        }

        [Fact]
        public void FourDStopsOnATemplatedViewAndOnAScheduleThatLinksToNothing()
        {
            Schedule.Current = Schedule.Parse(File.ReadAllText(Rig.Sample("schedule.bimsched.json")));
            // Rig.Model here holds only levels and a view, so nothing matches the schedule's
            // element ids and the command fails.
            string said = Rig.Run(new Cmd4D(), Rig.Model(), "1\n", Result.Failed);
            Assert.Contains("ไม่พบองค์ประกอบของตารางงานนี้", said);
            string path = Path.Combine(Rig.Temp(), "m.json");
            File.WriteAllText(path, "{\"elements\":[{\"id\":9,\"class\":\"View\",\"name\":\"Plan\",\"templated\":true}]}");
            // A templated view is refused before any question is asked, so no answers are
            // supplied.
            Assert.Contains("มุมมองนี้ระบายสีไม่ได้", Rig.Run(new Cmd4D(), Rig.Open(path), "", Result.Failed));
        }

        [Fact]
        public void FourDFetchesTheScheduleOverTheLink()
        {
            Settings.Link = Rig.Link;
            Schedule.Current = null;
            // Closing the form at once is enough, since only the fetched schedule is checked.
            Rig.When<Form4D>(f => f.Close());
            Rig.Run(new Cmd4D(), Rig.Open(Rig.Sample("model.json")), "1\n");
            Assert.Equal(("P-001", 6), (Schedule.Current.Code, Schedule.Current.Acts.Count));
        }
    }
}
