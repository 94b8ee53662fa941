/*
 * Builds shadow studies for one date. Make first prepares a 3D view: a new axonometric, a
 * duplicate of the chosen view, or the chosen view itself when it can't be duplicated. It then
 * switches the view's sun settings to a still image, sets the sun time for each requested hour and
 * exports a PNG. Hours with the sun at or below 0.2° are skipped, and the remaining frames go onto
 * a grid sheet and, if requested, into a GIF. Take snapshots the sun settings before any change,
 * and the finally block calls Restore when the view is the user's own or its settings are shared
 * with other views. Run gathers the inputs in a dialog, calls Make inside the button handler, then
 * shows and reports the result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using PelvaLix.Tools;
using PelvaLix.UI;

namespace PelvaLix.Presentation
{
    /// <summary>
    /// One exported hour: the PNG path, the HH:MM label shown under it, and an altitude note that
    /// stays empty when the altitude couldn't be read.
    /// </summary>
    internal sealed class SunFrame
    {
        public string Png;
        public string Time;
        public string Info;
    }

    internal sealed class SunResult
    {
        /// <summary>
        /// The view actually rendered: a new one, a duplicate, or the user's own view when
        /// duplication failed.
        /// </summary>
        public View3D View;
        public ViewSheet Sheet;
        public List<SunFrame> Frames = new List<SunFrame>();
        /// <summary>
        /// Each entry reads "HH:MM — reason" for an hour that produced no frame.
        /// </summary>
        public List<string> Skipped = new List<string>();
        public string Gif;
        /// <summary>
        /// Cleared at the end of Make when no GIF was requested, after the work folder has been
        /// cleaned.
        /// </summary>
        public string Folder;
        /// <summary>
        /// Set only after the restore transaction commits; Run mentions it in the report.
        /// </summary>
        public bool Restored;
    }

    /// <summary>
    /// Затенение здания на конкретную дату по нескольким часам. Выбранный вид не трогаем: на его копии
    /// включаем тени, ставим точную дату/время и выгружаем кадр.
    /// </summary>
    internal static class SeriesSun
    {
        public const string ViewTitle = "Подача · Солнце";

        /// <summary>
        /// Angles and AngleDirs are paired by index. Run offers Angles in a combo, and Make clamps
        /// the chosen index into AngleDirs. The first two vectors differ only in the sign of x, and
        /// the third points straight down.
        /// </summary>
        private static readonly string[] Angles = { "Аксонометрия с юго-запада", "Аксонометрия с юго-востока", "Сверху — как план" };

        private static readonly XYZ[] AngleDirs =
        {
            new XYZ(1, 1, -1.35),
            new XYZ(-1, 1, -1.35),
            new XYZ(0, 0, -1),
        };

        /// <summary>
        /// Splits on commas, semicolons, spaces and tabs. Each token is read as H:MM, or else
        /// through RevitHelpers.TryNumber; tokens that fail both are dropped. For example, "9:30;
        /// 9:30, 7:05" gives 7.0833 and 9.5. A token with a colon in first position falls through
        /// to TryNumber.
        /// </summary>
        public static List<double> ParseHours(string text)
        {
            var list = new List<double>();
            foreach (var part in (text ?? "").Split(new[] { ',', ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var t = part.Trim();
                double hours;
                int colon = t.IndexOf(':');
                if (colon > 0 && int.TryParse(t.Substring(0, colon), out int hh) && int.TryParse(t.Substring(colon + 1), out int mm))
                    hours = hh + mm / 60.0;
                else if (!RevitHelpers.TryNumber(t, out hours))
                    continue;
                // Only values from 0 to 24 are kept, rounded to the whole minute, so Distinct
                // merges equal times written in different forms.
                if (hours >= 0 && hours <= 24) list.Add(Math.Round(hours * 60) / 60);
            }
            // The result is sorted ascending and capped at 12 hours, so later hours beyond the
            // twelfth are dropped.
            return list.Distinct().OrderBy(x => x).Take(12).ToList();
        }

        /// <summary>
        /// Formats through total rounded minutes: 9.5 gives 570, which becomes "09:30", and 24
        /// gives "24:00".
        /// </summary>
        public static string HourText(double h)
        {
            int total = (int)Math.Round(h * 60);
            return (total / 60).ToString("00") + ":" + (total % 60).ToString("00");
        }

        /// <summary>Место проекта — подпись листа, чтобы видно было, по какому городу считались тени.</summary>
        private static string Place(Document doc)
        {
            // Latitude is stored in radians and converted to degrees with one decimal plus a
            // north/south suffix. It is prefixed by the part of PlaceName before its first comma.
            // Any exception yields an empty string, which callers treat as "no place".
            try
            {
                var site = doc.SiteLocation;
                string city = string.IsNullOrWhiteSpace(site.PlaceName) ? "" : site.PlaceName.Split(',')[0].Trim() + " · ";
                double lat = site.Latitude * 180 / Math.PI;
                return city + Math.Abs(lat).ToString("0.0", SeriesKit.Ru) + "° " + (lat >= 0 ? "с. ш." : "ю. ш.");
            }
            catch { return ""; }
        }

        /// <summary>
        /// User state captured before Make changes anything. Shadows stays -1 when the show-shadows
        /// parameter couldn't be read, and Make then leaves the shadow flag alone on restore.
        /// </summary>
        private sealed class Snap
        {
            public SunAndShadowType Type;
            public DateTime Start;
            public bool Ground;
            public ElementId GroundLevel;
            public DisplayStyle Style;
            public int Shadows = -1;
        }

        private static Snap Take(SunAndShadowSettings ss, View3D v)
        {
            // The display style is read outside any try. The sun settings and the shadow flag are
            // each read in their own try, so a failure in one group still lets the other be
            // captured, and unread fields keep their defaults.
            var s = new Snap { Style = v.DisplayStyle };
            try
            {
                s.Type = ss.SunAndShadowType;
                s.Start = ss.StartDateAndTime;
                s.Ground = ss.UsesGroundPlane;
                s.GroundLevel = ss.GroundPlaneLevelId;
            }
            catch { }
            try
            {
                var p = v.get_Parameter(BuiltInParameter.VIEWER_SHOW_SHADOWS);
                if (p != null) s.Shadows = p.AsInteger();
            }
            catch { }
            return s;
        }

        /// <summary>Вернуть настройки солнца такими, какими они были до построения.</summary>
        private static void Restore(SunAndShadowSettings ss, Snap s)
        {
            // A start time of unspecified kind is marked as UTC, matching the UTC times Make
            // writes. Each property is set in its own try, so one failure doesn't stop the others.
            try { ss.StartDateAndTime = s.Start.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(s.Start, DateTimeKind.Utc) : s.Start; } catch { }
            try { ss.SunAndShadowType = s.Type; } catch { }
            try { ss.UsesGroundPlane = s.Ground; } catch { }
            // The ground level is written back only when the snapshot holds a valid id.
            try { if (s.GroundLevel != null && s.GroundLevel != ElementId.InvalidElementId) ss.GroundPlaneLevelId = s.GroundLevel; } catch { }
        }

        /// <summary>
        /// Настройки солнца общие с другими видами: тогда после выгрузки их надо вернуть,
        /// иначе солнце уедет с других видов.
        /// </summary>
        private static bool Shared(Document doc, SunAndShadowSettings ss, View3D mine)
        {
            // Checks the settings' own SharesSettings flag first. If that is false or throws, it
            // scans every non-template view except this one for a view pointing at the same
            // settings element.
            try { if (ss.SharesSettings) return true; } catch { }
            foreach (var other in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>())
            {
                if (other.IsTemplate || other.Id == mine.Id) continue;
                try { if (other.SunAndShadowSettings != null && other.SunAndShadowSettings.Id == ss.Id) return true; } catch { }
            }
            return false;
        }

        public static SunResult Make(Document doc, View3D source, DateTime day, IList<double> hours, int angle, bool sheet, bool gif, double delaySec)
        {
            var result = new SunResult { Folder = Kit.ResultFolder(doc, "Солнце", gif) };
            string dateText = SeriesKit.DayMonth(day);
            // True only when the user's view is rendered directly, so its display style and shadow
            // flag must also be put back afterwards.
            bool own = false;
            Snap snap = null;
            SunAndShadowSettings setting = null;
            View3D v = null;

            // The view setup, each hour and the sheet run as separate transactions. Each hour
            // commits its sun time before exporting, and Assimilate merges everything into one
            // undo entry.
            using (var group = new TransactionGroup(doc, "Privavex: солнце по часам"))
            {
                group.Start();
                using (var t = new Transaction(doc, "Privavex: солнце · вид"))
                {
                    t.Start();
                    t.Quiet();
                    if (source == null)
                    {
                        var ext = SeriesKit.ModelExtents(doc);
                        v = Kit.NewIso(doc, ViewTitle);
                        SeriesKit.Clean3D(doc, v, DisplayStyle.ShadingWithEdges, true);
                        // The angle index is clamped, so a negative or too-large index picks the
                        // first or last direction.
                        SeriesKit.Orient(v, AngleDirs[Math.Max(0, Math.Min(AngleDirs.Length - 1, angle))], ext);
                        doc.Regenerate();
                        SeriesKit.FitCrop(v, ext, 0.3, 1.5, false, true);
                    }
                    else
                    {
                        ElementId dupId = null;
                        // Duplication errors are swallowed, and a null or invalid id falls back to
                        // using the user's view directly.
                        try { if (source.CanViewBeDuplicated(ViewDuplicateOption.Duplicate)) dupId = source.Duplicate(ViewDuplicateOption.Duplicate); } catch { }
                        if (dupId != null && dupId != ElementId.InvalidElementId)
                        {
                            v = (View3D)doc.GetElement(dupId);
                            try { v.Name = Kit.UniqueViewName(doc, SeriesKit.ViewName("Подача · Солнце — " + source.Name)); } catch { }
                            // The template is cleared on the copy so it can't override the display
                            // and shadow changes made below.
                            try { v.ViewTemplateId = ElementId.InvalidElementId; } catch { }
                        }
                        else
                        {
                            v = source;
                            own = true;
                        }
                    }
                    setting = v.SunAndShadowSettings;
                    if (setting == null) throw new InvalidOperationException("у вида нет настроек солнца");
                    // The snapshot is taken after the view is chosen but before any sun or style
                    // change, so it holds the user's state.
                    snap = Take(setting, v);
                    // Only wireframe and hidden-line styles are switched to shaded with edges; any
                    // other style is kept.
                    if (v.DisplayStyle == DisplayStyle.Wireframe || v.DisplayStyle == DisplayStyle.HLR)
                        try { v.DisplayStyle = DisplayStyle.ShadingWithEdges; } catch { }
                    Kit.Shadows(v, true);
                    // With a still image, the sun position comes from the single date and time
                    // that each hour below sets.
                    setting.SunAndShadowType = SunAndShadowType.StillImage;
                    try { setting.SunriseToSunset = false; } catch { }
                    try
                    {
                        // The ground plane goes on the level with the lowest project elevation.
                        // With no levels, the ground settings stay unchanged.
                        var lowest = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.ProjectElevation).FirstOrDefault();
                        if (lowest != null)
                        {
                            setting.UsesGroundPlane = true;
                            setting.GroundPlaneLevelId = lowest.Id;
                        }
                    }
                    catch { }
                    t.Commit();
                }
                result.View = v;

                try
                {
                    // Local hours become UTC by subtracting the site time zone, plus one hour when
                    // daylight saving is on. For example, zone +3 and hour 12 give 09:00 UTC on
                    // that day.
                    double zone = setting.TimeZone + (setting.UsesDST ? 1 : 0);
                    foreach (double h in hours)
                    {
                        string hour = HourText(h);
                        var at = DateTime.SpecifyKind(day.Date.AddHours(h - zone), DateTimeKind.Utc);
                        using (var t = new Transaction(doc, "Privavex: солнце · " + hour))
                        {
                            t.Start();
                            t.Quiet();
                            setting.StartDateAndTime = at;
                            t.Commit();
                        }
                        string info = "";
                        double alt = double.NaN;
                        // Reads the altitude for the active frame, falling back to frame 1. If
                        // both fail, the hour is still exported, just without an altitude note.
                        try { alt = setting.GetFrameAltitude(setting.ActiveFrame); }
                        catch { try { alt = setting.GetFrameAltitude(1); } catch { } }
                        if (!double.IsNaN(alt))
                        {
                            alt = alt * 180 / Math.PI;
                            // Altitudes up to 0.2° count as below the horizon, so that hour is
                            // recorded as skipped and not exported.
                            if (alt <= 0.2) { result.Skipped.Add(hour + " — солнце за горизонтом"); continue; }
                            info = "высота солнца " + alt.ToString("0", SeriesKit.Ru) + "°";
                        }
                        // The file name is the date text plus the time with ':' replaced by '-',
                        // passed through Kit.Safe.
                        string png = Path.Combine(result.Folder, Kit.Safe(dateText + " " + hour.Replace(':', '-')) + ".png");
                        try
                        {
                            // A null from Kit.ExportImage and an exception both become Skipped
                            // entries, so one failed hour doesn't stop the others.
                            if (Kit.ExportImage(doc, v, png, 2000) != null) result.Frames.Add(new SunFrame { Png = png, Time = hour, Info = info });
                            else result.Skipped.Add(hour + " — Revit не выгрузил картинку");
                        }
                        catch (Exception ex) { result.Skipped.Add(hour + " — " + ex.Message); }
                    }

                    // The sheet is built only when at least one frame exists, because BuildSheet
                    // reads frames[0].
                    if (sheet && result.Frames.Count > 0)
                    {
                        using (var st = new Transaction(doc, "Privavex: солнце · лист"))
                        {
                            st.Start();
                            st.Quiet();
                            result.Sheet = BuildSheet(doc, result.Frames, dateText, Place(doc));
                            st.Commit();
                        }
                    }
                }
                finally
                {
                    // Runs even when an hour or the sheet step throws. A fresh copy keeps the new
                    // date unless its settings are shared with other views. The user's own view
                    // also gets its display style and shadow flag back.
                    if (own || Shared(doc, setting, v))
                    {
                        try
                        {
                            using (var t = new Transaction(doc, "Privavex: солнце · вернуть настройки"))
                            {
                                t.Start();
                                t.Quiet();
                                Restore(setting, snap);
                                if (own)
                                {
                                    try { v.DisplayStyle = snap.Style; } catch { }
                                    if (snap.Shadows >= 0) Kit.Shadows(v, snap.Shadows == 1);
                                }
                                t.Commit();
                                result.Restored = true;
                            }
                        }
                        catch { }
                    }
                }
                group.Assimilate();
            }

            if (gif && result.Frames.Count > 0)
            {
                // GIF frames are 1200 px wide, with height taken from the first PNG's aspect and
                // clamped to 300–1600. For example, an aspect of 0.5625 gives 675.
                double a = SeriesKit.Aspect(result.Frames[0].Png, 2 / 3.0);
                const int W = 1200;
                int H = Math.Max(300, Math.Min(1600, (int)Math.Round(W * a)));
                var frames = result.Frames.Select(f => PodGif.Frame(f.Png, W, H, dateText + " · " + f.Time)).ToList();
                // The delay is converted to hundredths of a second, for example 1.2 s becomes 120,
                // and the same value is used for every frame.
                int cs = (int)Math.Round(delaySec * 100);
                result.Gif = Path.Combine(result.Folder, Kit.Safe("Солнце " + dateText) + ".gif");
                PodGif.Write(result.Gif, frames, result.Frames.Select(_ => cs).ToList(), 0);
            }
            // Without a GIF the PNGs are only working files, so the folder is cleaned and no path
            // is returned.
            if (!gif) { Kit.CleanWork(result.Folder); result.Folder = null; }
            return result;
        }

        /// <summary>
        /// Lays the frames out on a grid under a header, with every size scaled by box.S and the
        /// cell shape taken from the first frame's aspect. Each cell gets the picture, a large time
        /// label at the cell top and a small altitude note below the picture. A failed picture
        /// placement leaves just the labels.
        /// </summary>
        private static ViewSheet BuildSheet(Document doc, List<SunFrame> frames, string dateText, string place)
        {
            var sheet = SeriesKit.NewSheet(doc, "Подача · Солнце " + dateText);
            var box = SeriesKit.Content(doc, sheet);
            var thin = SeriesKit.Thin(doc);
            double k = box.S;
            string sub = dateText + (string.IsNullOrEmpty(place) ? "" : " · " + place) + " · тени по часам · " + SeriesKit.ProjectName(doc);
            double top = SeriesKit.Header(doc, sheet, box, "СОЛНЦЕ ПО ЧАСАМ", sub, thin);

            double mainMm = 8 * k, smallMm = 3 * k;
            var tMain = SeriesKit.TextType(doc, mainMm, true, false);
            var tSmall = SeriesKit.TextType(doc, smallMm, false, true);
            double aspect = SeriesKit.Aspect(frames[0].Png, 2 / 3.0);
            var cells = SeriesKit.Grid(box, top, frames.Count, aspect, Kit.Mm(mainMm * 1.7), Kit.Mm(smallMm * 2.2 + 2 * k), Kit.Mm(10 * k), Kit.Mm(8 * k));

            for (int i = 0; i < frames.Count; i++)
            {
                var c = cells[i];
                try { SeriesKit.PlaceFit(doc, sheet, frames[i].Png, new XYZ(c.Cx, c.ImgTop - c.H / 2, 0), c.W, c.H); } catch { }
                SeriesKit.Note(doc, sheet, new XYZ(c.Cx - c.W / 2, c.CellTop, 0), 0, frames[i].Time, tMain);
                SeriesKit.Note(doc, sheet, new XYZ(c.Cx - c.W / 2, c.ImgTop - c.H - Kit.Mm(2 * k), 0), c.W, frames[i].Info, tSmall);
            }
            return sheet;
        }

        public static void Run(UIApplication app)
        {
            var doc = app.ActiveUIDocument.Document;
            var views = SeriesKit.Views3D(doc);
            var form = new PrivavexForm("Подача · серии", "Солнце по часам", "Тени на выбранную дату по часам: лист-сетка кадров в проекте. По желанию — ещё и анимированный GIF для презентации.", 620);
            SeriesKit.Own(form, app);
            var viewBox = form.AddCombo("3D-вид", new[] { "Новый вид «" + ViewTitle + "»" }.Concat(views.Select(v => v.Name + (v.IsPerspective ? "  · перспектива" : ""))), 0);
            var angle = form.AddCombo("Ракурс нового вида", Angles, 0);
            var date = form.AddCombo("Дата", new[] { "21 июня — летнее солнцестояние", "21 декабря — зимнее солнцестояние", "21 марта — равноденствие", "Своя дата" }, 0);
            var custom = form.AddText("Своя дата (ДД.ММ)", "01.09");
            custom.IsEnabled = false;
            var hours = form.AddText("Часы через запятую", "9, 12, 15, 18");
            var delay = form.AddSlider("Пауза кадра в GIF", 0.5, 3, 1.2, v => v.ToString("0.0", SeriesKit.Ru) + " с");
            var gif = form.AddCheck("Ещё и файлы: кадры PNG и анимированный GIF — в папку «Подача — проект\\Солнце»", false);
            string place = Place(doc);
            form.AddNote((string.IsNullOrEmpty(place) ? "" : "Место проекта: " + place + ". ")
                + "Изменить — «Управление → Местоположение». Выбранный вид не меняется: тени строятся на его копии «Подача · Солнце — …».");
            // The angle matters only for the new-view entry (index 0), and the custom date only
            // for the last date entry.
            viewBox.SelectionChanged += (s, e) => { angle.IsEnabled = viewBox.SelectedIndex == 0; };
            date.SelectionChanged += (s, e) => { custom.IsEnabled = date.SelectedIndex == 3; };

            SunResult res = null;
            form.AddPrimary("Построить", () =>
            {
                var list = ParseHours(hours.Text);
                if (list.Count == 0) { form.SetStatus("Впишите часы, например: 9, 12, 15, 18."); return; }
                // Dates use the current year. The custom text is parsed as day.month with or
                // without leading zeros, for example "1.9" or "01.09".
                int year = DateTime.Now.Year;
                DateTime day;
                switch (date.SelectedIndex)
                {
                    case 0: day = new DateTime(year, 6, 21); break;
                    case 1: day = new DateTime(year, 12, 21); break;
                    case 2: day = new DateTime(year, 3, 21); break;
                    default:
                        if (!DateTime.TryParseExact(custom.Text.Trim() + "." + year, new[] { "d.M.yyyy", "dd.MM.yyyy" }, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out day))
                        { form.SetStatus("Дата — в виде ДД.ММ, например 01.09."); return; }
                        break;
                }
                // Index 0 is the new-view entry, so existing views sit one position later in the
                // combo.
                var source = viewBox.SelectedIndex <= 0 ? null : views[viewBox.SelectedIndex - 1];
                // A sheet is always requested; the GIF is made only when the box is checked.
                // Closing without building leaves res null, and Run then returns early.
                res = Make(doc, source, day, list, angle.SelectedIndex, true, gif.IsChecked == true, delay.Value);
                form.Close();
            });
            form.AddSecondary("Закрыть", form.Close);
            form.ShowDialog();
            if (res == null) return;
            // Shows the sheet when one was built, otherwise the rendered view.
            SeriesKit.Show(app, (View)res.Sheet ?? res.View);
            var report = new System.Text.StringBuilder();
            if (res.Sheet != null)
                report.AppendLine(Kit.SheetLine(res.Sheet, res.Frames.Count) + " Часы: " + string.Join(", ", res.Frames.Select(f => f.Time)) + ".");
            else report.AppendLine(res.Frames.Count == 0 ? "Кадров не получилось." : "Лист собрать не получилось.");
            if (res.Skipped.Count > 0) report.AppendLine("Пропущено: " + string.Join("; ", res.Skipped) + ".");
            if (res.View != null) report.AppendLine("Вид: «" + res.View.Name + "».");
            if (res.Restored) report.AppendLine("Общие настройки солнца в проекте возвращены как были.");
            if (res.Gif != null) report.AppendLine("Файлы (кадры и GIF): " + res.Folder);
            RevitHelpers.Report(report.ToString().TrimEnd());
        }
    }
}
