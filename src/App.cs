/*
 * Builds the add-in's ribbon at startup: one WelvoLin tab with a single panel and one push button
 * per command class. Each button carries its class's full name and assembly location, so a host
 * can create that command when the button is pressed.
 */
using Autodesk.Revit.UI;

namespace WelvoLin.Cpm;

/// <summary>จุดเริ่มของ add-in — Revit อ่าน WelvoLin.Cpm.addin แล้วเรียก OnStartup: แท็บ WelvoLin + ปุ่มละหนึ่งคำสั่ง</summary>
public class App : IExternalApplication
{
    /// <summary>
    /// ToString(3) keeps major, minor and build, e.g. 1.4.2 from 1.4.2.0.
    /// </summary>
    public static string Version => typeof(App).Assembly.GetName().Version.ToString(3);

    public Result OnStartup(UIControlledApplication app)
    {
        app.CreateRibbonTab("WelvoLin");
        RibbonPanel panel = app.CreateRibbonPanel("WelvoLin", "BOQ & CPM");
        foreach (var (cmd, text) in new[]
        {
            (typeof(CmdSend), "ส่งโมเดลไปวางแผน"), (typeof(Cmd4D), "โชว์แผน (4D)"), (typeof(CmdReset), "คืนสีเดิม"),
            (typeof(CmdSendBoq), "ส่งโมเดลไปถอด BOQ"), (typeof(CmdBoq), "กำหนดรายการ BOQ"), (typeof(CmdBoqSum), "สรุป BOQ ในโมเดล"),
            (typeof(CmdAbout), "เกี่ยวกับ"), (typeof(CmdSettings), "ตั้งค่า"),
        })
            panel.AddItem(new PushButtonData(cmd.Name, text, cmd.Assembly.Location, cmd.FullName));
        return Result.Succeeded;
    }

    public Result OnShutdown(UIControlledApplication app) => Result.Succeeded;
}
