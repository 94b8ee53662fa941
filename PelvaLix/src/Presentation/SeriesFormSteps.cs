/*
 * Records matching axonometric snapshots of a Revit model as it is edited, and lays chosen
 * snapshots out on a numbered sheet. Start registers a Recorder for a document. OnChanged marks it
 * dirty when walls, floors, roofs, masses, generic models or curtain systems are added, changed or
 * deleted. OnIdling then calls Capture once the interval has passed and no transaction is open.
 * Capture keeps one shared 3D view oriented and cropped, then exports it as the next step_NNN.png
 * in the folder from Folder. Run builds the dialog that starts and stops recording, takes manual
 * shots, lists and captions the frames, and hands the checked ones to BuildSheet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using PelvaLix.Tools;
using PelvaLix.UI;
using Grid = System.Windows.Controls.Grid;
using Panel = System.Windows.Controls.Panel;
using TextBox = System.Windows.Controls.TextBox;

namespace PelvaLix.Presentation
{
    /// <summary>
    /// Two products out of one: (A) a recorder that captures the ONE agreed
    /// shot — SE axonometric, fixed scale and crop — on domain events (elements
    /// added / modified / deleted by the user), never on a clock alone, so an
    /// unchanged model leaves nothing behind; (B) a composer that lays 3–8
    /// recorded frames in order into one sheet with numbered captions.
    /// </summary>
    internal static class SeriesFormSteps
    {
        public const string ViewTitle = "Подача · Шаги формы";
        public const string SheetTitle = "Подача · Шаги формообразования";
        private const string TxPrefix = "Privavex: шаги формы";
        /// <summary>
        /// Aspect is the crop ratio passed to both FitCrop calls in Capture. Pixels is the image
        /// size handed to Kit.ExportImage for every frame.
        /// </summary>
        private const double Aspect = 1.5;
        private const int Pixels = 1800;

        // SE axonometric
        private static readonly XYZ Forward = new XYZ(-0.57735, 0.57735, -0.57735);

        /// <summary>
        /// These labels are cycled for the steps between the first and the last; see
        /// DefaultCaption.
        /// </summary>
        private static readonly string[] Middle =
        {
            "базовый объём", "формообразующий объём", "трансформация массы",
        };

        /// <summary>
        /// These are the categories that count as form changes. The same list drives the starting
        /// snapshot in Start and the IsGeo test during edits.
        /// </summary>
        private static readonly BuiltInCategory[] GeoCats =
        {
            BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_Roofs, BuiltInCategory.OST_Mass,
            BuiltInCategory.OST_GenericModel, BuiltInCategory.OST_Curtain_Systems,
        };
        private static HashSet<long> _geoCatIds;

        /// <summary>
        /// Built once on first use, as raw id values of the category ids, so IsGeo can test an
        /// element's category with a single set lookup.
        /// </summary>
        private static HashSet<long> GeoCatIds => _geoCatIds ??= new HashSet<long>(
            GeoCats.Select(c => RevitHelpers.IdValue(new ElementId(c))));

        /// <summary>
        /// Step 1 gets the start label and the last step the final label; the steps between cycle
        /// through Middle from index 0. With total 6, k=2 gives the first label, 3 the second, 4
        /// the third and 5 the first again. With total 1, k=1 returns the start label.
        /// </summary>
        public static string DefaultCaption(int k, int total) => k == 1 ? "исходный объём"
            : k == total ? "итоговая форма"
            : Middle[(k - 2) % Middle.Length];

        // ── recorder ────────────────────────────────────────────────────────

        internal sealed class Recorder
        {
            /// <summary>
            /// Per-document state. Geo holds id values of the geometry elements seen so far, so a
            /// deletion can still be recognised once its element can no longer be fetched. Dirty
            /// means a form change since the last good shot. Last and Interval gate how soon
            /// OnIdling may shoot. Shots and LastError feed the dialog's status text.
            /// </summary>
            public Document Doc;
            public TimeSpan Interval;
            public DateTime Last;
            public bool Dirty;
            public HashSet<long> Geo = new HashSet<long>();
            public int Shots;
            public string LastError;
        }

        /// <summary>
        /// All open documents share this list. _hooked tracks whether the three handlers are
        /// attached to _ui, and _busy keeps OnIdling from re-entering while a capture runs.
        /// </summary>
        private static readonly List<Recorder> _recs = new List<Recorder>();
        private static UIApplication _ui;
        private static bool _hooked;
        private static bool _busy;

        /// <summary>The frame folder for this project, kept under the local
        /// application data and OUTSIDE the project folder, because the
        /// recorder runs while you design and the folder next to the .rvt may
        /// be protected (OneDrive / project folder). First use also copies the
        /// PNGs found in the older location under Kit.OutRoot into this folder.</summary>
        public static string Folder(Document doc)
        {
            // The key is the lower-cased full path, or the title for an unsaved document, so the
            // same file always maps to the same folder.
            var key = (string.IsNullOrEmpty(doc.PathName) ? doc.Title : doc.PathName).ToLowerInvariant();
            // This is a 32-bit FNV-1a hash over the key's UTF-16 chars, and the multiplication
            // relies on wrap-around as in an unchecked context.
            uint h = 2166136261;
            foreach (var ch in key)
            {
                h ^= ch;
                h *= 16777619;
            }
            // The folder name is the sanitised title plus the first 6 of the 8 hex digits, which
            // keeps apart two files of the same name stored in different places.
            var stem = Kit.Safe(Path.GetFileNameWithoutExtension(doc.Title)) + "-" + h.ToString("x8").Substring(0, 6);
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PelvaLix", "Подача", "Шаги формы", stem);
            // Old frames are gathered only when the folder is first created. Existing targets are
            // not overwritten, and if copying fails partway the rest is never retried, because the
            // folder then exists.
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
                try
                {
                    var old = Path.Combine(Kit.OutRoot(doc), "Шаги формообразования", stem);
                    if (Directory.Exists(old))
                        foreach (var f in Directory.GetFiles(old, "step_*.png"))
                            System.IO.File.Copy(f, Path.Combine(folder, Path.GetFileName(f)), false);
                }
                catch { /* gathering old frames is a convenience */ }
            }
            return folder;
        }

        /// <summary>step_*.png in numeric order.</summary>
        public static List<string> Frames(string folder)
        {
            // Three-digit zero padding makes name order match numeric order up to step_999.
            if (!Directory.Exists(folder)) return new List<string>();
            return Directory.GetFiles(folder, "step_*.png").OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>The hidden SE-axo view the recorder works in, or null.</summary>
        public static View3D FindView(Document doc) =>
            new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>()
                .FirstOrDefault(v => !v.IsTemplate && v.Name == ViewTitle);

        /// <summary>
        /// Returns true only for a parallel view whose forward direction matches Forward within
        /// 1e-4. Any API exception counts as not oriented, so Capture re-orients the view.
        /// </summary>
        private static bool OrientOk(View3D v)
        {
            try { return !v.IsPerspective && v.GetOrientation().ForwardDirection.IsAlmostEqualTo(Forward.Normalize(), 1e-4); }
            catch { return false; }
        }

        /// <summary>Export the shared view to the next frame number.</summary>
        public static string Capture(Document doc)
        {
            var folder = Folder(doc);
            var v = FindView(doc);
            var box = SeriesKit.ModelExtents(doc);
            // The view is changed inside a transaction only when it is missing, not oriented, or
            // the FitCrop call with last argument false returns true; otherwise the export reuses
            // it as is. The transaction name starts with TxPrefix, so OnChanged ignores this write
            // and it cannot mark the recorder dirty again.
            if (v == null || !OrientOk(v) || SeriesKit.FitCrop(v, box, 0.12, Aspect, true, false))
                using (var t = new Transaction(doc, TxPrefix + " · вид"))
                {
                    t.Start();
                    RevitHelpers.Quiet(t);
                    if (v == null)
                    {
                        // A newly made view gets the shaded-with-edges cleanup and scale 200 only
                        // once; later captures keep whatever the view has.
                        v = Kit.NewIso(doc, ViewTitle);
                        SeriesKit.Clean3D(doc, v, DisplayStyle.ShadingWithEdges);
                        try { v.Scale = 200; } catch { /* scale is cosmetic */ }
                    }
                    if (!OrientOk(v)) SeriesKit.Orient(v, Forward, box);
                    // Regenerating after orienting lets the FitCrop call that follows see the new
                    // orientation.
                    doc.Regenerate();
                    SeriesKit.FitCrop(v, box, 0.12, Aspect, true, true);
                    t.Commit();
                }
            // Numbering continues from the highest existing frame, so deleted frames in the middle
            // leave gaps that are never refilled.
            var n = NextNumber(folder);
            var path = Path.Combine(folder, "step_" + n.ToString("000") + ".png");
            // Returns whatever Kit.ExportImage returns, and callers count a shot only for a
            // non-null path.
            return Kit.ExportImage(doc, v, path, Pixels);
        }

        /// <summary>
        /// Substring(5) skips the "step_" prefix, and names whose remainder is not an integer are
        /// ignored. An empty folder gives 1.
        /// </summary>
        private static int NextNumber(string folder)
        {
            int max = 0;
            foreach (var f in Frames(folder))
                if (int.TryParse(Path.GetFileNameWithoutExtension(f).Substring(5), out var n))
                    max = Math.Max(max, n);
            return max + 1;
        }

        /// <summary>
        /// Recorders whose document has become invalid are dropped before the search, so callers
        /// never get a stale one.
        /// </summary>
        public static Recorder Find(Document doc)
        {
            _recs.RemoveAll(r => r.Doc == null || !r.Doc.IsValidObject);
            return _recs.FirstOrDefault(r => r.Doc.Equals(doc));
        }

        /// <summary>
        /// An existing recorder for the document is reused, so a second Start just resets the
        /// interval and the snapshot. A value of minutes below 1 is raised to 1.
        /// </summary>
        public static Recorder Start(UIApplication ui, Document doc, int minutes)
        {
            var rec = Find(doc);
            if (rec == null) _recs.Add(rec = new Recorder { Doc = doc });
            rec.Interval = TimeSpan.FromMinutes(Math.Max(1, minutes));
            // This snapshot of current geometry ids lets OnChanged recognise later deletions of
            // elements that existed before recording began.
            rec.Geo = new FilteredElementCollector(doc).WherePasses(new ElementMulticategoryFilter(GeoCats.ToList()))
                .WhereElementIsNotElementType().ToElementIds().Select(RevitHelpers.IdValue).ToHashSet();
            Hook(ui);
            // Last is set before the first capture, so the interval counts from the start. If that
            // capture throws, Dirty stays true and OnIdling retries once the interval has passed.
            rec.Last = DateTime.Now;
            rec.Dirty = false;
            try { if (Capture(doc) != null) rec.Shots++; rec.LastError = null; }
            catch (Exception ex) { rec.LastError = ex.Message; rec.Dirty = true; }
            return rec;
        }

        /// <summary>
        /// Handlers are detached only when no recorder is left, because all documents share one set
        /// of handlers.
        /// </summary>
        public static void Stop(Document doc)
        {
            var rec = Find(doc);
            if (rec != null) _recs.Remove(rec);
            if (_recs.Count == 0) Unhook();
        }

        private static void Hook(UIApplication ui)
        {
            // Handlers are attached once for the session, and the UIApplication from that first
            // call is kept for Unhook.
            if (_hooked) return;
            _ui = ui;
            ui.Idling += OnIdling;
            ui.Application.DocumentChanged += OnChanged;
            ui.Application.DocumentClosing += OnClosing;
            _hooked = true;
        }

        private static void Unhook()
        {
            // Each handler is detached in its own try, so one failure does not leave the others
            // attached.
            if (!_hooked || _ui == null) return;
            try { _ui.Idling -= OnIdling; } catch { }
            try { _ui.Application.DocumentChanged -= OnChanged; } catch { }
            try { _ui.Application.DocumentClosing -= OnClosing; } catch { }
            _hooked = false;
            _ui = null;
        }

        /// <summary>
        /// Element types and elements without a category never count as geometry.
        /// </summary>
        private static bool IsGeo(Element e) =>
            e != null && !(e is ElementType) && e.Category != null
            && GeoCatIds.Contains(RevitHelpers.IdValue(e.Category.Id));

        /// <summary>Our own writes (the recorder's view work, the composer's
        /// sheet) are NOT design motion — recapturing after them would loop —
        /// so transactions named with our prefix are ignored.</summary>
        private static void OnChanged(object sender, DocumentChangedEventArgs e)
        {
            try
            {
                var doc = e.GetDocument();
                var rec = Find(doc);
                if (rec == null) return;
                // Any transaction in the event whose name starts with TxPrefix drops the whole
                // event. That includes BuildSheet's "Privavex: шаги формы · лист".
                if (e.GetTransactionNames().Any(n => n != null && n.StartsWith(TxPrefix, StringComparison.Ordinal))) return;
                bool hit = false;
                // Added and modified geometry is recorded in Geo. A deletion counts only if its id
                // is already in Geo, because a deleted element can no longer be looked up.
                foreach (var id in e.GetAddedElementIds())
                    if (IsGeo(doc.GetElement(id))) { rec.Geo.Add(RevitHelpers.IdValue(id)); hit = true; }
                foreach (var id in e.GetModifiedElementIds())
                    if (IsGeo(doc.GetElement(id))) { rec.Geo.Add(RevitHelpers.IdValue(id)); hit = true; }
                foreach (var id in e.GetDeletedElementIds())
                    if (rec.Geo.Remove(RevitHelpers.IdValue(id))) hit = true;
                // This only marks the recorder dirty; the shot itself waits for OnIdling, outside
                // any transaction.
                if (hit) rec.Dirty = true;
            }
            catch { /* recording must never break editing */ }
        }

        private static void OnIdling(object sender, IdlingEventArgs e)
        {
            // Guards against re-entry, so no second capture for any document can start while one
            // is still running.
            if (_busy) return;
            _busy = true;
            try
            {
                // The loop iterates over a copy because invalid recorders are removed inside it.
                foreach (var rec in _recs.ToList())
                {
                    if (rec.Doc == null || !rec.Doc.IsValidObject) { _recs.Remove(rec); continue; }
                    if (!rec.Dirty || DateTime.Now - rec.Last < rec.Interval) continue;
                    // A read-only document cannot take the view transaction, and IsModifiable
                    // means a transaction is already open. In both cases the shot waits for a
                    // later Idling.
                    if (rec.Doc.IsReadOnly || rec.Doc.IsModifiable) continue;
                    // Dirty is cleared even when the export returns null, so a silent export
                    // failure is not retried until the next form change. On an exception Dirty
                    // stays set and Last is moved back so the retry comes 30 s later. With a
                    // 3-minute interval, Last becomes now minus 2:30, and the gate above opens
                    // again after 30 s.
                    try
                    {
                        if (Capture(rec.Doc) != null) rec.Shots++;
                        rec.Dirty = false;
                        rec.LastError = null;
                        rec.Last = DateTime.Now;
                    }
                    catch (Exception ex) { rec.LastError = ex.Message; rec.Last = DateTime.Now - rec.Interval + TimeSpan.FromSeconds(30); }
                }
                // Handlers are detached once every recorder's document has gone.
                if (_recs.Count == 0) Unhook();
            }
            finally { _busy = false; }
        }

        private static void OnClosing(object sender, DocumentClosingEventArgs e)
        {
            try
            {
                // Besides the closing document, this also sweeps out recorders of documents that
                // are already invalid, then detaches handlers if none remain.
                _recs.RemoveAll(r => r.Doc == null || !r.Doc.IsValidObject || r.Doc.Equals(e.Document));
                if (_recs.Count == 0) Unhook();
            }
            catch { /* closing must not fail on our bookkeeping */ }
        }

        // ── (B) sheet composer ──────────────────────────────────────────────

        /// <summary>Lays the ordered frames as one "Подача · Шаги
        /// формообразования" sheet: up to 4 frames in one row, more in two
        /// rows; a step number over each image and a caption under it, the
        /// given caption text overriding the default label per frame.</summary>
        public static ViewSheet BuildSheet(Document doc, IList<string> pngs, IList<string> captions)
        {
            // The transaction name begins with the same text as TxPrefix, so OnChanged ignores the
            // elements this sheet creates.
            using (var t = new Transaction(doc, "Privavex: шаги формы · лист"))
            {
                t.Start();
                RevitHelpers.Quiet(t);
                var sheet = SeriesKit.NewSheet(doc, SheetTitle);
                var B = SeriesKit.Content(doc, sheet);
                var line = SeriesKit.Thin(doc);
                double s = B.S;
                int n = pngs.Count;
                var sub = SeriesKit.ProjectName(doc) + " · " + SeriesKit.Plural(n, "шаг", "шага", "шагов")
                    + " · изометрия с юго-востока · " + DateTime.Now.ToString("dd.MM.yyyy");
                double top = SeriesKit.Header(doc, sheet, B, "ШАГИ ФОРМООБРАЗОВАНИЯ", sub, line);
                double bigText = 14 * s, smallText = 4 * s;
                var bigType = SeriesKit.TextType(doc, bigText, true, false);
                var smallType = SeriesKit.TextType(doc, smallText, false, false);
                double capW = Kit.Mm(bigText * 1.75);
                // capW reserves room for the step number and capH room below each image. capH is
                // two lines of small text at 1.7 line height plus 4·s, all scaled by the sheet
                // factor B.S.
                double capH = Kit.Mm(smallText * 1.7 * 2 + 4 * s);
                double gap = Kit.Mm(24 * s), rowGap = Kit.Mm(12 * s);
                // Up to 4 frames sit in one row; beyond that each row holds (n+1)/2 frames. So n=5
                // gives 3 per row, n=7 gives 4 and n=8 gives 4.
                int inRow = n <= 4 ? n : (n + 1) / 2;
                // Cell proportions are taken from the first frame only, with 2/3 passed as the
                // default.
                double aspect = SeriesKit.Aspect(pngs[0], 2.0 / 3.0);
                var cells = SeriesKit.Grid(B, top, n, aspect, capW, capH, gap, rowGap, inRow);
                for (int i = 0; i < n; i++)
                {
                    var c = cells[i];
                    // The image is centred half its height below the cell's image top. The step
                    // number goes at the cell's top-left corner, and the caption 3·s below the
                    // image bottom.
                    double imgCy = c.ImgTop - c.H / 2;
                    try { SeriesKit.PlaceFit(doc, sheet, pngs[i], new XYZ(c.Cx, imgCy, 0), c.W, c.H); }
                    catch { /* a frame that will not place leaves an empty cell, not a dead run */ }
                    SeriesKit.Note(doc, sheet, new XYZ(c.Cx - c.W / 2, c.CellTop, 0), 0, (i + 1).ToString(),
                        bigType, HorizontalTextAlignment.Left);
                    // A caption given for this position is used as is, even when blank. Missing
                    // entries fall back to DefaultCaption with the frame's 1-based position and
                    // the total n.
                    var cap = i < captions.Count ? captions[i] : DefaultCaption(i + 1, n);
                    SeriesKit.Note(doc, sheet, new XYZ(c.Cx, c.ImgTop - c.H - Kit.Mm(3 * s), 0), c.W,
                        SeriesKit.Cap(cap), smallType, HorizontalTextAlignment.Center);
                    // Arrows are drawn only between neighbours in the same row, spanning the
                    // middle 60% of the gap at the image's centre height.
                    if (c.Col < c.InRow - 1)
                        SeriesKit.Arrow(doc, sheet, new XYZ(c.Cx + c.W / 2 + gap * 0.2, imgCy, 0),
                            new XYZ(c.Cx + c.W / 2 + gap * 0.8, imgCy, 0), gap * 0.2, line);
                }
                t.Commit();
                return sheet;
            }
        }

        // ── window ──────────────────────────────────────────────────────────

        private sealed class Row
        {
            /// <summary>
            /// Path ties a row to its frame file and is the key refresh uses to keep the controls
            /// across rebuilds. Edited marks a caption typed by the user, which relabel then leaves
            /// alone.
            /// </summary>
            public string Path;
            public CheckBox Check;
            public TextBlock Step;
            public TextBox Caption;
            public bool Edited;
        }

        public static void Run(UIApplication app)
        {
            var doc = app.ActiveUIDocument.Document;
            // Every action in the dialog uses this one document and folder. The form runs modally
            // through ShowDialog near the end.
            var folder = Folder(doc);
            var form = new PrivavexForm("Подача · серии", "Шаги формообразования",
                "Revit сам снимает аксонометрию, когда меняется форма. Потом из кадров — лист-схема шагов с подписями.", 700);
            SeriesKit.Own(form, app);

            form.AddNote("1 · ЗАПИСЬ. Один и тот же ракурс (изометрия с юго-востока), постоянные масштаб и рамка — кадры совпадают. Кадр снимается, только если менялись стены, перекрытия, кровли, формы, обобщённые модели или витражи.");
            // The slider snaps to whole minutes from 1 to 15 and starts at 3. Moving it only
            // updates a recorder that is already running; otherwise its value is read when
            // recording starts.
            var interval = form.AddSlider("Снимать не чаще, чем раз в", 1, 15, 3,
                v => Math.Round(v) + " мин");
            interval.IsSnapToTickEnabled = true;
            interval.TickFrequency = 1;
            var recBtn = new Button
            {
                Style = PrivavexForm.PillStyle("0071E3", "0077ED", "FFFFFF"),
                Margin = new Thickness(0, 0, 10, 0),
            };
            var shotBtn = new Button
            {
                Content = "Снять шаг сейчас",
                Style = PrivavexForm.PillStyle("F5F5F7", "E8E8ED", "1D1D1F"),
                Margin = new Thickness(0, 0, 14, 0),
            };
            var state = new TextBlock { FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
            var run = new DockPanel();
            DockPanel.SetDock(recBtn, Dock.Left);
            DockPanel.SetDock(shotBtn, Dock.Left);
            run.Children.Add(recBtn);
            run.Children.Add(shotBtn);
            run.Children.Add(state);
            form.AddCustom("", run);

            form.AddNote("2 · ЛИСТ. Отметьте 3–8 кадров по порядку шагов и подпишите их — получится лист «Подача · Шаги формообразования».");
            var listPanel = new StackPanel { Margin = new Thickness(8, 6, 8, 6) };
            form.AddCustom("Кадры", new ScrollViewer
            {
                Content = listPanel,
                MaxHeight = 300,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Background = PrivavexForm.Light,
            });

            var rows = new List<Row>();
            ViewSheet made = null;
            // The primary action sets made, which is read after the dialog closes. suppress marks
            // caption changes that relabel makes itself.
            bool suppress = false;

            Action relabel = () =>
            {
                // Numbers checked rows by their list order and disables captions of unchecked
                // rows. It refills untouched captions with DefaultCaption for the new count, and
                // suppress keeps these writes from setting Edited.
                var checkedRows = rows.Where(r => r.Check.IsChecked == true).ToList();
                suppress = true;
                foreach (var r in rows)
                {
                    int pos = checkedRows.IndexOf(r);
                    r.Step.Text = pos >= 0 ? "Шаг " + (pos + 1) + " ·" : "";
                    r.Caption.IsEnabled = pos >= 0;
                    if (pos >= 0 && !r.Edited) r.Caption.Text = DefaultCaption(pos + 1, checkedRows.Count);
                }
                suppress = false;
            };

            Action refresh = () =>
            {
                var files = Frames(folder);
                var existing = rows.ToDictionary(r => r.Path, StringComparer.OrdinalIgnoreCase);
                // On the first fill, 8 frames or fewer are all checked. With more, six spread
                // evenly from first to last are chosen. For 11 frames, j·10/5 gives indices
                // 0,2,4,6,8,10; for 10 frames the rounded j·9/5 gives 0,2,4,5,7,9.
                bool fresh = rows.Count == 0;
                var initial = new HashSet<int>();
                if (fresh)
                {
                    int k = Math.Min(files.Count, 6);
                    if (files.Count <= 8)
                        for (int i = 0; i < files.Count; i++) initial.Add(i);
                    else
                        for (int j = 0; j < k; j++) initial.Add((int)Math.Round(j * (files.Count - 1) / (double)(k - 1)));
                }
                // Rows are rebuilt from the file list each time. Rows whose file is gone drop out,
                // and kept rows retain their check state, caption and handlers.
                rows.Clear();
                listPanel.Children.Clear();
                if (files.Count == 0)
                    listPanel.Children.Add(new TextBlock
                    {
                        Text = "Кадров пока нет — начните запись или снимите шаг вручную.",
                        FontSize = 12.5, Foreground = PrivavexForm.Gray, Margin = new Thickness(4, 8, 4, 8),
                    });
                for (int i = 0; i < files.Count; i++)
                {
                    var path = files[i];
                    Row row;
                    if (existing.TryGetValue(path, out row)) { /* keep caption and check state */ }
                    else
                    {
                        // On a later refresh, a new frame starts checked only while fewer than 8
                        // of the rows placed before it in this pass are checked.
                        bool on = fresh ? initial.Contains(i) : rows.Count(r => r.Check.IsChecked == true) < 8;
                        row = MakeRow(path, on);
                        row.Check.Checked += (s, e) => relabel();
                        row.Check.Unchecked += (s, e) => relabel();
                        row.Caption.TextChanged += (s, e) => { if (!suppress) row.Edited = true; };
                    }
                    rows.Add(row);
                    listPanel.Children.Add(RowView(row));
                }
                // Renumbering runs after the rebuild because the check state set in MakeRow was
                // assigned before the handlers were attached.
                relabel();
            };

            Action refreshMeta = () =>
            {
                // Shows the live recorder's shot count, interval and last error, or the number of
                // frames on disk when not recording.
                var rec = Find(doc);
                int count = Frames(folder).Count;
                recBtn.Content = rec != null ? "Остановить запись" : "Начать запись";
                if (rec != null)
                {
                    state.Foreground = PrivavexForm.Blue;
                    state.Text = "● Запись идёт · снято " + SeriesKit.Plural(rec.Shots, "шаг", "шага", "шагов")
                        + " · раз в " + Math.Round(rec.Interval.TotalMinutes) + " мин"
                        + (rec.LastError != null ? " · последний кадр не вышел: " + rec.LastError : "");
                }
                else
                {
                    state.Foreground = PrivavexForm.Gray;
                    state.Text = "Запись выключена · снято кадров: " + count;
                }
            };

            interval.ValueChanged += (s, e) =>
            {
                var rec = Find(doc);
                if (rec != null)
                {
                    rec.Interval = TimeSpan.FromMinutes(Math.Round(e.NewValue));
                    refreshMeta();
                }
            };

            recBtn.Click += (s, e) =>
            {
                // Toggles recording; Start also takes a first shot. The list and status are
                // refreshed afterwards whether or not a call threw.
                try
                {
                    var rec = Find(doc);
                    if (rec != null)
                    {
                        Stop(doc);
                        form.SetStatus("Запись остановлена. Снятые кадры сохранены — из них можно собрать лист.");
                    }
                    else
                    {
                        Start(app, doc, (int)Math.Round(interval.Value));
                        form.SetStatus("Запись включена — снят исходный шаг. Окно можно закрыть: Revit продолжит снимать сам, пока открыт проект.");
                    }
                }
                catch (Exception ex) { form.SetStatus("Не получилось: " + ex.Message); }
                refresh();
                refreshMeta();
            };

            shotBtn.Click += (s, e) =>
            {
                try
                {
                    // A manual shot also resets a running recorder's Dirty and Last, so OnIdling
                    // does not straight away take a duplicate.
                    var path = Capture(doc);
                    var rec = Find(doc);
                    if (rec != null && path != null)
                    {
                        rec.Shots++;
                        rec.Dirty = false;
                        rec.Last = DateTime.Now;
                    }
                    form.SetStatus(path != null ? "Снят кадр " + Path.GetFileName(path) + "." : "Revit не выгрузил картинку вида.");
                }
                catch (Exception ex) { form.SetStatus("Не получилось: " + ex.Message); }
                refresh();
                refreshMeta();
            };

            form.AddPrimary("Собрать лист", () =>
            {
                // A sheet needs 2 to 8 checked frames, and captions are trimmed and passed in row
                // order.
                var chosen = rows.Where(r => r.Check.IsChecked == true).ToList();
                if (chosen.Count < 2) { form.SetStatus("Отметьте хотя бы 2 кадра (для схемы лучше 3–8)."); return; }
                if (chosen.Count > 8) { form.SetStatus("Больше 8 шагов на листе не читаются — снимите лишние галочки."); return; }
                made = BuildSheet(doc, chosen.Select(r => r.Path).ToList(), chosen.Select(r => r.Caption.Text.Trim()).ToList());
                form.Close();
            });
            form.AddSecondary("Начать заново", () =>
            {
                // Frames are deleted only after confirmation, and locked files stay and reappear
                // on refresh. NextNumber restarts at 1 only when every frame was removed.
                var files = Frames(folder);
                if (files.Count == 0) { form.SetStatus("Кадров нет."); return; }
                if (MessageBox.Show(form, "Удалить все снятые кадры (" + files.Count + ") и начать серию заново? Уже собранные листы останутся в проекте.",
                        "Шаги формообразования", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                foreach (var f in files) try { System.IO.File.Delete(f); } catch { /* a locked frame stays */ }
                form.SetStatus("Кадры удалены — снимите исходный шаг заново.");
                refresh();
                refreshMeta();
            });
            form.AddSecondary("Закрыть", form.Close);
            refresh();
            refreshMeta();
            form.ShowDialog();
            // Runs after the modal dialog returns, and does nothing more unless a sheet was built.
            if (made == null) return;
            SeriesKit.Show(app, made);
            var st = Find(doc);
            // Counts the image instances actually on the sheet, since BuildSheet leaves a cell
            // empty when a frame will not place.
            int pics = new FilteredElementCollector(doc, made.Id).OfClass(typeof(ImageInstance)).GetElementCount();
            RevitHelpers.Report(Kit.SheetLine(made, pics)
                + "\n\nЛист открыт — он в Диспетчере проекта, раздел «Листы»." + (st != null ? "\n\nЗапись продолжается — новые шаги появятся в окне «Шаги формообразования»." : ""));
        }

        private static Row MakeRow(string path, bool on)
        {
            // Substring(5) drops "step_" to show the number beside the file's last write time. The
            // caption box starts empty and is filled by relabel.
            var when = System.IO.File.GetLastWriteTime(path);
            var num = Path.GetFileNameWithoutExtension(path).Substring(5);
            var row = new Row { Path = path };
            row.Check = new CheckBox
            {
                IsChecked = on,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12,
                Foreground = PrivavexForm.Gray,
                Content = "№ " + num + "\n" + when.ToString("dd.MM HH:mm"),
            };
            row.Step = new TextBlock
            {
                FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = PrivavexForm.Ink,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 8, 0),
            };
            row.Caption = new TextBox { Style = PrivavexForm.FieldStyle(), VerticalAlignment = VerticalAlignment.Center };
            return row;
        }

        private static FrameworkElement RowView(Row row)
        {
            // Controls are first detached from any earlier grid, because a WPF element can have
            // only one parent and refresh reuses them in a new grid. The check box stays in column
            // 0 by default.
            var g = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(104) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(82) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            (row.Check.Parent as Panel)?.Children.Remove(row.Check);
            (row.Step.Parent as Panel)?.Children.Remove(row.Step);
            (row.Caption.Parent as Panel)?.Children.Remove(row.Caption);
            var thumb = new Border
            {
                Width = 72, Height = 48, CornerRadius = new CornerRadius(6),
                Background = Brushes.White, BorderBrush = PrivavexForm.Line, BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = new Image { Source = Thumb(row.Path), Stretch = Stretch.Uniform },
            };
            Grid.SetColumn(thumb, 1);
            Grid.SetColumn(row.Step, 2);
            Grid.SetColumn(row.Caption, 3);
            g.Children.Add(row.Check);
            g.Children.Add(thumb);
            g.Children.Add(row.Step);
            g.Children.Add(row.Caption);
            return g;
        }

        private static ImageSource Thumb(string path)
        {
            // The bytes are read into memory and loaded with OnLoad, so the bitmap holds no handle
            // on the PNG and the frame can be deleted while it is shown. Decoding at 144 px is
            // twice the 72-wide border. Any read or decode error returns no picture.
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = new MemoryStream(System.IO.File.ReadAllBytes(path));
                bmp.DecodePixelWidth = 144;
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
            catch { return null; }
        }
    }
}
