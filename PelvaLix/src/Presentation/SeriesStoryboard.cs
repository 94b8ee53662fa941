/*
 * Builds a walk-through storyboard sheet in a Revit project. Run shows a dialog with two modes:
 * cameras generated along a door-connected route through rooms (or four views around the building
 * when no rooms qualify), or existing 3D views in the order the user ticks them. Refresh
 * recomputes the stops, the preview and the suggested captions whenever the mode, the frame limit
 * or the ticks change, and the Create handler uses those same stops. Inside one transaction group,
 * MakeCameras turns stops into perspective views through Camera and TunePerspective, then Make
 * exports each view to PNG, BuildSheet lays the images out on a new sheet and, on request, a
 * looping GIF is written.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Architecture;
using PelvaLix.Tools;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using PelvaLix.UI;

namespace PelvaLix.Presentation
{
    /// <summary>
    /// Раскадровка прохода от входа: камеры на высоте глаз 1600 мм идут по маршруту через комнаты
    /// от входа по дверям. Без помещений — обход здания камерами. Кадры собираются на лист;
    /// по желанию ещё два вида файлов: кадры по порядку и GIF по кругу.
    /// </summary>
    static class SeriesStoryboard
    {
        /// <summary>
        /// Target width-to-height ratio of a perspective crop box. TunePerspective widens the crop
        /// to 3:2 and then adds a 10 % margin.
        /// </summary>
        const double Aspect = 1.5;

        /// <summary>
        /// Parallel to StyleValues: the index chosen in the style combo picks the display style, so
        /// both arrays must keep the same length and order.
        /// </summary>
        static readonly string[] Styles = { "Тонировка с кромками", "Реалистичный", "Скрытые линии" };
        static readonly DisplayStyle[] StyleValues = { DisplayStyle.ShadingWithEdges, DisplayStyle.Realistic, DisplayStyle.HLR };

        /// <summary>
        /// Rooms are keyed by this numeric id in the dictionaries and sets below, so the same room
        /// fetched twice still compares equal.
        /// </summary>
        static long Id(Element e) => RevitHelpers.IdValue(e.Id);

        /// <summary>
        /// Builds the dialog and wires its events, then blocks in ShowDialog. If the user closes
        /// without creating anything, res stays null and nothing is reported.
        /// </summary>
        internal static void Run(UIApplication app)
        {
            var doc = app.ActiveUIDocument.Document;
            var cams = SeriesKit.Views3D(doc);
            // Only chooses the wording of the first mode entry. Route does its own filtering,
            // which also requires a point location.
            bool rooms = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType()
                .OfType<Room>().Any(r => r.Area > 0);

            var form = new PrivavexForm("Подача · серии", "Раскадровка прохода",
                "Камеры на высоте глаз 1600 мм идут от входа по дверям из комнаты в комнату. Получится лист-раскадровка в проекте.", 700);
            SeriesKit.Own(form, app);

            // Index 0 is route mode and index 1 is existing views; every branch below tests
            // SelectedIndex == 0.
            var mode = form.AddCombo("Кадры", new[] {
                rooms ? "Маршрут по помещениям — камеры создадутся" : "Обход здания — помещений нет, камеры создадутся",
                "Готовые 3D-виды — в порядке отметки" }, 0);
            // Snapping with a tick frequency of 1 keeps the value on whole numbers from 3 to 12,
            // which Route then receives as its stop limit.
            var max = form.AddSlider("Кадров не больше", 3, 12, 8, v => Math.Round(v).ToString());
            max.IsSnapToTickEnabled = true; max.TickFrequency = 1;

            var style = form.AddCombo("Стиль кадра", Styles, 0);

            // видимый выбор и порядок видов
            var order = new List<View3D>();
            // Each checkbox carries its view in Tag so the handlers and Checks can recover it.
            var checks = new List<CheckBox>();
            var box = new StackPanel { Margin = new Thickness(8, 6, 8, 6) };
            foreach (var v in cams)
            {
                var c = new CheckBox { Content = v.Name, FontSize = 13, Foreground = PrivavexForm.Ink, Margin = new Thickness(0, 3, 0, 3), Tag = v };
                checks.Add(c); box.Children.Add(c);
            }
            // With no 3D views there are no checkboxes, and the existing-views mode can only end
            // in the "tick at least one view" status.
            if (cams.Count == 0) box.Children.Add(new TextBlock { Text = "В проекте нет 3D-видов.", Foreground = PrivavexForm.Gray, FontSize = 12.5 });

            var viewsBlock = new StackPanel();
            viewsBlock.Children.Add(new TextBlock { Text = "3D-виды — номер кадра ставится по очереди отметки", FontSize = 12, Foreground = PrivavexForm.Gray, Margin = new Thickness(2, 0, 0, 6) });
            viewsBlock.Children.Add(new ScrollViewer { Content = box, MaxHeight = 170, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = PrivavexForm.Light });
            form.AddCustom("", viewsBlock);

            var preview = form.AddPreview("Кадры по порядку", 120);
            var memo = form.AddMemo("Подписи кадров — по строке на кадр (можно править)", "", 110);
            // Seconds per GIF frame. MakeIn converts the value to hundredths of a second.
            var delay = form.AddSlider("Пауза кадра в GIF", 0.5, 4, 1.5, v => v.ToString("0.0", SeriesKit.Ru) + " с");
            var keepFiles = form.AddCheck("Ещё и файлы: кадры PNG по порядку (Кадр 01, 02…) и GIF по кругу — в папку «Подача — проект\\Раскадровка»", false);
            form.AddNote("Результат — лист «Подача · Раскадровка прохода» в проекте: кадры по порядку с номерами и подписями.");

            // Refresh assigns stops and exterior and the Create handler reads them, so the cameras
            // built are exactly the ones the preview listed.
            List<SbStop> stops = new List<SbStop>();
            bool exterior = false;

            foreach (var check in checks)
            {
                var v = (View3D)check.Tag;
                // The tick order becomes the frame order. The Contains guard stops a view from
                // being added twice, and unticking removes it so later frames move up one number.
                check.Checked += (s, e) => { if (!order.Contains(v)) order.Add(v); Checks(); Refresh(); };
                check.Unchecked += (s, e) => { order.Remove(v); Checks(); Refresh(); };
            }

            mode.SelectionChanged += (s, e) => Refresh();
            // The limit only affects route mode, so the route is not rebuilt while existing views
            // are shown.
            max.ValueChanged += (s, e) => { if (mode.SelectedIndex == 0) Refresh(); };

            // Stays null unless creation ran, which tells the code after ShowDialog whether to
            // report.
            SbResult res = null;
            List<View3D> newCams = null;

            // Relabels every checkbox with its 1-based position in order: for example, the third
            // ticked view reads "03 · Name", and unticked ones show the bare name.
            void Checks()
            {
                foreach (var c in checks)
                {
                    var v = (View3D)c.Tag; int n = order.IndexOf(v);
                    c.Content = (n >= 0 ? (n + 1).ToString("00") + " · " : "") + v.Name;
                }
            }

            // Rebuilds the mode-dependent controls, the preview list and the caption memo.
            // Resetting the memo discards any captions the user typed before the mode, limit or
            // ticks changed.
            void Refresh()
            {
                bool route = mode.SelectedIndex == 0;
                viewsBlock.Visibility = route ? Visibility.Collapsed : Visibility.Visible;
                max.IsEnabled = route;
                style.IsEnabled = route;

                var list = new List<string>();
                var suggestions = new List<string>();     // подписи кадров по умолчанию — по строке на кадр
                if (route)
                {
                    // Route returns an empty list when no room qualifies, and the exterior orbit
                    // takes over. If the model has no extents either, exterior stays true with an
                    // empty list, and Create refuses to run.
                    stops = Route(doc, (int)Math.Round(max.Value));
                    exterior = stops.Count == 0;
                    if (exterior) stops = Exterior(doc);            // обход здания камерами
                    if (exterior) list.Add(stops.Count > 0 ? "Помещений в модели нет — камеры встанут вокруг здания:" : "В модели нет ни помещений, ни геометрии.");
                    for (int i = 0; i < stops.Count; i++) { list.Add((i + 1).ToString("00") + " · " + stops[i].Title + " — " + stops[i].Caption); suggestions.Add(stops[i].Caption); }
                }
                else
                {
                    for (int i = 0; i < order.Count; i++) { list.Add((i + 1).ToString("00") + " · " + order[i].Name); suggestions.Add(""); }
                    if (order.Count == 0) list.Add("Отметьте 3D-виды в нужном порядке.");
                }
                PrivavexForm.Fill(preview, list);
                // One memo line per frame, in the same order as the preview, so the line index
                // matches the frame index.
                memo.Text = string.Join(Environment.NewLine, suggestions);
            }

            form.AddPrimary("Создать раскадровку", () =>
            {
                // Strips carriage returns before splitting on line feeds so Windows line breaks
                // give no stray characters. Blank lines stay as empty entries so later lines keep
                // their frame positions.
                var caps = memo.Text.Replace("\r", "").Split('\n').Select(l => l.Trim()).ToList();
                // Guards mirror the two modes: the route needs at least one stop, and
                // existing-views mode needs at least one ticked view.
                if (mode.SelectedIndex == 0 && stops.Count == 0) { form.SetStatus("В модели нет ни помещений, ни геометрии — не на что смотреть."); return; }
                if (mode.SelectedIndex != 0 && order.Count == 0) { form.SetStatus("Отметьте хотя бы один 3D-вид."); return; }

                // The camera transaction and the sheet transaction run inside this group, and
                // Assimilate merges them into a single undo step.
                using (var group = new TransactionGroup(doc, "Privavex: раскадровка прохода"))
                {
                    group.Start();
                    List<View> views; List<string> baseTitles; List<string> defaults; string routeText;
                    if (mode.SelectedIndex == 0)
                    {
                        string cameraNote;
                        // Math.Max maps a selection of -1 (nothing chosen) to the first style.
                        newCams = MakeCameras(doc, stops, StyleValues[Math.Max(0, style.SelectedIndex)], out cameraNote);
                        views = newCams.Cast<View>().ToList();
                        baseTitles = stops.Select(s => s.Title).ToList();
                        defaults = stops.Select(s => s.Caption).ToList();
                        // In exterior mode the stop titles are compass views rather than rooms, so
                        // the sheet header reads as an orbit instead of a room sequence.
                        routeText = exterior ? "обход здания" : RouteText(baseTitles);
                    }
                    else
                    {
                        views = order.Cast<View>().ToList();
                        baseTitles = order.Select(x => x.Name).ToList();
                        defaults = order.Select(x => "").ToList();   // свои виды — подписи по умолчанию пустые
                        routeText = RouteText(baseTitles);
                    }
                    // Frame i takes memo line i when it exists and is not blank, otherwise its
                    // default. For example, two memo lines for three stops gives the third stop
                    // its generated caption.
                    List<string> captions = baseTitles.Select((x, i) => i < caps.Count && caps[i] != "" ? caps[i] : defaults[i]).ToList();
                    res = Make(doc, views, baseTitles, captions, delay.Value, routeText, keepFiles.IsChecked == true);
                    group.Assimilate();
                }
                form.Close();
            });
            form.AddSecondary("Закрыть", form.Close);
            Refresh();
            form.ShowDialog();
            // Reached after the dialog closes. Returns quietly when Create never ran.
            if (res == null) return;

            SeriesKit.Show(app, res.Sheet);
            var sb = new StringBuilder();
            // Without a sheet, the message says whether the cause was that no frame exported.
            sb.AppendLine(res.Sheet != null ? Kit.SheetLine(res.Sheet, res.Frames.Count) : "Лист собрать не получилось" + (res.Frames.Count == 0 ? " — кадры не выгрузились." : "."));
            if (newCams != null) sb.AppendLine("Камер создано: " + newCams.Count + " («Подача · Кадр 01 — …»).");
            if (res.Failed.Count > 0) sb.AppendLine("Не вышло: " + string.Join("; ", res.Failed) + ".");
            // Gif is set only when files were kept; in that case Folder still holds the dated
            // output folder.
            if (res.Gif != null) sb.AppendLine("Файлы (кадры и GIF): " + res.Folder);
            RevitHelpers.Report(sb.ToString().TrimEnd());
        }

        // ----- маршрут -----

        static readonly string[] EntryWords = { "прихож", "холл", "вестиб", "тамбур", "вход", "лобби", "hall", "lobby", "entr", "foyer", "vestib" };

        /// <summary>
        /// Joins titles with arrows and caps the result at 160 characters: longer text keeps 157
        /// characters plus an ellipsis.
        /// </summary>
        public static string RouteText(IEnumerable<string> titles)
        {
            string text = "Маршрут: " + string.Join(" → ", titles);
            return text.Length > 160 ? text.Substring(0, 157) + "…" : text;
        }

        /// <summary>
        /// Picks an entry room, walks door connections breadth-first up to max stops, then appends
        /// unconnected rooms by proximity, and finally fills in titles and captions.
        /// </summary>
        public static List<SbStop> Route(Document doc, int max)
        {
            var rooms = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType()
                .OfType<Room>().Where(r => r.Area > 0 && r.Location is LocationPoint).ToList();
            var stops = new List<SbStop>();
            if (rooms.Count == 0) return stops;

            var byId = rooms.ToDictionary(Id);
            // Each room's list holds the doors leading out of it and the room on the other side.
            var adj = rooms.ToDictionary(Id, r => new List<(FamilyInstance door, Room other)>());
            var outer = new List<(FamilyInstance door, Room room)>();          // дверь с одной стороной — наружу

            foreach (var d in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Doors).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
            {
                Room from = null, to = null;
                // FromRoom and ToRoom are read inside try blocks; a throw is treated as no room on
                // that side.
                try { from = d.FromRoom; } catch { }
                try { to = d.ToRoom; } catch { }
                if (from != null && !byId.ContainsKey(Id(from))) from = null;
                if (to != null && !byId.ContainsKey(Id(to))) to = null;       // комната не из списка — считается пустым местом
                // A door between two different listed rooms links them both ways. A door with
                // exactly one listed room counts as an outside door. Doors with no listed room, or
                // the same room on both sides, are ignored.
                if (from != null && to != null && Id(from) != Id(to)) { adj[Id(from)].Add((d, byId[Id(to)])); adj[Id(to)].Add((d, byId[Id(from)])); }
                else if ((from == null) != (to == null)) outer.Add((d, byId[Id(from ?? to)]));
            }

            // вход: наружная дверь комнаты, чьё имя похоже на вход, ниже всех по отметке;
            // без наружных дверей — комната по имени, ниже всех и ближе к углу модели
            Room entry;
            FamilyInstance entryDoor = null;
            if (outer.Count > 0)
            {
                // EntryScore is 0 for entry-like names, so those sort first; ties go to the room
                // lowest in Z.
                var pick = outer.OrderBy(o => EntryScore(o.room)).ThenBy(o => Pt(o.room).Z).First();
                entry = pick.room; entryDoor = pick.door;
            }
            else
            {
                double minX = rooms.Min(r => Pt(r).X), minY = rooms.Min(r => Pt(r).Y);
                // With no outside doors: entry-like name first, then lowest Z, then the smallest
                // X+Y distance from the model's minimum corner.
                entry = rooms.OrderBy(EntryScore).ThenBy(r => Pt(r).Z).ThenBy(r => { var p = Pt(r); return p.X - minX + p.Y - minY; }).First();
            }

            // обход в ширину от входа — камера идёт по дверям, не прыгая по модели; комнаты без дверей — хвостом
            var seen = new HashSet<long> { Id(entry) };
            // Only the entry stop can carry a door without a From room. Its door later orients the
            // first camera from the outside opening.
            var queue = new Queue<SbStop>();
            queue.Enqueue(new SbStop { Room = entry, Door = entryDoor });
            // Stops when the queue empties or the limit is reached, so rooms queued but not
            // dequeued are dropped, while still marked seen.
            while (queue.Count > 0 && stops.Count < max)
            {
                var cur = queue.Dequeue();
                stops.Add(cur);
                var c = Pt(cur.Room);
                // Neighbours are queued nearest-door-first from the room point; doors without a
                // point location sort as distance 0. seen.Add fails for rooms already queued, so
                // each room is entered once, through the first door found.
                foreach (var (dd, o) in adj[Id(cur.Room)].OrderBy(p => ((p.door.Location as LocationPoint)?.Point.DistanceTo(c) ?? 0)))
                    if (seen.Add(Id(o))) queue.Enqueue(new SbStop { Room = o, Door = dd, From = cur.Room });
            }
            // Rooms no door reaches are appended after the walk, and only while the limit allows.
            var left = rooms.Where(r => !seen.Contains(Id(r))).ToList();
            var last = stops.Count > 0 ? Pt(stops[stops.Count - 1].Room) : XYZ.Zero;
            while (left.Count > 0 && stops.Count < max)
            {
                // Height difference counts three times, which keeps the tail on the same floor.
                // For example, a room directly 10 ft above scores 30 + 10 = 40, while a room 20 ft
                // away on the same level scores 20.
                var near = left.OrderBy(r => Math.Abs(Pt(r).Z - last.Z) * 3 + Pt(r).DistanceTo(last)).First();
                left.Remove(near); stops.Add(new SbStop { Room = near }); last = Pt(near);
            }
            for (int i = 0; i < stops.Count; i++)
            {
                var s = stops[i];
                s.Title = RoomName(s.Room);
                string area = RevitHelpers.M2(s.Room.Area) + " м²";
                // Only the first stop reached through an outside door gets the entry caption.
                // Stops reached through a door name the room they came from, and stops in the tail
                // show only the area.
                s.Caption = i == 0 && s.Door != null ? "Вход · " + area : s.From != null ? "из «" + RoomName(s.From) + "» · " + area : area;
            }
            // Titles that repeat get the room number appended to every copy, so the frames stay
            // distinguishable.
            foreach (var g in stops.GroupBy(s => s.Title).Where(g => g.Count() > 1))
                foreach (var s in g) s.Title += " " + s.Room.Number;       // две «Ванны» — номер комнаты в подписи
            return stops;
        }

        /// <summary>
        /// Falls back to "Помещение" plus the room number when the name parameter is missing, blank
        /// or throws.
        /// </summary>
        public static string RoomName(Room r)
        {
            string name = null;
            try { name = r.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString(); } catch { }
            return string.IsNullOrWhiteSpace(name) ? "Помещение " + r.Number : name.Trim();
        }

        /// <summary>
        /// A room without a point location maps to the origin.
        /// </summary>
        static XYZ Pt(Room r) => (r.Location as LocationPoint)?.Point ?? XYZ.Zero;
        /// <summary>
        /// Drops the vertical component and normalizes. Returns null for null input or for a vector
        /// that is nearly vertical.
        /// </summary>
        static XYZ Flat(XYZ v) { if (v == null) return null; var f = new XYZ(v.X, v.Y, 0); return f.GetLength() < 1e-6 ? null : f.Normalize(); }

        static int EntryScore(Room r) => EntryWords.Any(w => RoomName(r).ToLowerInvariant().Contains(w)) ? 0 : 1;

        // ----- обход здания (когда помещений нет) -----
        public static List<SbStop> Exterior(Document doc)
        {
            // Exterior stops carry Eye and Target directly, which Camera returns as they are.
            var stops = new List<SbStop>();
            var bb = SeriesKit.ModelExtents(doc);
            // Without model extents there is nothing to circle, so the empty list sends Create to
            // its "nothing to look at" status.
            if (bb == null) return stops;
            var c = (bb.Min + bb.Max) / 2;
            double height = bb.Max.Z - bb.Min.Z;
            double groundZ = bb.Min.Z;                                  // низ модели; есть уровни в её пределах — нижний из них
            try
            {
                // Levels from 1 ft below the model bottom up to its top are considered, and the
                // lowest becomes the ground. Any failure keeps the model bottom.
                var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().Select(l => l.ProjectElevation).Where(z => z >= bb.Min.Z - 1.0 && z <= bb.Max.Z).ToList();
                if (levels.Count > 0) groundZ = levels.Min();
            }
            catch { }
            double z = groundZ + Kit.Mm(1600);                          // высота глаз
            // Half the larger plan side plus the greater of 15 m and 1.7 times the height. For
            // example, a 40 × 20 m plan with a 10 m height gives 20 + max(15, 17) = 37 m.
            double dist = Math.Max(bb.Max.X - bb.Min.X, bb.Max.Y - bb.Min.Y) / 2.0 + Math.Max(Kit.Mm(15000), height * 1.7);
            // Four diagonal directions around the center. The names treat +X as east and +Y as
            // north.
            var v = new (XYZ dir, string name)[] { (new XYZ(-1, -1, 0), "Вид с юго-запада"), (new XYZ(1, -1, 0), "Вид с юго-востока"), (new XYZ(1, 1, 0), "Вид с северо-востока"), (new XYZ(-1, 1, 0), "Вид с северо-запада") };
            for (int i = 0; i < v.Length; i++)
            {
                var d = v[i].dir.Normalize();
                // Eye and target share the eye height, so each view looks level at the model
                // center.
                stops.Add(new SbStop { Eye = new XYZ(c.X + d.X * dist, c.Y + d.Y * dist, z), Target = new XYZ(c.X, c.Y, z), Title = v[i].name, Caption = i == 0 ? "Подход к зданию" : "Обход здания" });
            }
            return stops;
        }

        // ----- камеры -----

        // камера в комнате: от двери вглубь или из угловой зоны к центру — и обязательно внутри комнаты
        static (XYZ eye, XYZ target) Camera(SbStop s, SbStop next)
        {
            // Exterior stops come with a precomputed eye and target and skip all the room logic.
            if (s.Eye != null && s.Target != null) return (s.Eye, s.Target);   // обход здания уже задан
            var r = s.Room;
            var ctr = Pt(r);
            double z0 = ctr.Z;
            // Tests a point 1000 mm above the room point's level. A failing test counts as
            // outside.
            bool Inside(XYZ p) { try { return r.IsPointInRoom(new XYZ(p.X, p.Y, z0 + Kit.Mm(1000))); } catch { return false; } }

            double eh = z0 + Kit.Mm(1600);
            var bb = r.get_BoundingBox(null);
            XYZ eye = new XYZ(ctr.X, ctr.Y, z0), target;
            // The bounding-box center replaces the room point only when it lies inside the room,
            // which is not the case for L-shaped rooms.
            if (bb != null) { var mid = new XYZ((bb.Min.X + bb.Max.X) / 2, (bb.Min.Y + bb.Max.Y) / 2, z0); if (Inside(mid)) eye = mid; }   // центр рамки, если он внутри (L-образные — нет)
            if (s.Door?.Location is LocationPoint dl)
            {
                var dp = new XYZ(dl.Point.X, dl.Point.Y, z0);
                // Defaults to looking from the door toward the room center. If the door sits at
                // the center, the camera looks along +Y.
                var dir = Flat(eye - dp) ?? XYZ.BasisY;                 // куда смотреть — от двери вглубь комнаты
                XYZ facing = null;
                try { facing = Flat(s.Door.FacingOrientation); } catch { }
                if (facing != null)
                    { if (Inside(dp + facing * Kit.Mm(600))) dir = facing; else if (Inside(dp - facing * Kit.Mm(600))) dir = facing.Negate(); }
                XYZ stand = null;
                // Steps in from the door at increasing offsets and keeps the first point inside.
                // If none is inside, the camera stands 600 mm in regardless.
                foreach (double off in new[] { 350, 600, 900, 1300 })
                { var p = dp + dir * Kit.Mm(off); if (Inside(p)) { stand = p; break; } }
                stand = stand ?? dp + dir * Kit.Mm(600);
                // куда смотреть — к центру, со сдвигом к двери следующей комнаты, если идём дальше из этой
                XYZ aim = eye;
                var np = next?.Door?.Location as LocationPoint;
                // The target leans toward the next door only when the next stop was entered from
                // this room: 65 % room center and 35 % next door.
                if (np != null && next.From != null && Id(next.From) == Id(r))
                    aim = eye * 0.65 + new XYZ(np.Point.X, np.Point.Y, z0) * 0.35;
                // If the aim is directly above or below, or closer than 1200 mm, the camera looks
                // 4 m straight ahead instead.
                if (Flat(aim - stand) == null || (aim - stand).GetLength() < Kit.Mm(1200)) aim = stand + dir * Kit.Mm(4000);
                eye = stand; target = aim;
            }
            else
            {
                // Without a door: for each bounding-box corner, the first fraction toward the
                // center that lands inside is the candidate, and the one farthest from the center
                // wins.
                double bestMargin = 0; XYZ best = null;
                if (bb != null)
                {
                    var corners = new[] { new XYZ(bb.Min.X, bb.Min.Y, z0), new XYZ(bb.Max.X, bb.Min.Y, z0), new XYZ(bb.Max.X, bb.Max.Y, z0), new XYZ(bb.Min.X, bb.Max.Y, z0) };
                    foreach (var corner in corners)
                        foreach (double f in new[] { 0.12, 0.22, 0.35 })   // ближе к угловой зоне — виден объём комнаты
                        { var p = corner + (eye - corner) * f; if (!Inside(p)) continue;
                          double margin = p.DistanceTo(eye); if (margin <= bestMargin) break; bestMargin = margin; best = p; break; }
                }
                // With no inside candidate the camera stays at the center looking along +Y.
                // Otherwise it looks through the center and past it, away from the chosen corner.
                if (best == null) { best = eye; target = eye + XYZ.BasisY * Kit.Mm(4000); }
                else target = eye + (eye - best) * 0.6;
                eye = best;
            }
            // Both points move to 1600 mm above the room point, which makes the view direction
            // horizontal.
            return (new XYZ(eye.X, eye.Y, eh), new XYZ(target.X, target.Y, eh));
        }

        // рамка перспективного вида приводится к соотношению сторон кадра с запасом 10 %;
        // если Revit не принял рамку — возвращается исходная, а в ответ идёт пометка
        static string TunePerspective(Document doc, View3D v)
        {
            // Returns an empty string on success or when nothing was changed, otherwise a short
            // note. MakeCameras collects those notes.
            try
            {
                var cb = v.CropBox;
                if (cb == null) return "";
                var mn = cb.Min; var mx = cb.Max;
                double w0 = mx.X - mn.X, h0 = mx.Y - mn.Y;
                if (w0 <= 0 || h0 <= 0) return "";
                double cx = (mn.X + mx.X) / 2, cy = (mn.Y + mx.Y) / 2;
                double newW = w0, newH = h0;
                // Only the short side grows. For example, a 10 × 10 crop becomes 15 × 10, then
                // 16.5 × 11 after the margin.
                if (w0 / h0 < Aspect) newW = h0 * Aspect; else newH = w0 / Aspect;   // рамка только расширяется
                newW *= 1.1; newH *= 1.1;
                cb.Min = new XYZ(cx - newW / 2, cy - newH / 2, mn.Z);
                cb.Max = new XYZ(cx + newW / 2, cy + newH / 2, mx.Z);
                v.CropBox = cb;
                v.CropBoxActive = true;
                doc.Regenerate();
                var fcb = v.CropBox;
                double fR = (fcb.Max.X - fcb.Min.X) / Math.Max(1e-9, fcb.Max.Y - fcb.Min.Y);   // какая рамка получилась
                // If the ratio read back is NaN or more than 25 % off 1.5, the original crop is
                // restored and the default ratio is reported.
                if (double.IsNaN(fR) || Math.Abs(fR - Aspect) / Aspect > 0.25)   // не сработало — вернуть исходную рамку
                {
                    var bk = v.CropBox; bk.Min = mn; bk.Max = mx; v.CropBox = bk;
                    return "(рамка по умолчанию " + (1.0 * w0 / h0).ToString("0.00", CultureInfo.InvariantCulture) + ")";
                }
                return "";
            }
            catch (Exception ex) { return "(рамка: " + ex.Message + ")"; }
        }

        /// <summary>
        /// Creates one perspective view per stop in a single transaction. Each camera gets the
        /// following stop so it can aim toward the next door.
        /// </summary>
        public static List<View3D> MakeCameras(Document doc, List<SbStop> stops, DisplayStyle style, out string note)
        {
            var made = new List<View3D>();
            var bad = new HashSet<string>();
            using (var tx = new Transaction(doc, "Privavex: раскадровка · камеры"))
            {
                tx.Start();
                RevitHelpers.Quiet(tx);
                var type = SeriesKit.ThreeDType(doc);
                for (int i = 0; i < stops.Count; i++)
                {
                    var (eye, target) = Camera(stops[i], i + 1 < stops.Count ? stops[i + 1] : null);
                    // A zero-length view vector falls back to +Y.
                    var viewDir = (target - eye).GetLength() < 1e-6 ? XYZ.BasisY : (target - eye).Normalize();
                    // up — перпендикуляр к взгляду в вертикальной плоскости; взгляд строго вверх/вниз — запасной BasisY
                    var seed = viewDir.CrossProduct(XYZ.BasisZ);
                    // (view × Z) × view gives the upward vector perpendicular to the view; for a
                    // level view it is +Z.
                    var up = seed.GetLength() < 1e-6 ? XYZ.BasisY : seed.Normalize().CrossProduct(viewDir).Normalize();
                    var camera = View3D.CreatePerspective(doc, type.Id);
                    camera.SetOrientation(new ViewOrientation3D(eye, up, viewDir));
                    // A failed rename leaves Revit's default name, and the camera is still kept.
                    try { camera.Name = Kit.UniqueViewName(doc, SeriesKit.ViewName("Подача · Кадр " + (i + 1).ToString("00") + " — " + stops[i].Title)); } catch { }
                    SeriesKit.Clean3D(doc, camera, style, false);
                    // Regenerating first lets TunePerspective read the crop box of the newly
                    // oriented view.
                    doc.Regenerate();
                    string tune = TunePerspective(doc, camera);
                    if (tune != "") bad.Add(tune);
                    made.Add(camera);
                }
                tx.Commit();
            }
            note = string.Join(" ", bad);
            return made;
        }

        // ----- лист -----
        public static SbResult Make(Document doc, IList<View> views, IList<string> titles, IList<string> captions, double delaySec, string routeText, bool keepFiles = false)
        {
            // файлы сохраняются, только если они нужны; иначе кадры — во временной папке
            var res = new SbResult { Folder = keepFiles ? Path.Combine(Kit.OutFolder(doc, "Раскадровка"), "Проход " + DateTime.Now.ToString("yyyy-MM-dd HH-mm"))   // каждый прогон — свои файлы
                                                        : Kit.WorkFolder("Раскадровка") };
            // The dated folder or the work folder must exist before MakeIn writes PNGs into it.
            Directory.CreateDirectory(res.Folder);
            // The finally block removes the temporary folder even if MakeIn throws, and clears
            // Folder so Run never prints a deleted path.
            try { return MakeIn(doc, views, titles, captions, delaySec, routeText, keepFiles, res); }
            finally { if (!keepFiles) { Kit.CleanWork(res.Folder); res.Folder = null; } }
        }

        /// <summary>
        /// Exports frames, builds the sheet from the exports that succeeded, then writes the GIF
        /// only when files are kept.
        /// </summary>
        static SbResult MakeIn(Document doc, IList<View> views, IList<string> titles, IList<string> captions, double delaySec, string routeText, bool keepFiles, SbResult res)
        {
            var ok = new List<(string path, string title, string caption, int num)>();
            for (int i = 0; i < views.Count; i++)
            {
                string title = i < titles.Count ? titles[i] : views[i].Name;
                string path = Path.Combine(res.Folder, "Кадр " + (i + 1).ToString("00") + " — " + Kit.Safe(title) + ".png");
                try
                {
                    // num counts successful exports, so sheet numbers have no gaps when a frame
                    // fails. File names keep the original position i + 1.
                    if (Kit.ExportImage(doc, views[i], path, 1600) != null) { res.Frames.Add(path); ok.Add((path, title, i < captions.Count ? captions[i] : "", ok.Count + 1)); }
                    else res.Failed.Add(title + " — Revit не выгрузил картинку");
                }
                catch (Exception ex) { res.Failed.Add(title + " — " + ex.Message); }
            }
            // With no exported image no sheet is built, and Sheet stays null.
            if (ok.Count == 0) return res;

            using (var tx = new Transaction(doc, "Privavex: раскадровка · лист"))
            {
                tx.Start();
                RevitHelpers.Quiet(tx);
                res.Sheet = BuildSheet(doc, ok, routeText);
                tx.Commit();
            }

            if (!keepFiles) return res;
            double aspect = SeriesKit.Aspect(ok[0].path, 2.0 / 3);
            // H is W times the first image's height-to-width ratio (2/3 by default), clamped to
            // 300–1600. For example, 1200 × 2/3 gives 800.
            int W = 1200, H = Math.Max(300, Math.Min(1600, (int)Math.Round(W * aspect)));
            var frames = ok.Select(f => PodGif.Frame(f.path, W, H, f.num.ToString("00") + " · " + f.title)).ToList();
            // The GIF delay is in hundredths of a second: 1.5 s gives 150.
            int cs = (int)Math.Round(delaySec * 100);
            // For example, a 1.5 s delay holds the last frame for 300 hundredths before the loop
            // restarts.
            var delays = ok.Select((f, i) => i == ok.Count - 1 ? cs * 2 : cs).ToList();          // на финальном кадре задержка двойная
            res.Gif = Path.Combine(res.Folder, "Раскадровка.gif");
            PodGif.Write(res.Gif, frames, delays, 0);
            return res;
        }

        static ViewSheet BuildSheet(Document doc, List<(string path, string title, string caption, int num)> frames, string routeText)
        {
            // The header subtitle carries the project name and the route text built by RouteText.
            var sheet = SeriesKit.NewSheet(doc, "Подача · Раскадровка прохода");
            var box = SeriesKit.Content(doc, sheet);
            var line = SeriesKit.Thin(doc);
            double s = box.S;
            double top = SeriesKit.Header(doc, sheet, box, "РАСКАДРОВКА ПРОХОДА", SeriesKit.ProjectName(doc) + " · " + routeText, line);

            // Text heights in millimetres, scaled by the content box factor S.
            double titleH = 6.0 * s, capH = 3.5 * s, numH = 3.0 * s;
            var tt = SeriesKit.TextType(doc, titleH, true, false);
            var ct = SeriesKit.TextType(doc, capH, true, false);
            var nt = SeriesKit.TextType(doc, numH, false, true);

            // images keep their real aspect ratio (portrait or landscape); the grid gives a uniform cell
            double aspect = SeriesKit.Aspect(frames[0].path, 2.0 / 3);
            // Bands reserved above and below each image for the number and for the title with its
            // caption.
            double topBand = Kit.Mm(titleH * 1.6);
            double bottomBand = Kit.Mm(capH * 1.7 + numH * 1.7 + 4 * s);
            // The first frame's ratio sets a uniform cell for every frame.
            var cells = SeriesKit.Grid(box, top, frames.Count, aspect, topBand, bottomBand, Kit.Mm(8 * s), Kit.Mm(7 * s), 0);

            for (int i = 0; i < frames.Count; i++)
            {
                var c = cells[i];
                double left = c.Cx - c.W / 2, w = c.W, h = c.H;
                // PlaceFit returns the size actually placed. If it throws, the outline falls back
                // to the full cell size.
                try { var (w2, h2) = SeriesKit.PlaceFit(doc, sheet, frames[i].path, new XYZ(c.Cx, c.ImgTop - c.H / 2, 0), c.W, c.H); w = w2; h = h2; }
                catch { }
                double imgCy = c.ImgTop - c.H / 2;                                        // центр картинки по высоте ячейки
                // The outline is centred on the cell, matching where the image was placed.
                SeriesKit.Rect(doc, sheet, c.Cx - w / 2, imgCy - h / 2, c.Cx + w / 2, imgCy + h / 2, line);
                SeriesKit.Note(doc, sheet, new XYZ(left, c.CellTop, 0), 0, frames[i].num.ToString("00"), tt, HorizontalTextAlignment.Left);
                // The title sits 2.5·S mm below the image band, and the caption one text line
                // (capH × 1.7) lower.
                double y = c.ImgTop - c.H - Kit.Mm(2.5 * s);
                SeriesKit.Note(doc, sheet, new XYZ(left, y, 0), c.W, frames[i].title, ct, HorizontalTextAlignment.Left);
                SeriesKit.Note(doc, sheet, new XYZ(left, y - Kit.Mm(capH * 1.7), 0), c.W, frames[i].caption, nt, HorizontalTextAlignment.Left);
            }
            return sheet;
        }
    }
}
