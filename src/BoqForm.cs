/*
 * Runs a Revit dialog that assigns BOQ table entries to model elements and summarises those
 * entries across the model. Selection enters through LoadSelection, from the document's current
 * selection, from Pick or from a summary double-click. LoadSelection reads the first element's
 * stored entry and measurements into cur, row, geoOn and meas, and Render rebuilds the input
 * controls from them. Edits in those controls write straight into row. Apply filters row through
 * Out and writes the result to each selected element inside one transaction opened by Write.
 * Summary walks the document on its own and groups element ids by assigned or auto-matched table.
 */
using Autodesk.Revit.UI.Selection;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Document = Autodesk.Revit.DB.Document;
using Element = Autodesk.Revit.DB.Element;
using ElementId = Autodesk.Revit.DB.ElementId;
using ElementType = Autodesk.Revit.DB.ElementType;
using Transaction = Autodesk.Revit.DB.Transaction;
using UIDocument = Autodesk.Revit.UI.UIDocument;

namespace WelvoLin.Cpm
{
    /// <summary>หน้าต่าง BOQ: กำหนด/ดูรายการ BOQ ขององค์ประกอบในโมเดล
    /// สองหน้า: กำหนดรายการให้ชิ้นที่เลือก และสรุปนับทั้งโมเดล</summary>
    public sealed class BoqForm : Form
    {
        static readonly Color Orange = Color.FromArgb(232, 138, 60), Mute = Color.FromArgb(107, 122, 141), Green = Color.FromArgb(27, 158, 90);
        /// <summary>
        /// Unit labels for the measurement keys a field can name as its Geometry; the checkbox
        /// label built in Field looks up UNIT[f.Geometry], so each geometry key used by the catalog
        /// needs an entry here.
        /// </summary>
        static readonly Dictionary<string, string> UNIT = new Dictionary<string, string>
        {
            ["L"] = "ม.", ["W"] = "ม.", ["H"] = "ม.", ["LEN"] = "ม.", ["SLOPE"] = "°",
        };
        readonly UIDocument uidoc;
        readonly Document doc;
        /// <summary>
        /// Ids of the current selection, already filtered by LoadSelection to elements that have a
        /// category and are not ElementType; Apply and Clear act on every id in this list.
        /// </summary>
        List<ElementId> sel = new List<ElementId>();
        /// <summary>
        /// Table whose fields are on screen; null until a table is chosen or read from an element,
        /// and Apply does nothing while it is null.
        /// </summary>
        CatTable cur;
        /// <summary>
        /// Working values keyed by field key, edited in place by the controls that Field builds. A
        /// geometry field's key is present here only when that field is overridden by hand.
        /// </summary>
        Dictionary<string, object> row = new Dictionary<string, object>();
        /// <summary>
        /// Per geometry field key, true while the value follows the model measurement; a missing
        /// key is read as true by both Field and Out.
        /// </summary>
        readonly Dictionary<string, bool> geoOn = new Dictionary<string, bool>();
        /// <summary>
        /// Measurements of the first selected element, keyed by geometry name; empty when nothing
        /// is selected.
        /// </summary>
        Dictionary<string, double> meas = new Dictionary<string, double>();

