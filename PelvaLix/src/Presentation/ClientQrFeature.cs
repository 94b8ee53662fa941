/*
 * Turns one link into a client handout in Revit. Run shows a dialog for the link, its caption, the
 * QR size and position, the target sheets and two optional new sheets, and checks the input. Core
 * encodes the link, self-checks the code and writes it as a PNG into a temporary work folder. In
 * one transaction it then stamps the QR on each picked sheet and builds a cover sheet and a
 * paginated material schedule from MaterialUsage. The last accepted link stays in a static field,
 * so the next dialog opens with it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using RevitUI = Autodesk.Revit.UI;
using PelvaLix.Presentation.PodCore;
using PelvaLix.Presentation.PodUi;
using PelvaLix.Tools;
using PelvaLix.UI;

namespace PelvaLix.Presentation
{
    /// <summary>Клиентская подача с QR: QR-код ссылки (3D-тур, облако, видео, соцсеть) и его разводка в проекте.</summary>
    internal static class ClientQrFeature
    {
        /// <summary>
        /// GuessKind returns indexes into this array, so the order must stay: 0 tour, 1 cloud
        /// model, 2 video, 3 Telegram, 4 site.
        /// </summary>
        static readonly string[] Kinds = { "3D-тур", "облачная 3D-модель", "видеопрезентация", "Telegram", "сайт" };
        /// <summary>
        /// PlaceQr reads this index directly: 2 puts the QR at the top of the sheet, 0 puts it 52
        /// mm above the bottom when there is a title block, and anything else puts it on the bottom
        /// edge.
        /// </summary>
        static readonly string[] Places = { "под листом", "в угол титульника", "над листом" };
        /// <summary>
        /// This field is shared by every dialog in the session. It is set only after a QR picture
        /// is saved or a request is accepted, never while typing.
        /// </summary>
        static string _lastUrl;

        /// <summary>
        /// Only instance elements of these categories are scanned by MaterialUsage.
        /// </summary>
        static readonly BuiltInCategory[] UseCats =
        {
            BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors, BuiltInCategory.OST_Ceilings, BuiltInCategory.OST_Roofs,
            BuiltInCategory.OST_Furniture, BuiltInCategory.OST_FurnitureSystems, BuiltInCategory.OST_Casework,
            BuiltInCategory.OST_Doors, BuiltInCategory.OST_Windows, BuiltInCategory.OST_GenericModel,
            BuiltInCategory.OST_SpecialityEquipment, BuiltInCategory.OST_PlumbingFixtures, BuiltInCategory.OST_LightingFixtures
        };
        /// <summary>
        /// For these categories a material's area is summed even when the material is not painted
        /// on. Other categories add area only through painted faces.
        /// </summary>
        static readonly BuiltInCategory[] AreaCats =
        {
            BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors, BuiltInCategory.OST_Ceilings, BuiltInCategory.OST_Roofs
        };

        /// <summary>Пустая ссылка — null; ссылке без схемы дописывается https://.</summary>
        public static string NormalizeUrl(string text)
        {
            var url = (text ?? "").Trim();
            if (url.Length == 0 || url == "https://" || url == "http://") return null;
            if (url.IndexOf("://", StringComparison.Ordinal) < 0 && !url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)
                && !url.StartsWith("tel:", StringComparison.OrdinalIgnoreCase) && url.IndexOf(' ') < 0) url = "https://" + url;
            return url;
        }

        /// <summary>
        /// The checks run in order and the first match wins. A video host whose path contains
        /// "tour" is therefore reported as video (2), because the video check runs before the tour
        /// check.
        /// </summary>
        static int GuessKind(string url)
        {
            var u = url.ToLowerInvariant();
            if (Has(u, "t.me/", "telegram")) return 3;
            if (Has(u, "youtu", "vimeo", "rutube", "vk.com/video", "vkvideo", "dzen.ru")) return 2;
            if (Has(u, "kuula", "matterport", "360", "panoram", "tour", "enscape", "cloudpano", "lumion", "twinmotion", "roundme")) return 0;
            if (Has(u, "autodesk", "a360", "acc.", "bim360", "sketchfab", "speckle", "bimx", "trimble", "model")) return 1;
            return 4;
        }
        /// <summary>
        /// Plain substring match that is case-sensitive, so callers lowercase the text first.
        /// </summary>
        static bool Has(string s, params string[] parts) => parts.Any(p => s.Contains(p));

        static string Host(string url)
        {
            if (Uri.TryCreate(url, UriKind.Absolute, out var u) && !string.IsNullOrEmpty(u.Host))
            {
                var host = u.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? u.Host.Substring(4) : u.Host;
                var path = u.AbsolutePath.Trim('/');
                return path.Length > 0 && path.Length <= 24 ? host + "/" + path : host;
            }
            return url.Length > 40 ? url.Substring(0, 39) + "…" : url;
        }

        public static void Run(RevitUI.UIApplication app)
        {
            var uidoc = app.ActiveUIDocument;
            var doc = uidoc.Document;
            var sheets = PodRevit.Sheets(doc);
            // Sheets whose ids are in the current selection start out ticked.
            var preselected = new HashSet<long>(uidoc.Selection.GetElementIds().Select(RevitHelpers.IdValue));

            var form = new PrivavexForm("Подача · для клиента",
                "Клиентская подача с QR.",
                "Ссылка на 3D-тур, облачную модель, видео или Telegram → QR-код с подписью на листах. И ведомость материалов для клиента.", 700);
            PodRevit.Own(form, app);

            var url = form.AddText("Ссылка", _lastUrl ?? "https://");
            var kind = form.AddCombo("Что по ссылке — попадёт в подпись «Сканируйте: …» (можно вписать своё)", Kinds, 0);
            kind.IsEditable = true;
            var preview = new QrPreview();
            form.AddCustom("QR-код", preview);
            var size = form.AddSlider("Размер QR на листе", 25, 80, 40, v => $"{v:0} мм");
            var place = form.AddCombo("Где на листе", Places, 0);
            // Each checkbox's Tag is read as an index into sheets, both when presetting the ticks
            // and when collecting the picked sheets.
            var checks = sheets.Count > 0
                ? form.AddChecks("Листы, на которые поставить QR", sheets.Select(s => s.SheetNumber + " — " + s.Name), false, 140)
                : new List<CheckBox>();
            foreach (var c in checks) c.IsChecked = preselected.Contains(RevitHelpers.IdValue(sheets[(int)c.Tag].Id));
            // The cover sheet is pre-ticked only when the project has no sheets, so the QR still
            // lands somewhere.
            var cover = form.AddCheck("Новый лист «Подача · QR для клиента» — крупный QR, название проекта и подпись", sheets.Count == 0);
            var mats = form.AddCheck("Лист «Подача · Ведомость материалов»: цвет, где применён, площадь — с QR в углу", true);

            // kindTouched stops auto-guessing once the user edits the caption. auto is raised
            // around programmatic changes so that they do not count as user edits.
            bool kindTouched = false, auto = false;
            kind.SelectionChanged += (s, e) => { if (!auto) kindTouched = true; };
            // Typed text counts only while the combo has keyboard focus, because selecting an item
            // also raises TextChanged.
            kind.AddHandler(TextBox.TextChangedEvent, new TextChangedEventHandler((s, e) => { if (!auto && kind.IsKeyboardFocusWithin) kindTouched = true; }));
            Action refresh = () =>
            {
                var u = NormalizeUrl(url.Text);
                preview.Show(u);
                // Guessing needs a non-null link, so clearing the field leaves the last caption in
                // place.
                if (!kindTouched && u != null) { auto = true; kind.SelectedIndex = GuessKind(u); auto = false; }
            };
            url.TextChanged += (s, e) => refresh();
            // The first call shows the preview and guesses the caption for the remembered link
            // before any typing happens.
            refresh();

            // A link is required only for QR on sheets or for the cover, so a material schedule
            // alone can be made without one. At least one output must be chosen. Encode is tried
            // here so that its error appears in the status line and the dialog stays open.
            Func<QrRequest> collect = () =>
            {
                var u = NormalizeUrl(url.Text);
                var picked = checks.Where(c => c.IsChecked == true).Select(c => sheets[(int)c.Tag]).ToList();
                if (u == null && (picked.Count > 0 || cover.IsChecked == true)) { form.SetStatus("Впишите ссылку — без неё QR-кода не будет."); return null; }
                if (picked.Count == 0 && cover.IsChecked != true && mats.IsChecked != true) { form.SetStatus("Отметьте листы для QR или включите новые листы."); return null; }
                if (u != null) { try { PodQr.Encode(u); } catch (Exception ex) { form.SetStatus(ex.Message); return null; } }
                return new QrRequest
                {
                    Url = u, Kind = string.IsNullOrWhiteSpace(kind.Text) ? Kinds[0] : kind.Text.Trim(),
                    SizeMm = Math.Round(size.Value), Place = Math.Max(0, place.SelectedIndex),
                    Sheets = picked, Cover = cover.IsChecked == true, Materials = mats.IsChecked == true
                };
            };

            // request stays null unless Create passes validation, so closing the dialog any other
            // way makes Run return without changes.
            QrRequest request = null;
            form.AddPrimary("Создать", () => { var r = collect(); if (r == null) return; request = r; form.Close(); });
            // Saves the PNG to the project output folder rather than the work folder, after the
            // same self-check as Core. The dialog stays open for further edits.
            form.AddSecondary("Только картинка QR", () =>
            {
                var u = NormalizeUrl(url.Text);
                if (u == null) { form.SetStatus("Впишите ссылку."); return; }
                var code = PodQr.Encode(u);
                var check = PodQr.Verify(code, u);
                if (check != null) { form.SetStatus("QR-код не прошёл самопроверку: " + check); return; }
                var path = System.IO.Path.Combine(Kit.OutFolder(doc, "Для клиента"), "QR — " + Kit.Safe(string.IsNullOrWhiteSpace(kind.Text) ? "ссылка" : kind.Text.Trim()) + ".png");
                QrImage.Save(code, path);
                _lastUrl = u;
                form.SetStatus("Картинка QR сохранена: " + path);
            });
            form.AddSecondary("Закрыть", form.Close);

            form.ShowDialog();
            if (request == null) return;
            // A schedule-only request has no link and leaves the remembered link as it was.
            if (request.Url != null) _lastUrl = request.Url;
            var summary = Core(doc, request, out var made);
            // Opens the first new sheet, which is the cover when it was requested.
            if (made.Count > 0) Kit.Show(app, made[0]);
            RevitHelpers.Report(summary);
        }

        public static string Core(Document doc, QrRequest r, out List<ViewSheet> made)
        {
            // The PNG lives in a temporary work folder that finally removes even when CoreIn
            // throws.
            var folder = Kit.WorkFolder("Для клиента");
            try { return CoreIn(doc, r, out made, folder); }
            finally { Kit.CleanWork(folder); }
        }
        static string CoreIn(Document doc, QrRequest r, out List<ViewSheet> made, string folder)
        {
            made = new List<ViewSheet>();
            string image = null;
            PodQrCode code = null;
            if (r.Url != null)
            {
                // The code is encoded and verified again here, so a failing self-check throws
                // before any transaction starts.
                code = PodQr.Encode(r.Url);
                var check = PodQr.Verify(code, r.Url);
                if (check != null) throw new InvalidOperationException("QR-код не прошёл самопроверку: " + check);
                image = System.IO.Path.Combine(folder, "QR — " + Kit.Safe(r.Kind) + ".png");
                QrImage.Save(code, image);
            }
            // Material rows are gathered before the transaction, and only when the schedule is
            // requested.
            var matRows = r.Materials ? MaterialUsage(doc) : null;
            var project = PodRevit.Project(doc);
            int placed = 0; var skipped = new List<string>();

            using (var tx = new Transaction(doc, "Privavex: клиентская подача с QR"))
            {
                tx.Start();
                RevitHelpers.Quiet(tx);
                // Without a link there is no image type, so QR placement and the cover are skipped
                // and the schedule sheets are built without a QR.
                var type = image != null ? PodRevit.NewImageType(doc, image) : null;
                if (type != null)
                    foreach (var sheet in r.Sheets)
                    {
                        // A failure on one sheet is recorded with its number and the loop moves
                        // on, so the other sheets still get the QR.
                        try { PlaceQr(doc, sheet, type, code, r.Kind, r.Url, r.Place, Kit.Mm(r.SizeMm)); placed++; }
                        catch (Exception ex) { skipped.Add(sheet.SheetNumber + ": " + ex.Message); }
                    }
                if (r.Cover && type != null) made.Add(BuildCover(doc, type, code, r, project));
                if (matRows != null && matRows.Count > 0) made.AddRange(BuildMaterialSheets(doc, matRows, type, code, r, project));
                // If the commit fails, made is cleared so that Run does not try to open sheets
                // that were rolled back.
                if (tx.Commit() != TransactionStatus.Committed) { made.Clear(); return "Revit отменил изменения — листы не созданы. Попробуйте ещё раз или пришлите проект разработчику."; }
            }

            var sb = new System.Text.StringBuilder("Готово.\n");
            if (code != null) sb.AppendLine($"• QR-код «Сканируйте: {r.Kind}» → {r.Url}");
            if (r.Sheets.Count > 0) sb.AppendLine($"• QR поставлен на листов: {placed} из {r.Sheets.Count}.");
            if (made.Count > 0) sb.AppendLine("• Новые листы: " + string.Join(", ", made.Select(s => s.SheetNumber + " «" + s.Name + "»")) + ".");
            if (r.Materials)
            {
                if (matRows == null || matRows.Count == 0) sb.AppendLine("• Ведомость материалов не создана: на стенах, полах, мебели и других элементах проекта пока нет материалов.");
                else sb.AppendLine($"• В ведомости материалов: {matRows.Count}.");
            }
            // Only the first five failures are listed, to keep the report short.
            if (skipped.Count > 0) sb.AppendLine("Не получилось: " + string.Join("; ", skipped.Take(5)));
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Right-aligns a QR of side s on the sheet's right edge and writes two caption lines under
        /// it. It returns the baseline cy, which lies m below the image's bottom edge.
        /// </summary>
        static double PlaceQr(Document doc, ViewSheet sheet, ElementId type, PodQrCode q, string kind, string url,
                              int place, double s)
        {
            var box = PodRevit.Box(doc, sheet);
            // If the image spans Size + 8 modules, pad is four module widths, so the text lines up
            // with the dark area rather than the blank margin. For example, Size 25 and s = 40 mm
            // give 160 / 33, about 4.85 mm.
            double m = Kit.Mm(10.84), pad = s * 4 / (q.Size + 8.0);
            double cx = box.X1, cy = place == 2 ? box.Y1 - s - m : place == 0 && box.TitleBlock ? box.Y0 + Kit.Mm(52) : box.Y0;
            // Centring at cx - s/2 and cy + m + s/2 puts the image's right edge on box.X1 and its
            // bottom edge at cy + m.
            PodRevit.PlaceImage(doc, sheet, type, cx - s / 2, cy + m + s / 2, s);
            double y = cy + m - Kit.Mm(0.5), qx = cx - s + pad;
            const double extra = 60;
            double tw = s + Kit.Mm(extra);
            string a = PodRevit.Fit("Сканируйте: " + kind, tw, 3.0), b = PodRevit.Fit(Host(url), tw, 2.2);
            // Estimates the printed width as characters × 0.62 × text height in mm, taking the
            // larger of the two lines. For example, 20 characters at 3 mm give 37.2 mm.
            double ink = Kit.Mm(Math.Max(a.Length * 0.62 * 3, b.Length * 0.62 * 2.2));
            // With s = 40 and pad ≈ 4.85, qx is cx − 35.15. A 37.2 mm caption gives cx − 42.05,
            // which is the smaller value, so the text ends pad short of the right edge.
            double px = Math.Min(qx, cx - pad - ink);      // длинная подпись сдвигается влево, чтобы не выйти за правый край QR
            PodRevit.Text(doc, sheet, px, y, a, PodRevit.TextType(doc, 3.0, true, "1D1D1F"));
            PodRevit.Text(doc, sheet, px, y - Kit.Mm(5.1), b, PodRevit.TextType(doc, 2.2, false, "86868B"));
            return cy;
        }

        /// <summary>⇅ Крупный QR + название проекта — лист для показа клиенту экраном/вслух.</summary>
        static ViewSheet BuildCover(Document doc, ElementId type, PodQrCode q, QrRequest r, string project)
        {
            var s = Kit.NewSheet(doc, "Подача · QR для клиента", false, true);
            var box = PodRevit.Box(doc, s);
            // M multiplies millimetre offsets by the sheet's scale factor k, so the layout grows
            // with the sheet format.
            double k = PodRevit.Scale(box);
            double M(double x) => Kit.Mm(x * k);
            // The 52 mm strip above the bottom is kept clear only when the sheet has a title
            // block.
            double bottom = box.TitleBlock ? box.Y0 + Kit.Mm(52) : box.Y0;
            double h = box.Y1 - bottom;
            // The QR side is the smaller of 90 % of the free height and 42 % of the sheet width,
            // so it fits either way.
            double qr = Math.Min(h * 0.9, box.W * 0.42);
            double cx = box.X1 - box.W * 0.06 - qr / 2;             // все отступы — пропорционально листу
            double cy = bottom + h / 2;
            PodRevit.PlaceImage(doc, s, type, cx, cy, qr);
            double pad = qr * 4 / (q.Size + 8.0);

            double left = box.X0 + box.W * 0.06;
            // The text column starts pad below the QR's top edge, level with the dark modules.
            double y = cy + qr / 2 - pad;
            PodRevit.Text(doc, s, left, y, "PRIVAVEX  ·  ДЛЯ КЛИЕНТА", PodRevit.TextType(doc, 3.0 * k, false, "86868B"));
            y -= M(11.1);
            // wordW is the free width between the left margin and the QR less 10 scaled mm. It is
            // used to fit every line so that none runs into the code.
            double wordW = cx - qr / 2 - left - M(10);
            PodRevit.Text(doc, s, left, y, PodRevit.Fit(project, wordW, 12 * k), PodRevit.TextType(doc, 12 * k, true, "1D1D1F"));
            y -= M(22);
            PodRevit.Text(doc, s, left, y, PodRevit.Today(), PodRevit.TextType(doc, 3.5 * k, false, "86868B"));
            y -= M(29.95);
            PodRevit.HLine(doc, s, left, left + Math.Min(wordW, M(70)), y, PodRevit.GrayLine(doc));
            y -= M(10);
            PodRevit.Text(doc, s, left, y, "Наведите камеру телефона на код", PodRevit.TextType(doc, 4.0 * k, false, "86868B"));
            y -= M(9.8);
            PodRevit.Text(doc, s, left, y, PodRevit.Fit("Сканируйте: " + r.Kind, wordW, 9.0 * k), PodRevit.TextType(doc, 9.0 * k, true, "1D1D1F"));
            y -= M(17.5);
            PodRevit.Text(doc, s, left, y, PodRevit.Fit(r.Url, wordW, 3.5 * k), PodRevit.TextType(doc, 3.5 * k, false, "86868B"));
            return s;
        }

        /// <summary>Материалы проекта: цвет из карточки, где применены (категория + элементы) и площадь.
        /// Площадь считается для стен, полов, потолков, крыш и по окрашенным граням.</summary>
        public static List<QrMatRow> MaterialUsage(Document doc)
        {
            // Category ids are converted to numbers so they can be compared with each element's
            // category id.
            var areaCats = new HashSet<long>(AreaCats.Select(c => RevitHelpers.IdValue(new ElementId(c))));
            var rows = new Dictionary<long, QrMatRow>();
            // Caches one row per material id. Ids that do not resolve to a Material return null
            // and are skipped. The colour comes from the material itself.
            QrMatRow Row(ElementId matId)
            {
                long key = RevitHelpers.IdValue(matId);
                if (rows.TryGetValue(key, out var found)) return found;
                if (!(doc.GetElement(matId) is Material mat)) return null;
                found = new QrMatRow { Name = mat.Name, Colour = mat.Color };
                rows[key] = found;
                return found;
            }

            var filter = new ElementMulticategoryFilter(UseCats.ToList());
            var building = Kit.BuildingBox(doc, null);
            foreach (var el in new FilteredElementCollector(doc).WherePasses(filter).WhereElementIsNotElementType())
            {
                // Elements without a category, view-specific elements and elements outside the
                // building box are skipped.
                if (el.Category == null || el.ViewSpecific || !Kit.InBuilding(el, building, 3)) continue;
                // Only top-level family instances are counted; nested instances are skipped.
                if (el is FamilyInstance fi && fi.SuperComponent != null) continue;
                var cat = el.Category.Name;
                long elId = RevitHelpers.IdValue(el.Id);
                bool byArea = areaCats.Contains(RevitHelpers.IdValue(el.Category.Id));
                // Pass 0 reads the element's own materials and pass 1 its painted materials. If
                // one pass throws, only that pass is skipped.
                for (int paint = 0; paint < 2; paint++)
                {
                    ICollection<ElementId> ids;
                    try { ids = el.GetMaterialIds(paint == 1); }
                    catch { continue; }
                    foreach (var matId in ids)
                    {
                        var row = Row(matId);
                        if (row == null) continue;
                        // Elements are kept per category in a set, so an element seen in both
                        // passes is counted once.
                        if (!row.Cats.TryGetValue(cat, out var set)) row.Cats[cat] = set = new HashSet<long>();
                        set.Add(elId);
                        // Area is added for wall, floor, ceiling and roof materials and for any
                        // painted face. Other categories contribute only element counts. An area
                        // query that throws is ignored.
                        if (byArea || paint == 1)
                        {
                            try { row.Area += el.GetMaterialArea(matId, paint == 1); } catch { }
                        }
                    }
                }
            }
            // Rounding the area to three decimals lets nearly equal areas tie, so those rows fall
            // through to Count and then to a natural order by name.
            return rows.Values
                .OrderByDescending(r => Math.Round(r.Area, 3))
                .ThenByDescending(r => r.Count)
                .ThenBy(r => r.Name, new NaturalComparer())
                .ToList();
        }

        /// <summary>⇅ Ведомость материалов для клиента. Строки разбиваются по листам (не больше 30):
        /// номер, цвет, материал, где применён и площадь; QR — в углу каждого листа.</summary>
        static List<ViewSheet> BuildMaterialSheets(Document doc, List<QrMatRow> rows, ElementId qrType, PodQrCode q, QrRequest r, string project)
        {
            var result = new List<ViewSheet>();
            var line = PodRevit.GrayLine(doc);
            // next carries across pages, so each page resumes where the previous one stopped. At
            // most 30 pages are made, so any rows left after that are not drawn.
            for (int next = 0, page = 0; next < rows.Count && page < 30; page++)
            {
                var s = Kit.NewSheet(doc, page == 0 ? "Подача · Ведомость материалов" : "Подача · Ведомость материалов (" + (page + 1) + ")", false, true);
                result.Add(s);
                var box = PodRevit.Box(doc, s);
                double k = PodRevit.Scale(box);
                double M(double x) => Kit.Mm(x * k);
                var gray = PodRevit.TextType(doc, 2.5 * k, false, "86868B");

                double y = box.Y1;
                PodRevit.Text(doc, s, box.X0, y, "PRIVAVEX  ·  ДЛЯ КЛИЕНТА", gray);
                y -= M(8.25);
                PodRevit.Text(doc, s, box.X0, y, "Ведомость материалов", PodRevit.TextType(doc, 9 * k, true, "1D1D1F"));
                y -= M(16.5);
                PodRevit.Text(doc, s, box.X0, y, PodRevit.Fit(project, box.W * 0.4, 3 * k) + "  ·  " + PodRevit.Today() + "  ·  материалов: " + rows.Count
                    + (page > 0 ? "  ·  лист " + (page + 1) : ""), PodRevit.TextType(doc, 3 * k, false, "86868B"));
                y -= M(5.1);
                if (qrType != null)
                {
                    // On the schedule the QR is always placed at the top (place 2) and is at most
                    // 34 scaled mm.
                    double qs = Math.Min(Kit.Mm(r.SizeMm), M(34));
                    // If the QR reaches lower than the header, the table starts under the QR's
                    // baseline instead.
                    y = Math.Min(y, PlaceQr(doc, s, qrType, q, r.Kind, r.Url, 2, qs));
                }
                y -= M(10);

                double xNo = box.X0, xSwatch = box.X0 + M(10), xName = box.X0 + M(24), xArea = box.X1 - M(30);
                // The "where used" column starts 46 % of the way from the name column to the area
                // column.
                double xWhere = xName + (xArea - xName) * 0.46;
                PodRevit.Text(doc, s, xNo, y, "№", gray);
                PodRevit.Text(doc, s, xName, y, "МАТЕРИАЛ", gray);
                PodRevit.Text(doc, s, xWhere, y, "ГДЕ ПРИМЕНЁН (ЭЛЕМЕНТОВ)", gray);
                PodRevit.Text(doc, s, xArea, y, "ПЛОЩАДЬ, М²", gray);
                y -= M(6.25);
                PodRevit.HLine(doc, s, box.X0, box.X1, y, line);

                double rowH = M(9);
                // Rows stop 8 scaled mm above a 55 mm title-block strip, or above the bottom edge
                // when there is no title block.
                double floor = (box.TitleBlock ? box.Y0 + Kit.Mm(55) : box.Y0) + M(8);
                var dark = PodRevit.TextType(doc, 3 * k, false, "1D1D1F");
                var small = PodRevit.TextType(doc, 2.6 * k, false, "86868B");
                // A row is drawn only if it fits above floor. If not even one row fits, next stays
                // the same and another page is tried, still within the 30-page limit.
                for (; next < rows.Count && y - rowH >= floor; next++)
                {
                    var row = rows[next];
                    // A missing or invalid material colour is drawn as light grey (200, 200, 200).
                    var colour = row.Colour != null && row.Colour.IsValid ? row.Colour : new Color(200, 200, 200);
                    PodRevit.Text(doc, s, xNo, y - M(2.8), (next + 1).ToString(), small);
                    PodRevit.Rect(doc, s, xSwatch, y - rowH + M(2), xSwatch + M(10), y - M(2), colour,
                        PodColor.Lab(colour.Red, colour.Green, colour.Blue).L > 88);
                    PodRevit.Text(doc, s, xName, y - M(2.6), PodRevit.Fit(PodRevit.Clean(row.Name), xWhere - xName - M(4), 3 * k), dark);
                    PodRevit.Text(doc, s, xWhere, y - M(2.9), PodRevit.Fit(row.Where, xArea - xWhere - M(4), 2.6 * k), small);
                    // Rows with no measured area (1e-6 or less) show a dash, which is the case for
                    // elements counted only by number.
                    PodRevit.Text(doc, s, xArea, y - M(2.6), row.Area > 1e-6 ? RevitHelpers.M2(row.Area) : "—", dark);
                    y -= rowH;
                    PodRevit.HLine(doc, s, box.X0, box.X1, y, line);
                }
                PodRevit.Text(doc, s, box.X0, y - M(3),
                    "Площадь — по поверхностям стен, полов, потолков, крыш и по окрашенным граням. Мебель, двери, окна и оборудование — числом элементов.",
                    PodRevit.TextType(doc, 2.2 * k, false, "86868B"));
            }
            return result;
        }
    }
}