        readonly TabControl tabs = new TabControl { Dock = DockStyle.Fill, Font = Theme.Body };
        readonly Label selInfo = new Label { AutoSize = true, Font = Theme.Body, ForeColor = Mute, UseMnemonic = false };
        readonly ComboBox tableBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.Body, Width = 470 };
        readonly TableLayoutPanel fields = new TableLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, ColumnCount = 2, Padding = new Padding(4, 4, 18, 4) };
        readonly Button apply = Theme.Btn("กำหนดให้ชิ้นที่เลือก", 190), clear = Theme.Btn("ล้างรายการ", 110), pick = Theme.Btn("เลือกองค์ประกอบ…", 150);
        readonly ListView sum = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, Font = Theme.Body, HeaderStyle = ColumnHeaderStyle.Nonclickable };
        readonly CheckBox auto = new CheckBox { AutoSize = true, Font = Theme.Body, Text = "จัดเข้าตารางอัตโนมัติ (โครงถัก Revit · ชื่อชนิดมี truss · cellular · PEB · ผนังเมทัลชีท · โครงไม้)" };
        readonly Label status = new Label { AutoSize = true, Font = Theme.Body, ForeColor = Green, UseMnemonic = false, Margin = new Padding(0, 8, 0, 0) };
        /// <summary>
        /// Set while Render changes tableBox.SelectedIndex from code, so OnTableChanged does not
        /// treat that change as a user choice and wipe row.
        /// </summary>
        bool building;

        /// <summary>
        /// When summary is true the dialog opens on the model summary tab instead of the assignment
        /// tab.
        /// </summary>
        public BoqForm(UIDocument uidoc, bool summary)
        {
            this.uidoc = uidoc; doc = uidoc.Document;
            Text = "WelvoLin BOQ & CPM — กำหนดรายการ BOQ";
            StartPosition = FormStartPosition.CenterScreen; Size = new Size(560, 720); MinimumSize = new Size(480, 520); Font = Theme.Body;
            BackColor = Color.White;
            // A failure while building the window icon from the embedded base64 image is
            // swallowed, so the form still opens with the default icon.
            try
            {
                const string ico = "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAAJbUlEQVR42s2XeXDV1RXHP/f3+70l2zMJCSEJSTCEXQVNkTUuVVBQy0gVa7XWWpepjq1T2+o4VVud2o5adTqitlOtSrE2uIylbmglIIFgAsEI2UjgZd8geUleXvLe7/e7p3+8BGOpy0z/sGfmzNy5y/mee+69556v4kukVMS8ErRSSib6tu2ry/E4npyYxNIBvMrbb1t25+rieZ0Tc0REbQFjg1LuF9m3Pm9ARBSg1LiB7VXNK/1ec73Pa5Z4LXOmZRqpCX6fAhgdi4rj6tD++rbmaMz9cCzmvqaU2gW4ImIAMnkDXyrjiwAoq2xYW1XXtiPYFZKYlv8UPa4nJKZFgl0hqapr21FW2bD2v9n84pCXlpoA27dXp+6pOfpCS8+QuJ+C2SLiiojWWstkHR93x+doV0RaeoZkT83RF7Zvr06dbPtLwbeW7Z9VVdd+aNQRERFHRBytRfTJETg5JJ/Oc0TEGXVEquraD20t2z/rC52YCNE7uw8WVTd0tDoTEdWfxlhrEcd1xXZccV09CVSL47jiOO5ENOJnE2/GHBGpbuhofWf3waL/ehwiokTEqGhsDOw9GKwfB7cn79hxXPmq4rhxRxz3hKO2IyJ7DwbrKxobAyJijF/y+CvYsgVjwwbl7qhq2LjkzII5JtgieJQCEQEUpmngOg7vVwV5typIc7ATOzKM1wSv38+UzEwWLShkzdmF5GcmAmAqNb5BLFNhL5xXMGdvdeNGpdT3SkvFBFwlIqZSyn2/snHV7ILsbXmZyY4IllKgtWAYcSN/eaOChzftJNxSQ0lKJyvzDWZOSyHRZxIODdDeO8gnoQQakxYxt+QS7rzmXNrbO8nNSiM3KxWFwjCU09YXthpbulZfuHj2eyJiWoAgohIOND2Ql5ks8bf/KfixUJjv3/M8ZR/Vc8eiAW65KJn8s2+F3DMgZSr4/KAjcPQgPXu2UrfzDSp2budHVZex44jJy7+5kvzsdBxXY6BUXmaytHWoBxB5HxBLKaXf3lW7LLcodymgRcQUwDAUXX2DXHjj47gaKp69hdNnBiC54DP3p7ljgCf/vosFc2bQLesZnHkmfSN/4zzZzJGUpdz22DscH4xw3bplaC2mYSidmz116dvldUvVyvl7LICkBM+G3KyAxB3AABiN2Vz+k6cRLZRv+jlTUpNPgNbUt/JhdTO9/cO8t7uOlq5+Kq5eQV72FD4+fCqVpy/i4Y2Pcm3aNsojY9z80DF6B8L87PpVADo3K6BaO3o3AHssEVGVh4LnWKAAQxBMw+BXG7dy8HAHNa/ffwK8uraFB//0Nu+U15IWSOLVx2/i44YOuo4NUbqtmnOKZ/GHzf9i3ydHuPi8b1N5MEBy27NcunwZDUf76OwNkTM11bBA+X3WOSKizDNXfCsnc0rg3qwpAb/rakzTUA3BHq6753meuPsqVi2bB8DuA81ce/dz1B3t5buXLOH5B6/jtKIcbMflpTc/ovxAM7aj6e0fZnAkyuL501i6dCVmQQkXL19MVX0fyxfmk5GWDKD6B0cSK/Y3vWj4fb7pXo8VIH4bFcCTL21nRs4Ubrh8OSJCZDTGnY+8QntPiMULCnj63u9QkJNOzHa5YnUxV605m0gkxnt7atEijEZt7t/4T+56eDORET9Plm4jIdbAjNwMtNYKwOuxAn6fb7ollqQlJPgUIJZpqmjMYWtZDTddUYLHimfNnfsaqQ/2cuHyBWz+3fV80tiB1sKiudNxXMUTd11Jgs/i3fJaWjuP0x8a4YrVxWRnpKAVrMk9xlVWOX7zPiSeGyQhwafEkrSTvuP6o90MDEVYW3Laib4DDR2ckuTnkZ9eTkqin7ojXdz92Gu8+fTtzJ+ZTVogkWfuu4ZFVzzE1PRkfrh+BbdsOIdEvzduIFzM4V9sYaylBn9h8WfrAeWogdHRaDzdAY3BHgLJfmYVTJ1I07R29bNm5XzmzMgC4I0PPqbn+BCX3vYkl557BgvnTGfT1gpGIqMMWAaFeZkk+r3EbAfDMFCJ2VjpOYy1TjgganQ0KspRA8ZYNNoes52hiW/hWChMeiCJ5EQfWgSlFB09ISzLpKXzODfev4k3d9QwdUqAcCTKUy+X8edXdzFnRhau1tx+zfls2rqXmO3isSxMA0zDwJM6DSfUHb9qKGK2MzQWjbZb61ad1VV5KNgscJYCcbUo04x/VoZS1B/tpm8gzGmzcqg90s17e+rIyUol2HGc+2+9jEVzp/NJYwfLFxXR1HaMzNQk8qelYTsuXo+JaAEFhscP2hl3ADUWs5vXrTqry1BKyVjU2RlzEUCfkpzAUHiUaMwBoLU7xA3rl5OWksDC2TlcvXYxiCYrI5VVS+eyaslsTEMxMBzB77V4Zds+aho7sEwDAVDxzTjhfvAmAmhHI2NRZ6dSSiyAkVG7tKMndEdhTqoxMy+DgaEInX0hTs3NYPWyuXT1DfLE5g853D7MW+XNzCuaQXt3Hy+9X8uI+GnrG6GptYbZhQWcNT+fzPQUBkeiTPVaoBQ6FsHpb8c79VQAo71nQI2M2qUAlogYCip2VTdVFOakLjmtKNc1DMPcWXWY/Ox0ojGHmx94ibq6KraXvUJ0OEKLk4Or0mne8Sx/LH+KTplJc8hPXmI3DQcSsV1N0/Fknr73elatmE+4aT/R8CAJpxa7gNHZ3VexZsW8ChExDEChlIy59n3BniEVSPbLum8uZNPWvZiGQaLfw6GWAX487QDP5b/Fq6fvpERVIcrkt3MO8+uMHazOHcOnw/w+511+mfQaj2b8A3O4g47+UUzDgF3PkLegGE9mgbT2DqlR172PeJUczwqlpWJu2KDcssr6v/r8ide8+NqH9usfHPBceVExg8MRdn/cQqbZSYrPJiYeIgSIkkayNYBSGpsAtmMSMPswtI1X2RwZSiM/L5+i/AxU9XPkn15il6z/gUecyOaS4rnXTmCqyRxg35EjKXv2tu0tKsiek5OR6IQjMSvR72HKKUmI6cO0PHhMhccQPKaglQelFIa4gCbmmjhacFzB0FHCIxFC4TEcK8np6x+2gsGWhrVnn7GksDBt+CSuMFEoikjR0a6B1okyX/53iYmIBDv7W0XkpKL0REMppUtLS02lVNPuqvoLKmvbaiM2HsAFXK0FrQWRycokjffpcZ1YF7HxVNa21Zbva7hAKdU0jqH/P4nJ10HN1Fcgp/qrktOY454gp+d/Y+auScCfS07V103P/w0CdsJEhdhP8QAAAABJRU5ErkJggg==";
                using (MemoryStream ic = new MemoryStream(Convert.FromBase64String(ico)))
                using (Bitmap bmp = new Bitmap(ic))
                    Icon = Icon.FromHandle(bmp.GetHicon());
            }
            catch { }

            Panel top = new Panel { Dock = DockStyle.Top, Height = 70, BackColor = Color.FromArgb(245, 248, 251), Padding = new Padding(12, 10, 12, 8) };
            const string chang = "iVBORw0KGgoAAAANSUhEUgAAAEAAAABACAYAAACqaXHeAAAZgElEQVR42u17eXhc1ZXn79z73qtFu2RLrpJsgxdsiy2OjFFYXJJtjCGEfGlShg5pGjIfBsI4xIu8sEy5wmoLmcUJCZ7pdBMI07g66cBAcNpgqYwNhmCGABab8W7tu1Sq5b17z/xRJVs28kI330xPt+/31fdJ9fTue+ec3znnd865As6sM+vMOrPOrP+8i/7vP4+B0GpCYyMBwWGXIkB5OSO8mgHi/ygKIASDAm3lhOJGRiSiTvvOYFCirZxQBY1wmAHw/z8KCIUEGiAQDTvHXxodWDbGkORnJYuF0Llaa0tAOETUD1CHNri5ubu7GTs32McqZKNE+S5GOKz//SogGJSIbNRHIFyx0PTl5M6EkFcSo4oI0wg6H4BDjD6AexnoB5ACiAksiSAYIgmghYEPteZtNsfebo8+NXDknUMh+roUQV+f4BE9BNMxc1ZeJDX/iIkWSMMqZCfR5zBt6VPWq4ODRW/i3bs+Bcg+8YZs4MJfTPHmtl+Ub6ammwJFzHqfrcSrzQ0Pbx8GNQEcowgCQgScvsvQ1+LjGd/2z1l5DTFWCdNzCdtx5Wh6piWR9TR23PsOAdB/RC7eKprSlcibFHNkWVKLUZqRQ4I8zNo0BBwD6PMKe/8od+wvuLTtHboafQABMx6fPian5dsWUkVM2HLw8uxX0ihg+rcETfo3Wl0BgC+w5DKS1sOGK+cylezvTiq6v+OTaRus1ptiyftdE/d2llUoMosFkWLmbmLqYOgexTomhLYdbUiplVdKKgLReGJMY6LzCTiLiGyT9PZSV8ff00NdOwA28i9fdX2+aU/UzK8dqF/35tArjbtsZYEyeRw0d+a1e9oaG8P2qZDwr1NAIGQgGnYKZy7KdWd5HxSW57+yk4Kt+b62Pec8yvtuSXYsK5txOJE1TpDoNaXePTX/0wMUxlfy249rpuS4NV8GphsAXAVQKkvaT41e+8VaIsMpDCwL5ohkNtuuP8S0clwuukqT+kik2DFl54H90WcSXz8CMsL7Z931LRieXxuevKn2YO9rA0r9OLW19vMv7jprSquTXchSH57xZOOB4bduDEIGAaA8Y5XVw6yzOv0uDQiInOYB2tM9QS8YljZ5MTytcuIPbTZWKojxFtQa36Of3Uulvy8cd872SgZn24I+FIqspuij7w+Tj7/GnL5RAoB/1pIflc652ymbF2Jf9fJVBIBDyH7rtm9M/uCO8wuOCWchCD49RROCQXn8lwLAE/Pnu1BZ5wHSl3lVyYKeFRMPHlg6ra95yaQgABRdvvLG8+fcMcFXvbSiNLC06hhX/RoQQAiEJKJhxx+ouVe4s+9nJ9nPTuIHTdF1L//xxpm5KASuXv9OH9Iqp6O073TW0UDmCywZJVgWpCjW7Eq6LO2S40jIQiGQY2qnMCnMnMOJrN7K7AOH66dvns+GZ+lgyvntD96/rLYhPnZecvbP6kqjNdVMXK4dfrn1jbq9I2SLr6iADOx9gaUPGJ78e1RqsFmr+LUt0cffLQ8GrV2RiD1M2NOBXSZdrWZgNQFhXXLF0ixpi3sA7oDULzc15+wbPbrd8iLmDPfl8mDI0n2953UlravaEllcf+E/751RGHtKM7fcvqvi2X/snpp7QVb7s+1ObotWzu0CtLupofaFE70bnbbws5bcbXgLHlT2YItjJ+a1bX3sQ1QsNL/E2E6WLgGMRIfLKhcXKrf5JsC/aW6ofejEKEkra+ibc+Ysnr8nkb1gVcm7f7dsyu5fWsSlzx4cs/LOPXPPK3P1fbZ3y7pf+APLb9Gk/aX9k9fu3HmbfbwSTq6A4EaJyALlq1pyo7RynmNl9zup+NzWNx57Z0gxp+DEAsFzCZEFarhCx2l7tC0SeUoKy7B1NxvmWrCe0txQ+82S2ctnIq72tb5V13biHM+E0GpCOKzPn/eTiv3xnHtW5L91x63TDr/oNfibrnjvlZ4dP77U7+7NP1C/bplv9vIroPUsf3/fz3Ze41PDWSSdlM+Hw7q0esWFEHI7CZnlJAeva9la9/vTsPwxBMkXWDJKGtYMzTgLzCmtVZNmeZhcTmtRfnZPd/vghySMbmYHYHo+ORj/h653CgeO99vRgR9nS84e27J17ceT5i9y7d60PgkAk+f+9NtdKe/NHdGHrm+umfKu2zKmF2Ttmma9Erqp1DPQsu/1uifHzFp6FQlxTnND7RNDsg0F2ZEFaGykssrFHs36WWF5s5xk/OHTEj4ddRmRiCoNLK/0zV5VS8IV0kz5sOUrpm55vgVZr7VtXfNh6+a6tsZIOAWgyXDnXgym55sb1j75JeFDIQEAJryVRJgDMA0m3S/4q5b/89i5Nf7PX3v8lRyZ2FoUWPUbX9anlwmV+qy1d9r//lP5pt/12Fbl1Dl3FrVsrXuVAKOkevm5aeHTe4oTQF8gElHaJVYbnvzznUTv2y0lM+9DcKPEzg3OyV0mospmLy71VS//hRa4DcBLTfUPL+Lezpe0SJWkxKhzRyM2ChULTVQsNNPqpq3MCgRtjAks++G4y5J5AFB0SU1O8ZyVE4asxRI5JHQlQAzmzSSNsY6DIIJBua9+3fpcI/lB7pZ7nnnh0JhFJe5EU/WovSsUo3+Q3SUAk9DiXwzoivS7NtLICggGJSILVGn1igthuBarVCxJmm9P+3EEJ4zwgZCByALlr665Vmnjl2D9L831a28pKLLe9lUv+wHl5lwjtNXaXF+3sz36aAt2brCx06cAEEP9WiX6e42sUXVCUNWBbY90+6trrvVoxzQcPXMIlcKhj8D0nbLZi0ubOOtpRxQEmhtqn0AkolCx0Ny3Zd3aAjPxwspDgZ9Uvn1V/ZWN30OWUHmWlfoCIBac7NDM5vE849hVXs4AwFqtkVaWqZ3kr5qij76fFvAEDY2hTFFdsxBMt0jLubm54dEXx1TXXN3dMbBUa/6gqb5uY9MbDx48NvaENUIhaqmv28+s/lY7ic+Zubl07t2VAN10aOy3ehl6xlDkO7y19nMQujRcv0E0rFo318QQ3ChHB0LZ2LnBrqhYaB7YUvdPF6Drhl3xole2dpW+5DXptt2bnkwBTLbw5AHUceI0mIn6pYEVVWRZ9cpJdrItp7VsszqPvPAJiiJ/YPkNEHxzk/ZekyZMy24GgKaBvt+mY0ZIjFimhkICYaBkdnyGhPgdkSgThgsq0V/TVLz/MX/HWW831dde5L98SVnTG+sO+qtraqQ7f62K9zwP0i821ddtLK1aerGC/EZLw9qnT5aTfIFltxLwZxPtn+yPPpNMe9UxwpQTolHOPvuSX0p39iRtx9e1bF37MgJVEvvDasQ01/gU+wJLpoJonUw43+3b/kjMX71iDYBLwHpj/46fNyEYlGh8auRCKBploAGxvfOass76VjuBComEG+A3sgfyrgTR9wf2bX8ge+KlFxeOnTnoKNd7QOIOkmYFkQxmj6/sgeYSYbiqs86qHJs/oepg3943+oejs+SsynFFEytvk6TjzMYHBwecfjTv1ABgHJ/2ymatOJ+lvEIl+gaksH4FgBA9QRUXAhAGE8nHiHDvoR2Pdfmqlv2dMKxbtEreR2y0AyFC5FTdG2IEg7IlUvvsmFl3vQuiLQDWCcMkrew4gkHB7chJCePClujDm3xVNW+QwJWs7EPS8jyuHbtXq9Sd0LpLC/sGX/WKZjJkI6WcDgc9hhBG0YH+4tfx5+XvAaRHjgEN6Z+V4L+RrmwJpV48tOWhw2kGdwLoh8PaH6i5hsGpw/W1f/RXLbsToIC2Y1c0bVn74OHo2kOZe/mUpCsS0ahYaNqOdQhKbxGGm1g7LKRpFneVjgcwlSCmIhAyBGGzML2Coe7WqfjPmfWrJOTFwnDPF9JqEYxe2HYRLFFqKDM30Z/ftuOi5ybv/+mk7wCgjcMKJHEkFkTDzqT5i1yAvk47KWjgufRLB09hPPovYFlbOHNRLhNNIFI3NTWsez2T4oYLfSolMHZucDrfrO1valhzo7YHa4hklzBchqGtt6XhWQViL6Jhh4EvwIqJZBCMVgK5ANWoder3SkMzUTEJo8AE8gaFm+vO25w/Idt+PqHEA2lPjxxHhYcCWfXyS8hwbdd2olmbenLr5rrYCYobAsC+uSvGkdIbmuq9V4+tjp1ta57eEq37p5FocskVS4tbN5+M3n65Ohw7t8avtVzAzPNIyEtZqwFm/hEIt5ie/OudwZ4/+Pp7FuzcucGeMHdFnrJbksc3QSjz+fQn5+zIc4uZfQlcMOnJTz7iEASFodMIaCsfsswcaXqYCK+3bq6LZep/HpEoAWBbzQLofSCsbfCFXtPYnEGTOiazAJAputp3+U/nAcQIhIzTiQkHX6ttOrzlkccTscEbtD14DYDPDXf2JiHk9So12M7g3Tt3brARCBl7XlvTuz/6TALBoEQwKBEKCYRC4oVg0NJpqL9Q5DVAQl2biY7iaBCsgkYUAPNlzJo4/RvQtmtkyGa+J0FTNSFaUbHQbFbUvKd+Te+Xau9hewhX9nNlsxdPP7QlfPiUlDoSUQiEDF8OLBoY/GFTQ+1TAKpK595dCa3jcZe1t+u12r50JhmGtuO4SjAEBwBs4PXuuEOacTWAh1YjeiQLEMJh7bsm5OXY4AXajoMMsfMYxRy/ihs5Y6dcQLUdKswpECn9eRptYR4Z1OSXpnu0k3ReLwks/X5rtO6jIySqCvpLI7FgyEIknEJgcQ2T4SkNLK48jNx3D78W3vGV+ljhNIKdAuOT7h67SRJVHLpzalFZ+JNOZpBAKJS2UH9qnCA5RjupbtNJ7E3fvHpkX41s1JmoliQWk6Q2VXPxwe6Mu/BIygLwfZ2KsSCaIqW1zT975e0IBiWiYSfN9TPCp92DEAmnfNVLK4SZtZpBhwmuDp+I3VcWWDzpdFpdw4eRG4OQ54UbU4Lw7qgswx0jVQ4AWAAhhtIfhD2OTDcA7NsffaInfe+JghUxEBJgxDTBr4SdGJEmZ+jzmKpl1wnTNZ2V0qwcDXCeMFy/LO2Y0OirXh72V62aU3L50rOPwDkYFP6q5X9LEA8KaVpE2n8o+shuDbFRC/N/+qpr/hqRiBqqEk/ZwS8PUNpg9KHXJEgD09K0P0BHNiANPwkTAB/OaPikm48OwAtwDzE8ALK+RK0z1i351tJiIYwnoRWDmEAkmFVKpwbbNOAliO9B8E0k6FLf7Jpv+ufcs8TfOfFFsCZisR7CcMCiGKGQgE7GmPg2MK7wz1oyPT00PbUSGoZ+0PqLdJ3Dk0YohsQoIgIg2o7LDCP2ES3E84moGcxapLjwaKo/avmSK5ZmCbfxBxKGn5XNQFrhBBgAuQlsgJUBrSqElCGCsRmsKrSja5qij/4DCz1WGJZBhBkIh3VrVf6B5i2170lBvwIZ1wNgBM89ZVuvqrE4XeBJ0WwrhiBROqQYgYHmDDw4GyAQ6f5TtLnSD5S6UGu9ByQGmWTJ0NVJ8xe5EA07/jkri4QjniEhLmKVUiCRUTZrQAgyrFwGBgD0Q4hPGdgPW3yjacsjN7ZsXfsxgkGpmcmOd69m5h5fYMlUhMMawY3SbcX/AmLvUAl+KgVE0mU8oEVvSjGAtMHaG6M8HD4GADCL1Mnlz4jhICvlTX1KrPukoNFD4BgYQK4/sOwO1vpnzFjPyt5F0pQAazAzkRQkJGtlr2quXzu5qaH24qYta65jrSKwnFEIBmV5MGQhElEEGNzdUeuw93sgeeVQWs2Ut50FZiLrq0027KSjAQZ50rEBwxQgWGXi28mj6xG/04muTev7NKGfmXMz1rdatq1vhxDfAPObLQ21UQKlAAIzHDJMYtatrOyfN9eveeRIrAhulB5h/gEOz0Ekohr3NHPGVRyRnV/YHg0PMDhxNOcTg7HfIsf5SvLrTIyio7HqaBAEDWQStvcUgxQeXR07G6QYACTLTmhYAGDlFKZfnPgfGTiEUEgwuBUEkDAsaO5k7XwfzO9l0li6cRpZoPZusdoBle47XONLG0MjLpWIlZeHLAa/j2BQjg+E8v3V904BqGMYVT95FhjiImy4DAGAkTyqgGzfUKrrZNZH/APF547I/8sqFxcaChc4ytOXdivqZ5Epl3el/9ABQOCh/N5BJBjAAaVTS5uj67YxiaHJ8tFnVDRLFiKRIS8Z+cWAHe9K9vg6clob6t5BJKLswaSUYIcZveMDIfdpjrIzdZvOtyQB4G4AwLnBo2lQK2qGViCCPx05gvpL1RqAQ2MP9TZXZ73Ytu2RPekbUzEwYgDg8aShK1j3seZUxqU6iQxirWzJ2D9p/iKXYO7DMWkDQLaP+Rj3Y5JEcSvbp8mxJpfNXXHe2Lk1fgBg0+gGKU4gMSa9B58UBQ3lbZlRHflMSSCgOW2wNhKowlDH9YB2EmDG+HRZTCOXr5GIGt5W1jATrHUXAOzMoIkE90uDkun7BTTrBICHD0frGnZvWp9k5kPH7z3J0yVJDxGvNDN04HRkFUNr0G5H8WSljO9ytv4r5SQCWuju1oHuwycnbJk0eJS/TSIQGNhzNPKHVzMQhpPkA8KyO4lEaZ8tSwHsGXbcZKRoyOm4ohKWpsPpqm+XQMVCE1qSSp8FYmL+Mwa7Lk64Pfv9c1ZeQxCFWtllCIZ2ou1opynWDknZg70IhIxCT5fXSuYWkE5N6OwZ+Kg1uq4DwO9HHN5M2CgQ2cUnGn5m+m6Za3R+3NHQmj9Ju0AxG0O0tvPNcL+vevkH0pVVjUHnXAB70mOtk/GBsDa1Ng9vW/dB5ksFAGJeqB2JWGHh/EW5Zjz1p/3bnuwBgG7g5ZIrQsXkOLPGdnSNPRhd/8XQbgtD0H//+srt2BZ2uoC+omvXsNHdtsNikQekXWyEjHTKAxcMEIWh94bGu50eruiIOQ6AxrQLRDK+M9TWrlp+v+ktuMeJd69tql+78lTzv8L5i3JdSe+PXYL2SkqkkcKCWCsbRMWK5dkE3ZHS4iBAbkgJVjpJ0JyCMV0DH4MhQNAEnGUJToLRRgzNQicZIuGCc6EEPhnp+YqYU+SSBOzxmrH3hkZlxx/KWBCB2v2TqRV5Hrzbm9TvT3z8s28OFUrG8IpNM72uVfJeZj0PwKpjGhvHTWlLLh8YL5JymRB004A2sgftrBQN5VcGgaABOASS2UZKSuAjrZwvQKKPQTzKSFgCGHe0swbdp6yYYpoA0oUEWQbwBZ3KG1cjnLBgABaxyDKcLoZ4dSAubYRC7x1fVqcLoShAem6hx+SeuLOZAOZQwEA46hhHGpIAxED3O4p0s5DWhWNmLZ/asnXtx8MHiWnkp6eyQtbcZ7m8Yzt7aP76KVvGnp2b+nZvQmsaRq4EgRxI57Nk2cpH9k2en+32LugbcO6PbX/gL41Lx211GVSU0qzBLAwhkHXL/kqaxvGxc1ZtcpT6U5Y7ccVvJ7y2OFtiVMLRR+oQAqssy5CDtvPuZS/d88LYc957QgnzAbzs/07m+N3RNt7qqOIw6HNwsC+pSUC8BABojPLwtjgjEDKao+FBf1XN76Qr506luv8KwIOZcvmoAhobh4zhMyzv3IFBK3xz6fu5yvT/sG0gBUNQuinAgCQg5gDfve6tO9c8vOqvhemZB9H1dGrhwsZGe+sFuYLykg5DECBBSD49dhymPzpAhjUHKlFRGi/82SRXz9/kua2Jg7aGoKGijlGYZSAWiz0PIf8kXd5bVWKgBdlNfDz8QdC7fzp1er4LFe2Dzud9idy3GSCKZOLV8Y0LrfVvtB0nAb61rHKxJ+MGmd4iEwoKBIJBCYLSygYkXJ3xXO+gNpGCBRsWNFlgYQHSAkkL+CjXlYa5AIjY89832BZpd67JyBn2KczrsQG3TWl6wvuwz0ix4SIhAWEAwgCTAYcMpNhAr7JMmL0GKxvMrODpSvcCERQAaHR5gAhgrdStBW4JQfQ/ZmzYaSMUkMcUQOkOzEaNwGqjpbjxPV/b+KhwZc10OBYAsOkopAjYgHQfL1DTwcyHEPceLBp1UCBpbBUi1QtQUmvEGSIO5iRrMYglfd36f/GvlZ3YbhIau/9bSHzYFalpirPbtoUGAElM+zCxGyKWUqnkCgIP7I8+k8iZMf5hclJ+j9aGgHYLgpuIXV6Sudk5PQ34YuFBPnv5h0TUhU3rk9h0lLZWh6POp3dNnlbkMW4/2Oc4LXbWc8FgUC5oPNKiPzGDmjT/j67dm65OZo6weBzDnW1IznOg8klSAWmcD0IRGClJOkcx5SZZuhxIj6PJzYCbGW4GXPlGqpjAKUq7UgED7j5l9TLTMc/PMexcQVoD6EwHMs7udVztSiMOoiQBCQEkBDguSA+6hTNoCAwwOEFAjFl8BkYnm9yZB+7tId371gW/G3V2jpzlDPa3mGvbNn+5uKlYaI7zFGbDhQLNepQGlQAogtZFLKgEGkUQyAGzl5hMpsxZNXCCmGwQwAwbhKRgtol0ikBJQZxiRkoQp5JaxImhWQqHNKeY2HYRhCRmzfpIpkkqqSAEadaWIAhoYlM6bmIyWJBJzJZmsphgMQuLQZZmWAAbRCTB7AGRALNmIhvgRJLN9q649yAM3VPqGhjUWjYLw2mjAafzkB3rN4pceW6bOQeOsCTkoBJqj9Dyc9OgFJNKUErGtZNMHNqRmzw52/p3uAIhY5KnyzvV6M0eILerMykMECSzJDZV1miXkfpXHJUNCYSGskHwxLOD/xer+FwGIkCknE/XWHTsEbQj51aPpx4M/Ef41yAeobt9Zp1ZZ9aZdWb9513/Bzav6NcuFMB7AAAAAElFTkSuQmCC";
            PictureBox bar = new PictureBox { Size = new Size(50, 50), Location = new Point(12, 10), SizeMode = PictureBoxSizeMode.Zoom };
            // Same as for the icon: if the header image cannot be decoded, the header shows
            // without it.
            try
            {
                bar.Image = Image.FromStream(new MemoryStream(Convert.FromBase64String(chang)));
            }
            catch { }
            top.Controls.Add(bar);
            top.Controls.Add(new Label { Text = "WelvoLin BOQ & CPM", Font = new Font("Segoe UI", 12F, FontStyle.Bold), ForeColor = Theme.Ink, AutoSize = true, UseMnemonic = false, Location = new Point(70, 12) });
            selInfo.Location = new Point(72, 40);
            top.Controls.Add(selInfo);

            TabPage p1 = new TabPage("กำหนดรายการ") { BackColor = Color.White, Padding = new Padding(10) };
            FlowLayoutPanel head = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(0, 0, 0, 6) };
            head.Controls.Add(new Label { Text = "ตาราง BOQ Studio", Font = Theme.Bold, ForeColor = Theme.Ink, AutoSize = true });
            head.Controls.Add(tableBox);
            // Items are added in the same order as BoqCatalog.Tables, so a combo index equals a
            // Tables index; Render and OnTableChanged both rely on this one-to-one mapping.
            foreach (CatTable t in BoqCatalog.Tables)
                tableBox.Items.Add(t.Group + "  ·  " + t.Label);
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 44F));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 56F));
            FlowLayoutPanel foot = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(0, 6, 0, 0) };
            foot.Controls.Add(new Label { Text = "จำนวน = จำนวนองค์ประกอบ (ชิ้นที่ชั้น ชนิด และขนาดเท่ากันรวมเป็นแถวเดียว) · ส่งด้วย \"ส่งโมเดลไปถอด BOQ\"", AutoSize = true, MaximumSize = new Size(500, 0), ForeColor = Mute, Font = Theme.Body });
            FlowLayoutPanel btns = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 8, 0, 0) };
            apply.BackColor = Orange; apply.ForeColor = Color.White; apply.FlatStyle = FlatStyle.Flat; apply.FlatAppearance.BorderSize = 0;
            btns.Controls.Add(apply);
            btns.Controls.Add(clear);
            btns.Controls.Add(pick);
            foot.Controls.Add(btns);
            foot.Controls.Add(status);
            // The Fill panel is added before the Top and Bottom panels, so WinForms docking lays
            // out head and foot first and fields takes only the space left between them.
            p1.Controls.Add(fields);
            p1.Controls.Add(head);
            p1.Controls.Add(foot);

            TabPage p2 = new TabPage("สรุปในโมเดล") { BackColor = Color.White, Padding = new Padding(10) };
            sum.Columns.Add("ตาราง", 270); sum.Columns.Add("ที่มา", 100); sum.Columns.Add("จำนวน", 90, HorizontalAlignment.Right);
            FlowLayoutPanel foot2 = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(0, 8, 0, 0) };
            // The checkbox starts from the stored Settings.Auto value; OnAutoChanged writes it
            // back and rebuilds the summary.
            auto.MaximumSize = new Size(500, 0); auto.Checked = Settings.Auto;
            foot2.Controls.Add(auto);
            foot2.Controls.Add(new Label { Text = "ดับเบิลคลิกแถวเพื่อเลือกองค์ประกอบของรายการนั้นในโมเดล · กำหนดเองทับรายการอัตโนมัติได้", AutoSize = true, MaximumSize = new Size(500, 0), ForeColor = Mute });
            p2.Controls.Add(sum);
            p2.Controls.Add(foot2);

            tabs.TabPages.Add(p1);
            tabs.TabPages.Add(p2);
            // As on the first page, the Fill control (tabs) is added before the Top header so the
            // header keeps its height and the tabs fill the rest.
            Controls.Add(tabs);
            Controls.Add(top);

            // Handlers are attached after all controls are built and before the first
            // LoadSelection, so the initial Render already goes through the building guard on
            // tableBox.
            tableBox.SelectedIndexChanged += OnTableChanged;
            apply.Click += OnApplyClick;
            clear.Click += OnClearClick;
            pick.Click += OnPickClick;
            sum.DoubleClick += OnSummaryDoubleClick;
            auto.CheckedChanged += OnAutoChanged;
            tabs.SelectedIndexChanged += OnTabChanged;

            // Starts from whatever is selected in Revit when the dialog opens.
            LoadSelection(uidoc.Selection.GetElementIds());
            // Before the form has a handle, switching the tab raises no SelectedIndexChanged, so the
            // summary is built here.
            if (summary) { tabs.SelectedIndex = 1; Summary(); }
        }

        void LoadSelection(ICollection<ElementId> ids)
        {
            // Element types and category-less elements are dropped, so a selection holding only
            // those gives sel.Count == 0 and disables Apply and Clear.
            sel = ids.Where(id => { Element e = doc.GetElement(id); return e != null && e.Category != null && !(e is ElementType); }).ToList();
            Element one = sel.Count > 0 ? doc.GetElement(sel[0]) : null;
            // Only the first element is measured. When several elements are selected, the values
            // shown are those of sel[0], while linked fields are left out of Out so each element
            // is measured on its own.
            meas = one != null ? BoqCatalog.Measure(one) : new Dictionary<string, double>();
            var val = one != null ? BoqCatalog.Get(one) : null;
            // When the first element has no stored entry, cur, row and geoOn keep their previous
            // values, so the table last shown stays in the form.
            if (val != null)
            {
                cur = BoqCatalog.Table(val.Value.tbl);
                row = val.Value.row;
                geoOn.Clear();
                foreach (CatField f in cur.Fields)
                    if (f.Geometry != null)
                        geoOn[f.Key] = !row.ContainsKey(f.Key);
            }
            // Counts distinct table keys across the selection, with unassigned elements counting
            // as "". For example, two elements on one table plus one unassigned element gives 2,
            // and the info line then shows the mixed-selection suffix instead of the table label.
            int same = sel.Select(id => { var v = BoqCatalog.Get(doc.GetElement(id)); return v?.tbl ?? ""; }).Distinct().Count();
            selInfo.Text = sel.Count == 0
                ? "ยังไม่ได้เลือกองค์ประกอบ — กด \"เลือกองค์ประกอบ…\""
                : $"เลือก {sel.Count} ชิ้น · {one.Category.Name} · {one.Name}" + (same > 1 ? " · รายการต่างกัน" : val != null ? " · " + cur.Label : "");
            Render();
        }

        void Pick()
        {
            // The dialog is hidden so the user can click elements in the model view, and the
            // finally block always shows it again.
            Hide();
            try
            {
                // PickObjects replaces the selection; it is also pushed back to Revit with
                // SetElementIds so the model highlights the same elements.
                List<ElementId> ids = uidoc.Selection.PickObjects(ObjectType.Element, "เลือกองค์ประกอบที่จะกำหนดรายการ BOQ แล้วกด Finish").Select(r => r.ElementId).ToList();
                uidoc.Selection.SetElementIds(ids);
                LoadSelection(ids);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { }
            finally { Show(); }
        }

        /// <summary>
        /// Used by a summary double-click: it selects the row's elements in Revit, loads them into
        /// the form and switches to the assignment tab.
        /// </summary>
        void SelectIds(List<ElementId> ids)
        {
            uidoc.Selection.SetElementIds(ids);
            LoadSelection(ids);
            status.Text = $"เลือก {ids.Count} ชิ้นในโมเดลแล้ว";
            tabs.SelectedIndex = 0;
        }

        /// <summary>วาดช่องกรอกตามรายละเอียดของตาราง: เลือก/จำนวน/ข้อความ — ขนาดอ่านจากองค์ประกอบ "วัดจาก" (ชิ้นแรกที่เลือก) และ toggle กำหนดเอง</summary>
        void Render()
        {
            // The building flag brackets the programmatic index change; without it OnTableChanged
            // would run, reset row and geoOn, and call Render again.
            building = true; tableBox.SelectedIndex = cur == null ? -1 : BoqCatalog.Tables.IndexOf(cur); building = false;
            fields.SuspendLayout();
            // All input controls are rebuilt on every call. Because each one reads its starting
            // value from row, geoOn and meas, those dictionaries must be up to date before Render
            // runs.
            fields.Controls.Clear();
            fields.RowStyles.Clear();
            fields.RowCount = 0;
            if (cur != null)
                foreach (CatField f in cur.Fields)
                {
                    // Fields flagged Cnt get no input control; Out skips them too, so they are
                    // never sent.
                    if (f.Cnt) continue;
                    Control c = Field(f);
                    if (c == null) continue;
                    fields.RowCount++;
                    fields.Controls.Add(new Label { Text = f.Label, AutoSize = true, MaximumSize = new Size(210, 0), Margin = new Padding(0, 7, 6, 4), ForeColor = Color.FromArgb(52, 70, 92) }, 0, fields.RowCount - 1);
                    fields.Controls.Add(c, 1, fields.RowCount - 1);
                }
            fields.ResumeLayout();
            // Apply needs both a table and at least one selected element, matching the early
            // return in Apply.
            apply.Enabled = cur != null && sel.Count > 0;
            apply.Text = sel.Count > 0 ? $"กำหนดให้ {sel.Count} ชิ้นที่เลือก" : "กำหนดให้ชิ้นที่เลือก";
            clear.Enabled = sel.Count > 0;
        }

        Control Field(CatField f)
        {
            // v is the field's current value as BoqCatalog.Value resolves it from row. It seeds
            // the control shown, while later edits write directly into row.
            object v = BoqCatalog.Value(f, row);
            if (f.Type == "sel")
            {
                // Options receives row, so the list offered can depend on other field values; a
                // null result means the field has nothing to choose.
                List<string> opts = BoqCatalog.Options(cur, f, row);
                ComboBox cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, Margin = new Padding(0, 3, 0, 3) };
                if (opts == null)
                {
                    // With no options, a disabled single-item combo shows the Nominal text or a
                    // fallback label; Out also skips such fields.
                    cb.Items.Add(f.Nominal ?? "ไม่ใช้"); cb.SelectedIndex = 0; cb.Enabled = false;
                    return cb;
                }
                foreach (string o in opts)
                {
                    // The displayed text comes from OptionList at the option's index in Options,
                    // while the stored value stays the raw option. For example, Options ["A","B"]
                    // with OptionList ["Alpha","Beta"] and opts ["B"] shows "Beta" and stores "B".
                    int i = f.Options.IndexOf(o);
                    cb.Items.Add(f.OptionList != null && i >= 0 ? f.OptionList[i] : o);
                }
                // at indexes into opts, which may be a subset of Options, so the selected entry is
                // looked up in opts and not in the full option list.
                int at = opts.IndexOf(BoqCatalog.Str(v));
                if (at < 0) { at = 0; row[f.Key] = opts[0]; } // ค่าไม่อยู่ในตัวเลือก → เริ่มที่ตัวแรก
                cb.SelectedIndex = at;
                // The rebuild is posted with BeginInvoke so it runs after this handler returns,
                // not while the combo that raised the event is being removed from the panel.
                // Rebuilding lets other fields' option lists follow the new value.
                cb.SelectedIndexChanged += (s, e) => { row[f.Key] = opts[cb.SelectedIndex]; BeginInvoke(new Action(Render)); };
                return cb;
            }
            if (f.Type == "n")
            {
                FlowLayoutPanel box = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0, 2, 0, 2) };
                // A geometry field is linked unless geoOn holds false for it; non-geometry number
                // fields are never linked.
                bool linked = f.Geometry != null && (geoOn.TryGetValue(f.Key, out bool on) ? on : true);
                // g is the measured value of the first selected element, or 0 when it is missing;
                // a linked box shows it blank when g is 0 or less.
                double g = f.Geometry != null && meas.TryGetValue(f.Geometry, out double m) ? m : 0;
                // Text is set in the initializer, before TextChanged is attached, so showing the
                // measured or stored value does not write anything into row.
                TextBox tb = new TextBox { Width = 150, Enabled = !linked, Text = linked ? (g > 0 ? g.ToString(CultureInfo.InvariantCulture) : "") : BoqCatalog.Str(v) };
                tb.TextChanged += (s, e) =>
                {
                    // Parsing uses the invariant culture with NumberStyles.Float. "2.5" stores
                    // 2.5, while "2,5" fails to parse and leaves the previous value in row. Blank
                    // text stores "", which Out then drops.
                    if (double.TryParse(tb.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) row[f.Key] = d;
                    else if (tb.Text.Trim() == "") row[f.Key] = "";
                };
                box.Controls.Add(tb);
                if (f.Geometry != null)
                {
                    // The label shows the measured value and its unit, plus a note when more than
                    // one element is selected, because each element is measured on its own at
                    // write time.
                    CheckBox c = new CheckBox { AutoSize = true, Checked = linked, Text = "วัดจากโมเดล" + (sel.Count > 0 ? $" ({g} {UNIT[f.Geometry]}{(sel.Count > 1 ? " — แต่ละชิ้นวัดของตัวเอง" : "")})" : ""), ForeColor = linked ? Green : Mute };
                    c.CheckedChanged += (s, e) =>
                    {
                        geoOn[f.Key] = c.Checked;
                        // Linking removes the key so row carries no override. Unlinking seeds row
                        // with the measurement when it is positive, otherwise with f.Data, so the
                        // box starts with a usable number.
                        if (c.Checked) row.Remove(f.Key); else row[f.Key] = g > 0 ? g : f.Data;
                        BeginInvoke(new Action(Render));
                    };
                    box.Controls.Add(c);
                }
                return box;
            }
            TextBox t = new TextBox { Dock = DockStyle.Fill, Text = BoqCatalog.Str(v), Margin = new Padding(0, 3, 0, 3) };
            // Plain text fields store the raw text on every keystroke, with no trimming.
            t.TextChanged += (s, e) => row[f.Key] = t.Text;
            return t;
        }

        /// <summary>ค่าที่จะส่ง: เฉพาะช่องที่กำหนดจริง (ค่าว่าง "" ช่องที่วัดจากโมเดล หรือช่องเลือกที่ไม่มีตัวเลือกจะไม่ส่ง)</summary>
        Dictionary<string, object> Out()
        {
            var r = new Dictionary<string, object>();
            foreach (CatField f in cur.Fields)
            {
                // Linked geometry fields are skipped, so no fixed number is written for them.
                if (f.Cnt || (f.Geometry != null && (geoOn.TryGetValue(f.Key, out bool g) ? g : true))) continue;
                if (f.Type == "sel" && BoqCatalog.Options(cur, f, row) == null) continue;
                object v = BoqCatalog.Value(f, row);
                // Both null and the empty string are dropped, so a cleared text or number box
                // removes nothing on the element beyond what Set does with the returned
                // dictionary.
                if (v == null || (v is string str && str.Length == 0)) continue;
                r[f.Key] = v;
            }
            return r;
        }

        void Apply()
        {
            if (cur == null || sel.Count == 0) return;
            // One dictionary o is built once and passed to Set for every selected element, so all
            // of them receive the same values.
            Dictionary<string, object> o = Out();
            // Set reports per element whether the write took; Write counts the true results.
            int n = Write(t => BoqCatalog.Set(doc.GetElement(t), cur.Key, o), "กำหนดรายการ BOQ");
            // A negative count means Write already put the error text in status; returning here
            // keeps that text visible.
            if (n < 0) return;
            // Orange marks a partial result, for example 3 written out of 5 selected.
            status.ForeColor = n == sel.Count ? Green : Orange;
            status.Text = n == sel.Count ? $"กำหนด {cur.Label} ให้ {n} ชิ้นแล้ว" : $"กำหนดได้ {n} จาก {sel.Count} ชิ้น (องค์ประกอบบางชนิดเก็บข้อมูลเพิ่มไม่ได้)";
            // Reloading from the model makes the form show what was actually stored, including the
            // linked state of geometry fields after the write.
            LoadSelection(sel);
        }

        void Clear()
        {
            if (sel.Count == 0) return;
            // Passing null for both the table key and the values is how an element's entry is
            // removed through Set.
            int n = Write(t => BoqCatalog.Set(doc.GetElement(t), null, null), "ล้างรายการ BOQ");
            if (n < 0) return;
            status.ForeColor = Green;
            status.Text = $"ล้างรายการ BOQ {n} ชิ้นแล้ว";
            LoadSelection(sel);
        }

        int Write(Func<ElementId, bool> act, string name)
        {
            // On an exception the transaction is disposed without Commit and its changes are
            // rolled back; -1 then tells the callers to keep the error text instead of a count.
            int done = 0;
            try
            {
                // The whole batch runs inside one named transaction, so either every change
                // commits together or, on an exception, none of them do.
                using (Transaction tx = new Transaction(doc, "WelvoLin · " + name))
                {
                    tx.Start();
                    foreach (ElementId id in sel)
                        if (act(id)) done++;
                    tx.Commit();
                }
            }
            catch (Exception ex)
            {
                status.ForeColor = Orange;
                status.Text = name + " ไม่สำเร็จ: " + ex.Message;
                done = -1;
            }
            return done;
        }

        /// <summary>สรุปทั้งโมเดล: รายการที่มีอยู่แล้ว (กำหนดเอง + จัดให้อัตโนมัติแล้ว) แยกแถว พร้อมจำนวน</summary>
        void Summary()
        {
            sum.BeginUpdate();
            sum.Items.Clear();
            var agg = new Dictionary<string, List<ElementId>>();
            // Walk yields each element together with a group string, which is passed on to the
            // auto-matching step.
            foreach ((Element e, string grp) in BimExport.Walk(doc))
            {
                var b = BoqCatalog.Get(e);
                string key = b?.tbl;
                if (key == null)
                {
                    // Auto-matching is tried only for elements with no stored entry. It gets the
                    // group and one text made of the type name, element name and category name.
                    var a = BoqCatalog.Auto(e, grp, BimExport.TypeName(doc, e) + " " + e.Name + " " + e.Category.Name);
                    // The "auto:" prefix keeps automatic matches apart from hand assignments. For
                    // a table key X, assigned elements land under "X" and auto-matched ones under
                    // "auto:X", giving two rows.
                    if (a != null) key = "auto:" + a.Value.tbl;
                }
                if (key == null) continue;
                List<ElementId> rows;
                if (!agg.TryGetValue(key, out rows)) agg[key] = rows = new List<ElementId>();
                rows.Add(e.Id);
            }
            // Hand-assigned rows come before the auto: rows; ordinal ordering on the key keeps the
            // order stable between refreshes.
            foreach (var kv in agg.OrderBy(x => x.Key.StartsWith("auto:", StringComparison.Ordinal)).ThenBy(x => x.Key, StringComparer.Ordinal))
            {
                bool auto = kv.Key.StartsWith("auto:", StringComparison.Ordinal);
                // Substring(5) strips the five-character "auto:" prefix to get back the table key.
                // When no table is found, the row shows the raw key.
                CatTable t = BoqCatalog.Table(auto ? kv.Key.Substring(5) : kv.Key);
                sum.Items.Add(new ListViewItem(new[] { t?.Label ?? kv.Key, auto ? "จากหมวด/ชื่อ" : "กำหนดเอง", kv.Value.Count + " ชิ้น" })
                { Tag = kv.Value, ForeColor = auto ? Orange : Theme.Ink });
            }
            if (sum.Items.Count == 0)
                sum.Items.Add(new ListViewItem(new[] { "ยังไม่มีองค์ประกอบที่มีรายการ BOQ", "", "" }) { ForeColor = Mute });
            sum.EndUpdate();
        }

        void OnTableChanged(object s, EventArgs e)
        {
            if (building) return;
            // Relies on combo indexes matching BoqCatalog.Tables; the building flag keeps the -1
            // index set by Render from reaching this line.
            cur = BoqCatalog.Tables[tableBox.SelectedIndex];
            // Switching tables starts from empty values and an empty geoOn, so every geometry
            // field of the new table begins linked and no keys from the old table carry over.
            row = new Dictionary<string, object>();
            geoOn.Clear();
            Render();
        }

        void OnApplyClick(object s, EventArgs e)
        {
            Apply();
        }

        void OnClearClick(object s, EventArgs e)
        {
            Clear();
        }

        void OnPickClick(object s, EventArgs e)
        {
            Pick();
        }

        void OnSummaryDoubleClick(object s, EventArgs e)
        {
            // Only rows whose Tag is an id list react, which excludes the placeholder row.
            if (sum.SelectedItems.Count > 0 && sum.SelectedItems[0].Tag is List<ElementId> ids)
                SelectIds(ids);
        }

        void OnAutoChanged(object s, EventArgs e)
        {
            // The setting is stored first and the summary rebuilt right after, so the list
            // reflects the new checkbox state straight away.
            Settings.Auto = auto.Checked; Summary();
        }

        void OnTabChanged(object s, EventArgs e)
        {
            // The summary is rebuilt each time its tab is shown, so it picks up assignments made
            // on the first tab since the last visit.
            if (tabs.SelectedIndex == 1) Summary();
        }
    }
}
