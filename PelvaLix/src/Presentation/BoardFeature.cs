/*
 * Builds a presentation sheet in one command: a dialog lists candidate project views, and the
 * chosen ones are copied or created, restyled and laid out in a grid on a new sheet under a
 * header, with an optional room schedule drawn from text notes and lines. Run gathers candidates
 * through Candidates, turns the user's choices into BoardOptions, then calls Build, which makes
 * all model changes inside one transaction and records what was placed or skipped in a BoardResult
 * that Summary turns into the report. Inside Build each selected item becomes a Piece, Layout
 * assigns grid cells, and PreparePlan, PrepareSection, PrepareAxo, NewSection and DrawExplication
 * shape each view before its viewport is fitted into its cell. The styling is applied to the
 * copies and to the newly created views.
 */
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using PelvaLix.Tools;
using PelvaLix.UI;

namespace PelvaLix.Presentation;

/// <summary>
/// Подача: планшет A1/A0/A2 одной кнопкой — на лист ставятся копии видов проекта (планы, разрезы,
/// фасады, аксонометрия, взрыв-схема) и экспликация помещений. Рабочие виды не меняются.
/// </summary>
static class BoardFeature
{
    /// <summary>
    /// Order must match the entries of the format combo in Run, because the combo's selected index
    /// is used directly as an index into this array.
    /// </summary>
    static readonly string[] Formats = { "A1", "A0", "A2" };

    /// <summary>
    /// Returns landscape sheet width and height in millimetres; A0 and A2 are matched explicitly,
    /// and any other string, including "A1", falls through to 841 × 594.
    /// </summary>
    static (double W, double H) SizeMm(string f) => f == "A0" ? (1189, 841) : f == "A2" ? (594, 420) : (841, 594);

    /// <summary>
    /// Local shorthand for PodBoardKit.Mm, used by DrawExplication and the other helpers in this
    /// class.
    /// </summary>
    internal static double Mm(double mm) => PodBoardKit.Mm(mm);

    /// <summary>Кнопка: спросить формат и что ставить, собрать, показать сводку.</summary>
    public static void Run(UIApplication app)
    {
        // The active document is read once, and the same document is used for the candidates, the
        // build and opening the resulting sheet.
        var uidoc = app.ActiveUIDocument;
        var doc = uidoc.Document;
        // Candidates are computed before the form is built so that each checkbox can be created
        // from the matching item; the checks list and the items list share indices.
        var items = Candidates(doc);

        var form = new PrivavexForm("Подача", "Планшет одной кнопкой",
            "Соберу презентационный лист из копий ваших видов — рабочие виды не меняются. Масштабы подберу " +
            "под ячейки сетки.", 620);
        PodBoardKit.Own(form, app);

        var fmt = form.AddCombo("Формат (альбомный)", new[] { "A1 · 841 × 594 мм", "A0 · 1189 × 841 мм", "A2 · 594 × 420 мм" }, 0);
        var useTb = form.AddCheck("Со штампом проекта (по умолчанию — чистый планшет без рамки и штампа)", false);
        // With no title blocks in the project the checkbox stays unchecked and is disabled, so the
        // stamp option cannot be chosen; Build still checks again and falls back to a clean board.
        if (RevitHelpers.TitleBlocks(doc).Count == 0) { useTb.IsEnabled = false; useTb.Content = "Со штампом проекта — в проекте нет основных надписей"; }
        var pair = form.AddTextPair("Заголовок", PodBoardKit.ProjectName(doc),
            "Подзаголовок", DefaultSubtitle(doc));
        var title = pair.Item1;
        var subtitle = pair.Item2;
        var look = form.AddCombo("Аксонометрия", new[]
        {
            "Реалистичная с рёбрами и тенями",
            "Тонированная с рёбрами и тенями",
        }, 0);
        // Checkbox i corresponds to items[i]; its initial state comes from the item's default On
        // and Enabled values.
        var checks = form.AddChecks("Что поставить на планшет", items.Select(i => i.Label), false, 230);
        for (var i = 0; i < items.Count; i++)
        {
            checks[i].IsChecked = items[i].On;
            checks[i].IsEnabled = items[i].Enabled;
        }
        form.AddNote("Планы, разрезы и 3D ставятся копиями «Подача · …» с высокой детализацией и тенями; марки, " +
                     "оси и уровни на копиях скрыты. Знак севера и масштабная линейка — если такие семейства загружены в проект.");

        // Stays null unless the primary button succeeds, which lets Run tell a confirmed dialog
        // from a cancelled or closed one after ShowDialog returns.
        BoardOptions? chosen = null;
        form.AddPrimary("Собрать планшет", () =>
        {
            // Writes the user's choices back into the shared BoardItem objects; a disabled item is
            // forced off even if its box somehow reads as checked.
            for (var i = 0; i < items.Count; i++) items[i].On = checks[i].IsChecked == true && items[i].Enabled;
            // The north-arrow/scale-bar entry does not count as content, so a board with only that
            // entry ticked is rejected and the dialog stays open.
            if (!items.Any(x => x.On && x.Kind != BoardKind.NorthScale))
            {
                form.SetStatus("Отметьте хотя бы один вид.");
                return;
            }
            // Format uses Math.Max to guard against a combo index of -1 (no selection), which
            // falls back to A1; Realistic is true only for the first look option.
            chosen = new BoardOptions
            {
                Format = Formats[Math.Max(0, fmt.SelectedIndex)],
                TitleBlock = useTb.IsChecked == true,
                Title = title.Text.Trim(),
                Subtitle = subtitle.Text.Trim(),
                Realistic = look.SelectedIndex == 0,
                Items = items,
            };
            form.Close();
        });
        form.AddSecondary("Отмена", form.Close);
        form.ShowDialog();
        // Cancelled or closed without a valid choice: nothing is built and the document is left
        // untouched.
        if (chosen == null) return;

        // Build runs its own transaction and returns a result even on failure, so the sheet is
        // opened and the summary reported in every case that reaches this point.
        var result = Build(doc, chosen);
        PodBoardKit.Open(uidoc, result.Sheet);
        RevitHelpers.Report(Summary(result));
    }

    /// <summary>
    /// Turns a BoardResult into the report text; a null Sheet means the transaction was not
    /// committed, so only the reasons collected in Skipped are listed.
    /// </summary>
    static string Summary(BoardResult r)
    {
        var ru = new StringBuilder();
        if (r.Sheet == null)
        {
            ru.AppendLine("Планшет собрать не удалось.");
            foreach (var s in r.Skipped) ru.AppendLine(" • " + s);
            return ru.ToString().TrimEnd();
        }
        ru.AppendLine($"Планшет готов: лист «{r.Sheet.SheetNumber} · {r.Sheet.Name}».");
        if (r.Made.Count > 0) ru.AppendLine("На листе: " + string.Join("; ", r.Made) + ".");
        // Collects the names of the placed symbols, drops the null entries for those not placed,
        // and joins the rest with "and", so one or both names can appear.
        if (r.NorthPlaced || r.ScaleBarPlaced)
            ru.AppendLine("Поставлены: " + string.Join(" и ", new[] { r.NorthPlaced ? "знак севера" : null, r.ScaleBarPlaced ? "масштабная линейка" : null }
                .Where(s => s != null)) + ".");
        ru.AppendLine("Ваши рабочие виды не изменены — на лист поставлены копии с именами «Подача · …».");
        // ShadowsToggled is OR-ed across every prepared view in Build, so this hint appears only
        // when no view reported that shadows were switched on.
        if (!r.ShadowsToggled)
            ru.AppendLine("Тени: интенсивность выставлена; если теней не видно — включите их кнопкой «Тени» " +
                          "на панели вида (Revit API не всегда даёт это сделать).");
        if (r.Skipped.Count > 0)
        {
            ru.AppendLine();
            ru.AppendLine("Пропущено:");
            foreach (var s in r.Skipped) ru.AppendLine(" • " + s);
        }
        return ru.ToString().TrimEnd();
    }

    /// <summary>
    /// Uses the project address as the default subtitle when it holds real text; otherwise the
    /// subtitle becomes a generic concept line with the current year.
    /// </summary>
    static string DefaultSubtitle(Document doc)
    {
        var address = "";
        // Reading project information can fail on some documents, so any exception leaves the
        // address empty and the fallback subtitle is used.
        try { address = doc.ProjectInformation?.Address?.Trim() ?? ""; } catch { }
        // An address for which Has reports one of the listed placeholder texts is treated as
        // unset; line breaks are flattened so the subtitle stays on one line.
        return address.Length > 0 && !address.Has("Enter address", "Введите адрес", "Адрес проекта")
            ? address.Replace("\r", " ").Replace("\n", " ")
            : "Архитектурная концепция · " + DateTime.Now.Year;
    }

    /// <summary>Что можно поставить на планшет — по умолчанию содержательный минимум.</summary>
    public static List<BoardItem> Candidates(Document doc)
    {
        // Builds the checklist in display order: plans, sections or a new section, the axonometric
        // view, exploded views, elevations, the room schedule, then the north/scale entry.
        var items = new List<BoardItem>();
        var cmp = new NaturalComparer();
        // Templates and dependent views are dropped from the start; the full list is still used
        // for exploded 3D views, while the other kinds use only the views IsOurs does not claim.
        var views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
            .Where(v => !v.IsTemplate && !PodBoardKit.IsDependent(v)).ToList();
        var clean = views.Where(v => !PodBoardKit.IsOurs(v)).ToList();

        // Floor plans tied to a level, sorted bottom level first; on the same level a higher
        // PlanScore comes first, and natural name order breaks remaining ties.
        var plans = clean.OfType<ViewPlan>()
            .Where(v => v.ViewType == ViewType.FloorPlan && v.GenLevel != null)
            .OrderBy(v => v.GenLevel.Elevation).ThenByDescending(v => Kit.PlanScore(v)).ThenBy(v => v.Name, cmp)
            .ToList();
        var box = Kit.BuildingBox(doc, null);
        // Level ids of walls that Kit.InBuilding accepts for the building box, used to prefer a
        // plan whose level actually carries walls.
        var wallLevels = new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>()
            .Where(w => Kit.InBuilding(w, box)).Select(w => w.LevelId).ToHashSet();
        // Default plan choice with three fallbacks: a walled level with a non-negative PlanScore,
        // then any walled level, then the lowest plan; exactly one plan is on when any plans
        // exist.
        var planOn = plans.FirstOrDefault(p => wallLevels.Contains(p.GenLevel.Id) && Kit.PlanScore(p) >= 0)
                  ?? plans.FirstOrDefault(p => wallLevels.Contains(p.GenLevel.Id))
                  ?? plans.FirstOrDefault();
        foreach (var p in plans)
            items.Add(new BoardItem { Kind = BoardKind.Plan, Source = p.Id, Label = "План · " + p.Name, On = ReferenceEquals(p, planOn) });

        // Without a building box the centre is the origin, so sections are ranked by distance from
        // the origin instead.
        var centre = box == null ? XYZ.Zero : (box.Min + box.Max) / 2;
        // Sections are ranked by the horizontal distance from their crop origin to the building
        // centre, so the one cutting closest to the middle is first and on by default.
        var sections = clean.OfType<ViewSection>().Where(v => v.ViewType == ViewType.Section)
            .OrderBy(s =>
            {
                // If reading the crop box throws, the section sorts last through double.MaxValue
                // instead of breaking the whole ordering.
                try { var o = s.CropBox.Transform.Origin; var d = new XYZ(o.X - centre.X, o.Y - centre.Y, 0); return d.GetLength(); }
                catch { return double.MaxValue; }
            })
            .ThenBy(v => v.Name, cmp).ToList();
        foreach (var s in sections)
            items.Add(new BoardItem { Kind = BoardKind.Section, Source = s.Id, Label = "Разрез · " + s.Name, On = ReferenceEquals(s, sections[0]) });
        // With no sections in the project a synthetic entry offers a new section through the
        // building centre; it is enabled and on only when PodBoardKit.ModelBox finds a model box.
        if (sections.Count == 0)
        {
            var hasModel = PodBoardKit.ModelBox(doc) != null;
            items.Add(new BoardItem
            {
                Kind = BoardKind.NewSection,
                Label = hasModel ? "Разрез · новый, через центр здания" : "Разрез — в модели нет здания",
                On = hasModel,
                Enabled = hasModel,
            });
        }

        // The axonometric view is always offered and on by default; it is created fresh in Build
        // and has no source view.
        items.Add(new BoardItem { Kind = BoardKind.Axo, Label = "Аксонометрия · новый 3D-вид с тенями", On = true });
        // Exploded views are found by name in all non-template views but exclude earlier
        // presentation copies by their name prefix; the highest element id comes first and only
        // that one is on.
        var explode = views.OfType<View3D>().Where(v => v.Name.IndexOf("Взрыв-схема", StringComparison.OrdinalIgnoreCase) >= 0
                                                        && !v.Name.StartsWith("Подача", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(v => v.Id.IdValue()).ToList();
        foreach (var e in explode)
            items.Add(new BoardItem { Kind = BoardKind.Explode, Source = e.Id, Label = "Взрыв-схема · " + e.Name, On = ReferenceEquals(e, explode[0]) });

        // At most eight elevations are offered, in natural name order, all off by default.
        foreach (var e in clean.Where(v => v.ViewType == ViewType.Elevation).OrderBy(v => v.Name, cmp).Take(8))
            items.Add(new BoardItem { Kind = BoardKind.Elevation, Source = e.Id, Label = "Фасад · " + e.Name });

        var roomsCount = PodBoardKit.Rooms(doc).Count;
        // The room schedule entry is always added so the user sees why it is unavailable; with no
        // rooms it is disabled and off.
        items.Add(roomsCount > 0
            ? new BoardItem { Kind = BoardKind.Explication, Label = $"Экспликация помещений · {roomsCount} пом.", On = true }
            : new BoardItem { Kind = BoardKind.Explication, Label = "Экспликация — в проекте нет помещений", On = false, Enabled = false });

        // The entry appears when either a north-arrow symbol or a scale-bar symbol is found, since
        // Build places whichever of the two it finds.
        if (PodBoardKit.FindSymbol(doc, PodBoardKit.NorthKeys, true) != null
            || PodBoardKit.FindSymbol(doc, PodBoardKit.ScaleBarKeys, false) != null)
            items.Add(new BoardItem { Kind = BoardKind.NorthScale, Label = "Знак севера и масштабная линейка (семейства проекта)", On = true });

        return items;
    }

    /// <summary>Сборка. Транзакция целиком внутри.</summary>
    public static BoardResult Build(Document doc, BoardOptions o)
    {
        // Build never throws for a single failed item; failures go into res.Skipped and the rest
        // of the board continues.
        var res = new BoardResult();
        var (W0, H0) = SizeMm(o.Format);
        // Размеры и кегли масштабируются от формата A1.
        var scale = W0 / 841.0;
        // S applies the format factor, then PodBoardKit.Mm; Mm and non-scaled sizes skip the
        // factor.
        double S(double mm) => PodBoardKit.Mm(mm * scale);
        // Text sizes in millimetres are scaled, rounded to the nearest 0.5 and kept at least 2.5;
        // on A2, Ts(14) gives 14 × 0.706 ≈ 9.89, doubled and rounded to 20, so 10, while Ts(3)
        // gives 2.0 and is raised to 2.5.
        double Ts(double mm) => Math.Max(2.5, Math.Round(mm * scale * 2) / 2);
        // The stamp is used only when requested and title blocks exist, re-checked here because
        // Build can be called without the dialog.
        var tb = o.TitleBlock && RevitHelpers.TitleBlocks(doc).Count > 0;
        if (o.TitleBlock && !tb) res.Skipped.Add("Штамп: в проекте нет основных надписей — собран чистый планшет.");
        var box = PodBoardKit.ModelBox(doc);
        var rooms = PodBoardKit.Rooms(doc);

        using (var t = new Transaction(doc, "Privavex: планшет подачи"))
        {
            // All sheet, view and annotation creation below happens inside this one transaction;
            // if it fails to commit, the result is reset after the loop.
            t.Start(); RevitHelpers.Quiet(t);
            var sheet = Kit.NewSheet(doc, "Подача · Планшет " + o.Format, tb, false);
            res.Sheet = sheet;
            // Regenerating after the sheet is created makes the new sheet's content current before
            // Kit.SheetArea reads the drawable area from it.
            doc.Regenerate();
            (double Wf, double Hf, XYZ Origin) area;
            if (tb)
            {
                area = Kit.SheetArea(doc, sheet);
            }
            else
            {
                // A clean board uses the whole sheet from the origin, in internal units converted
                // from the format's millimetres.
                area = (PodBoardKit.Mm(W0), PodBoardKit.Mm(H0), XYZ.Zero);
            }

            var thin = PodBoardKit.LineStyle(doc, "Privavex · Подача тонкая", 1, PodBoardKit.Rule);
            var lines = PodBoardKit.LineStyle(doc, "Privavex · Подача линия", 2, PodBoardKit.Ink);
            var accent = PodBoardKit.LineStyle(doc, "Privavex · Подача акцент", 6, PodBoardKit.Brass);
            // Text types for header, subtitle, cell captions, legend and the room schedule's
            // regular and bold text; all sizes pass through Ts so they scale with the format.
            var H = PodBoardKit.TextType(doc, Ts(14), true, PodBoardKit.Ink);
            var h2 = PodBoardKit.TextType(doc, Ts(6), false, PodBoardKit.Grey);
            var h3 = PodBoardKit.TextType(doc, Ts(4), true, PodBoardKit.Ink);
            var sub = PodBoardKit.TextType(doc, Ts(3), false, PodBoardKit.Grey);
            var tt = PodBoardKit.TextType(doc, Ts(3), false, PodBoardKit.Ink);
            var strong = PodBoardKit.TextType(doc, Ts(3), true, PodBoardKit.Ink);

            // Чистый планшет: тонкая рамка по краю листа.
            if (!tb)
            {
                // Four corners of the drawable area, joined by thin lines into a frame drawn only
                // when there is no title block.
                var o0 = area.Origin;
                var c1 = o0 + new XYZ(area.Wf, 0, 0);
                var c2 = o0 + new XYZ(area.Wf, area.Hf, 0);
                var c3 = o0 + new XYZ(0, area.Hf, 0);
                PodBoardKit.Line2D(doc, sheet, o0, c1, thin); PodBoardKit.Line2D(doc, sheet, c1, c2, thin);
                PodBoardKit.Line2D(doc, sheet, c2, c3, thin); PodBoardKit.Line2D(doc, sheet, c3, o0, thin);
            }

            // Виды планшета: что не создастся — в пропуски, с тем, что пошло.
            var pieces = new List<Piece>();
            // Running section counter shared by copied and newly created sections, so captions
            // number consecutively across both kinds.
            int sectionN = 0;
            // Remembers the first plan copy made; the scale bar is later placed inside this view.
            ViewPlan? scalebarView = null;
            bool wantScale = false;
            // Only items that are both on and enabled are processed, in checklist order, which is
            // also the grid order, so the first piece gets the large main cell.
            foreach (var it in o.Items.Where(i => i.On && i.Enabled))
            {
                // The grid is limited to nine pieces; the north/scale entry creates no piece and
                // is exempt from the limit.
                if (pieces.Count >= 9 && it.Kind != BoardKind.NorthScale)
                {
                    res.Skipped.Add(it.Label + ": на планшете уже 9 видов — больше не поместится аккуратно.");
                    continue;
                }
                // Declared outside the try so that the catch can delete a view that was created
                // before a later step failed.
                View? v = null;
                try
                {
                    switch (it.Kind)
                    {
                        case BoardKind.Plan:
                            {
                                var src = doc.GetElement(it.Source) as ViewPlan;
                                // A fresh plan from Kit.FreshPlan is preferred; if that returns
                                // null the source plan is duplicated, and if both fail the item is
                                // skipped through the exception.
                                v = Kit.FreshPlan(doc, src, "Подача · План · " + src?.GenLevel?.Name)
                                    ?? PodBoardKit.Duplicate(doc, src, "Подача · " + src?.Name)
                                    ?? throw new InvalidOperationException("вид нельзя скопировать");
                                PreparePlan(doc, v, box, res);
                                pieces.Add(new Piece { View = v, Caption = PlanCaption(src), Kind = it.Kind });
                                scalebarView ??= v as ViewPlan;
                                break;
                            }
                        case BoardKind.Section:
                        case BoardKind.Elevation:
                            {
                                var src = doc.GetElement(it.Source) as View;
                                v = PodBoardKit.Duplicate(doc, src, "Подача · " + src?.Name)
                                    ?? throw new InvalidOperationException("вид нельзя скопировать");
                                PrepareSection(doc, v, res);
                                // Interpolation is evaluated left to right, so ++sectionN
                                // increments first and both placeholders show the new value,
                                // producing captions such as "Разрез 1–1", then "Разрез 2–2".
                                pieces.Add(new Piece { View = v, Caption = it.Kind == BoardKind.Section
                                    ? $"Разрез {++sectionN}–{sectionN}" : "Фасад · " + src!.Name, Kind = it.Kind });
                                break;
                            }
                        case BoardKind.NewSection:
                            {
                                // The checklist only enables this entry when a model box exists,
                                // but the box is checked again here since the options may come
                                // from elsewhere.
                                if (box == null) throw new InvalidOperationException("в модели нет здания");
                                var sec = NewSection(doc, box) ?? throw new InvalidOperationException("Revit не создал разрез");
                                v = sec;
                                PrepareSection(doc, v, res);
                                pieces.Add(new Piece { View = v, Caption = $"Разрез {++sectionN}–{sectionN}", Kind = it.Kind });
                                break;
                            }
                        case BoardKind.Axo:
                            {
                                // The new view is assigned to v inside the cast so that, if
                                // PrepareAxo throws, the catch still deletes it.
                                var iso = (View3D)(v = Kit.NewIso(doc, "Подача · Аксонометрия"));
                                PrepareAxo(doc, iso, box, o.Realistic, res);
                                pieces.Add(new Piece { View = iso, Caption = "Аксонометрия", Kind = it.Kind, ShowScale = false });
                                break;
                            }
                        case BoardKind.Explode:
                            {
                                var src = doc.GetElement(it.Source) as View3D;
                                v = PodBoardKit.Duplicate(doc, src, "Подача · Взрыв-схема")
                                    ?? throw new InvalidOperationException("вид нельзя скопировать");
                                // Copies of exploded views receive only detaching, fine detail and
                                // hiding of clutter; their display style, shadows and orientation
                                // are kept from the source.
                                PodBoardKit.Detach(v);
                                PodBoardKit.Fine(v);
                                PodBoardKit.Hide(doc, v, PodBoardKit.Clutter);
                                pieces.Add(new Piece { View = v, Caption = "Взрыв-схема", Kind = it.Kind, ShowScale = false });
                                break;
                            }
                        case BoardKind.Explication:
                            {
                                // The schedule view is only created here; its rows are drawn
                                // later, once the cell size it must fit is known.
                                if (rooms.Count == 0) throw new InvalidOperationException("в проекте нет размещённых помещений");
                                var t0 = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                                    .FirstOrDefault(x => x.ViewFamily == ViewFamily.Drafting)
                                    ?? throw new InvalidOperationException("нет типа чертёжного вида");
                                // The first drafting view type in the document is used; renaming
                                // and setting scale 1 are best-effort, and scale 1 makes the drawn
                                // sizes equal paper sizes on the sheet.
                                var draft = ViewDrafting.Create(doc, t0.Id);
                                v = draft;
                                try { draft.Name = RevitHelpers.UniqueViewName(doc, "Подача · Экспликация помещений"); } catch { }
                                try { draft.Scale = 1; } catch { }
                                pieces.Add(new Piece { View = draft, Caption = "Экспликация помещений", Kind = it.Kind, ShowScale = false });
                                break;
                            }
                        case BoardKind.NorthScale:
                            wantScale = true;
                            break;
                    }
                }
                catch (Exception ex)
                {
                    res.Skipped.Add(it.Label + ": " + ex.Message);
                    // The partly prepared view is removed so a failed item leaves no stray
                    // "Подача" view behind; deletion errors are ignored.
                    if (v != null) { try { doc.Delete(v.Id); } catch { } }
                }
            }

            // Шапка, подзаголовок, легенда и сетка; в каждую ячейку — свой вид.
            var pad = tb ? PodBoardKit.Mm(15) : S(20);
            double gl = area.Origin.X + pad,
                   gr = area.Origin.X + area.Wf - pad,
                   gt = area.Origin.Y + area.Hf - pad,
                   gb = area.Origin.Y + pad + (tb ? PodBoardKit.Mm(55) : 0);
            // Height of the header line: the header text height times 1.45, used to place the
            // accent line below it.
            var subH = PodBoardKit.Mm(Ts(14) * 1.45);

            var head = string.IsNullOrWhiteSpace(o.Title) ? PodBoardKit.ProjectName(doc) : o.Title;
            // Estimates how many header characters fit, at about 0.66 of the text height per
            // character, keeping S(120) free for the legend on the right; on A1 with a clean
            // board, (801 − 120) / 9.24 gives 73 characters, and never fewer than 12.
            int maxHead = Math.Max(12, (int)((gr - gl - S(120)) / PodBoardKit.Mm(Ts(14) * 0.66)));
            PodBoardKit.Note(doc, sheet, new XYZ(gl, gt, 0), PodBoardKit.Trunc(head, maxHead), H, HorizontalTextAlignment.Left);
            // The subtitle is truncated the same way with a narrower 0.55 width factor; the
            // truncated value is written back into the options object.
            o.Subtitle = PodBoardKit.Trunc(o.Subtitle ?? "", (int)((gr - gl - S(120)) / PodBoardKit.Mm(Ts(6) * 0.55)));
            var y = gt - subH - S(2.5);
            PodBoardKit.Line2D(doc, sheet, new XYZ(gl, y, 0), new XYZ(gl + S(44), y, 0), accent);
            var ys = y - S(4);
            PodBoardKit.Note(doc, sheet, new XYZ(gl, ys, 0), o.Subtitle, h2, HorizontalTextAlignment.Left);
            // yp is the full-width rule that separates the header band from the view grid.
            var yp = ys - PodBoardKit.Mm(Ts(6) * 1.5) - S(5);
            PodBoardKit.Line2D(doc, sheet, new XYZ(gl, yp, 0), new XYZ(gr, yp, 0), thin);
            // Legend at top right: format and month-year in the culture PodBoardKit.Ru, plus a
            // second line, separated by "\r", with room count and total area when rooms exist.
            var legend = o.Format + " · " + DateTime.Now.ToString("MMMM yyyy", PodBoardKit.Ru);
            if (rooms.Count > 0)
                legend += "\r" + "Помещений: " + rooms.Count + " · площадь " + RevitHelpers.M2(rooms.Sum(r => r.Area)) + " м²";
            PodBoardKit.Note(doc, sheet, new XYZ(gr, gt, 0), legend, sub, HorizontalTextAlignment.Right);

            // Сетка под заголовком: в каждой ячейке вид, над ним — линия и подпись.
            var cellRect = new BoardRect(gl, gb, gr - gl, yp - S(9) - gb);
            // Each cell reserves a caption strip of this height at its bottom, and the view sits
            // above it.
            double cap = S(13);
            var layout = Layout(pieces.Count, cellRect, S(14));
            for (int i = 0; i < pieces.Count && i < layout.Count; i++)
            {
                var p = pieces[i];
                var cellTotal = layout[i];
                // View region of the cell: the same rectangle raised by the caption strip, with at
                // least S(20) of height kept even in very small cells.
                var cell = new BoardRect(cellTotal.X, cellTotal.Y + cap, cellTotal.W, Math.Max(S(20), cellTotal.H - cap));
                try
                {
                    Viewport vp;
                    if (p.Kind == BoardKind.Explication)
                    {
                        // Экспликация рисуется в свой чертёжный вид под размер ячейки.
                        DrawExplication(doc, p.View, rooms, cell.W, cell.H, Ts(3), tt, strong, thin, lines);
                        doc.Regenerate();
                        vp = Viewport.Create(doc, sheet.Id, p.View.Id, new XYZ(cell.CX, cell.CY, 0));
                        // Тип видового экрана без заголовка.
                        var nt = PodBoardKit.NoTitleType(doc, vp);
                        if (nt != ElementId.InvalidElementId) { try { vp.ChangeTypeId(nt); } catch { } }
                    }
                    else
                    {
                        vp = Viewport.Create(doc, sheet.Id, p.View.Id, new XYZ(cell.CX, cell.CY, 0));
                        var nt = PodBoardKit.NoTitleType(doc, vp);
                        if (nt != ElementId.InvalidElementId) { try { vp.ChangeTypeId(nt); } catch { } }
                        // Regular views are first placed at the cell centre, switched to a
                        // title-less viewport type when one is found, then handed to
                        // PodBoardKit.Fit with the view cell.
                        PodBoardKit.Fit(doc, vp, p.View, cell);
                    }
                    // Regeneration is needed so that the box outline read next reflects the
                    // viewport's final scale and type.
                    doc.Regenerate();
                    // Вид прижимается к левому нижнему углу ячейки над подписью.
                    var got = BoardRect.Of(vp.GetBoxOutline());
                    // Shifts the viewport by the difference between its outline's lower-left
                    // corner and the cell's, plus S(1.5) above the caption strip; a near-zero
                    // width outline is left where it is.
                    if (got.W > 1e-6) vp.SetBoxCenter(vp.GetBoxCenter() + new XYZ(cell.X - got.X, cell.Y + S(1.5) - got.Y, 0));
                    // Линия и подпись ячейки.
                    var py = cellTotal.Y + cap - S(2.5);
                    PodBoardKit.Line2D(doc, sheet, new XYZ(cellTotal.X, py, 0), new XYZ(cellTotal.R, py, 0), thin);
                    // The scale is read from the view after fitting, so the caption reports the
                    // scale actually used, for example "План 1 этажа  ·  1:100".
                    var label = p.ShowScale ? p.Caption + "  ·  1:" + p.View.Scale : p.Caption;
                    PodBoardKit.Note(doc, sheet, new XYZ(cellTotal.X, py - S(2), 0), label, h3, HorizontalTextAlignment.Left);
                    res.Views++;
                    res.Made.Add(label.Replace("  ·  ", " · "));
                }
                catch (Exception ex)
                {
                    res.Skipped.Add(p.Caption + ": " + ex.Message);
                    // A view that could not be placed is deleted, and its caption goes to Skipped
                    // instead of Made.
                    try { doc.Delete(p.View.Id); } catch { }
                }
            }

            // Set only when the north/scale item was selected; both symbols are looked up again
            // here, and each is placed independently of the other.
            if (wantScale)
            {
                var north = PodBoardKit.FindSymbol(doc, PodBoardKit.NorthKeys, true);
                if (north != null)
                {
                    try
                    {
                        if (!north.IsActive) north.Activate();
                        // The north arrow goes on the sheet itself, S(80) in from the right edge
                        // of the grid and vertically midway in the header band between its top and
                        // the rule.
                        var gx = gr - S(80);
                        var gy = (gt + yp) / 2;
                        doc.Create.NewFamilyInstance(new XYZ(gx, gy, 0), north, sheet);
                        res.NorthPlaced = true;
                    }
                    catch (Exception ex) { res.Skipped.Add("Знак севера: " + ex.Message); }
                }
                var sbar = PodBoardKit.FindSymbol(doc, PodBoardKit.ScaleBarKeys, false);
                // The scale bar needs the first plan copy to still exist; if that plan's viewport
                // failed and the view was deleted, IsValidObject is false and no scale bar is
                // placed.
                if (sbar != null && scalebarView is ViewPlan vp && vp.IsValidObject)
                {
                    try
                    {
                        if (!sbar.IsActive) sbar.Activate();
                        // Линейка ставится на план у правого нижнего угла подрезки, масштаб — как у вида.
                        var cb = vp.CropBox;
                        // Offset of 14 mm on paper converted to model length by the view scale; at
                        // 1:100 this is 1400 mm in the model.
                        var pv = PodBoardKit.Mm(14) * vp.Scale;
                        // Point three offsets in from the crop's right edge and one offset up from
                        // its bottom, in the crop box's own coordinates, then transformed to model
                        // coordinates.
                        var lp = new XYZ(cb.Max.X - pv * 3, cb.Min.Y + pv, 0);
                        var mp = cb.Transform.OfPoint(lp);
                        // The height is replaced by the plan's level elevation, or 0 without a
                        // level, so the instance sits on the plan's level.
                        mp = new XYZ(mp.X, mp.Y, vp.GenLevel?.Elevation ?? 0);
                        var fi = doc.Create.NewFamilyInstance(mp, sbar, vp);
                        // Any writable parameter whose name Has matches one of the scale words is
                        // set to the view scale in the form its storage type accepts; each failure
                        // is ignored.
                        foreach (Parameter par in fi.Parameters)
                        {
                            if (par.IsReadOnly || par.Definition == null || !par.Definition.Name.Has("Масштаб", "Scale", "Знаменатель")) continue;
                            try
                            {
                                if (par.StorageType == StorageType.Integer) par.Set(vp.Scale);
                                else if (par.StorageType == StorageType.Double) par.Set((double)vp.Scale);
                                else if (par.StorageType == StorageType.String) par.Set("1:" + vp.Scale);
                            }
                            catch { }
                        }
                        res.ScaleBarPlaced = true;
                    }
                    catch (Exception ex) { res.Skipped.Add("Масштабная линейка: " + ex.Message); }
                }
            }

            // If Revit rejects the transaction, everything recorded as built is cleared and the
            // rejection becomes the first skipped reason, which sends Summary into its failure
            // branch.
            if (t.Commit() != TransactionStatus.Committed)
            {
                res.Sheet = null; res.Views = 0; res.Made.Clear();
                res.Skipped.Insert(0, "Revit отменил изменения при сохранении — планшет не создан.");
            }
        }
        return res;
    }

    /// <summary>Раскладка n видов в прямоугольнике: первый — главный слева, остальные справа
    /// в одну или две колонки; между ячейками — просвет g.</summary>
    static List<BoardRect> Layout(int n, BoardRect r, double g)
    {
        var rs = new List<BoardRect>();
        if (n <= 0) return rs;
        // One view takes the whole area, and two views split it into equal halves separated by one
        // gap.
        if (n == 1) { rs.Add(r); return rs; }
        if (n == 2)
        {
            var w = (r.W - g) / 2;
            rs.Add(new BoardRect(r.X, r.Y, w, r.H));
            rs.Add(new BoardRect(r.X + w + g, r.Y, w, r.H));
            return rs;
        }
        var rest = n - 1;
        // Three pieces use one right-hand column for the other two, and so do four pieces for
        // three; five or more use two columns; with n = 5, rest is 4, giving two columns by two
        // rows.
        var cols = rest <= 3 ? 1 : 2;
        var rows = (int)Math.Ceiling(rest / (double)cols);
        // The main cell takes 58% of the width, minus one gap, beside a single column and 50%
        // beside two columns.
        var w1 = (r.W - g) * (cols == 1 ? 0.58 : 0.5);
        rs.Add(new BoardRect(r.X, r.Y, w1, r.H));
        var right = new BoardRect(r.X + w1 + g, r.Y, r.W - w1 - g, r.H);
        var cw = (right.W - g * (cols - 1)) / cols;
        var ch = (right.H - g * (rows - 1)) / rows;
        for (var i = 0; i < rest; i++)
        {
            int row = i / cols, col = i % cols;
            // Cells fill row by row starting at the top, counting down from right.T, so the second
            // piece sits at the top right.
            rs.Add(new BoardRect(right.X + col * (cw + g), right.T - (row + 1) * ch - row * g, cw, ch));
        }
        return rs;
    }

    /// <summary>
    /// One view planned for the board, carrying its caption text and kind until its viewport is
    /// placed.
    /// </summary>
    sealed class Piece
    {
        public View View = null!;
        public string Caption = "";
        public BoardKind Kind;
        /// <summary>У аксонометрии и экспликации масштаб в подписи не нужен.</summary>
        public bool ShowScale = true;
    }

    /// <summary>
    /// A level name with a plain number from 1 to 99 and no "+" or "." becomes "План N этажа";
    /// "Этаж 2" gives "План 2 этажа", while "Уровень +3.000" keeps its name after "План · ".
    /// </summary>
    static string PlanCaption(ViewPlan? p)
    {
        // Falls back from the level name to the view name, then to an empty string when the view
        // is null.
        var level = p?.GenLevel?.Name ?? p?.Name ?? "";
        var m = System.Text.RegularExpressions.Regex.Match(level, @"\d+");
        if (m.Success && int.TryParse(m.Value, out var n) && n is >= 1 and <= 99 && !level.Contains("+") && !level.Contains("."))
            return $"План {n} этажа";
        return "План · " + level;
    }

    /// <summary>
    /// Sets up a plan copy for presentation: detaches it, fine detail, hidden line display, shadows
    /// at intensity 40, clutter hidden, no underlay, and a crop fitted to the building.
    /// </summary>
    static void PreparePlan(Document doc, View v, BoundingBoxXYZ? box, BoardResult res)
    {
        PodBoardKit.Detach(v);
        PodBoardKit.Fine(v);
        PodBoardKit.Display(v, DisplayStyle.HLR);
        PodBoardKit.NoSketchy(v);
        // OR-ing keeps ShadowsToggled true once any view has reported shadows switched on.
        res.ShadowsToggled |= PodBoardKit.Shadows(v, true, 40);
        PodBoardKit.Hide(doc, v, PodBoardKit.Clutter);
        PodBoardKit.Set(v, BuiltInParameter.VIEWER_UNDERLAY_ID, ElementId.InvalidElementId);
        if (box != null)
        {
            try
            {
                var crop = v.CropBox;
                // Building box corners are flattened to height 0 and moved into the crop box's own
                // coordinates, so the new extents line up with the view's axes.
                var inv = crop.Transform.Inverse;
                double m = PodBoardKit.Mm(2500);
                var pts = new[] { new XYZ(box.Min.X, box.Min.Y, 0), new XYZ(box.Max.X, box.Min.Y, 0),
                                  new XYZ(box.Max.X, box.Max.Y, 0), new XYZ(box.Min.X, box.Max.Y, 0) }
                    .Select(inv.OfPoint).ToList();
                // The crop becomes the footprint's bounding rectangle plus 2500 mm on each side;
                // the crop's existing depth values in Z are kept, and any failure leaves the
                // previous crop.
                crop.Min = new XYZ(pts.Min(q => q.X) - m, pts.Min(q => q.Y) - m, crop.Min.Z);
                crop.Max = new XYZ(pts.Max(q => q.X) + m, pts.Max(q => q.Y) + m, crop.Max.Z);
                v.CropBox = crop;
            }
            catch { }
        }
        // The crop is turned on but its frame hidden, and annotation crop is enabled so
        // annotations outside the crop are cut off.
        try { v.CropBoxActive = true; } catch { }
        try { v.CropBoxVisible = false; } catch { }
        PodBoardKit.Set(v, BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE, 1);
    }

    /// <summary>
    /// Same preparation as for plans, but with shadow intensity 35, the existing crop kept, and
    /// levels left visible on sections and elevations.
    /// </summary>
    static void PrepareSection(Document doc, View v, BoardResult res)
    {
        PodBoardKit.Detach(v);
        PodBoardKit.Fine(v);
        PodBoardKit.Display(v, DisplayStyle.HLR);
        PodBoardKit.NoSketchy(v);
        res.ShadowsToggled |= PodBoardKit.Shadows(v, true, 35);
        PodBoardKit.Hide(doc, v, PodBoardKit.Clutter.Where(c => c != BuiltInCategory.OST_Levels)); // уровни на разрезах остаются
        try { v.CropBoxActive = true; } catch { }
        try { v.CropBoxVisible = false; } catch { }
        PodBoardKit.Set(v, BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE, 1);
    }

    /// <summary>
    /// The 3D view gets realistic or shaded-with-edges display, shadows at intensity 50, hidden
    /// clutter and, when a building box exists, a fixed camera looking at its centre.
    /// </summary>
    static void PrepareAxo(Document doc, View3D v3, BoundingBoxXYZ? box, bool realistic, BoardResult res)
    {
        PodBoardKit.Detach(v3);
        PodBoardKit.Fine(v3);
        PodBoardKit.Display(v3, realistic ? DisplayStyle.Realistic : DisplayStyle.ShadingWithEdges);
        PodBoardKit.NoSketchy(v3);
        res.ShadowsToggled |= PodBoardKit.Shadows(v3, true, 50);
        PodBoardKit.Hide(doc, v3, PodBoardKit.Clutter);
        if (box != null)
        {
            try
            {
                var center = (box.Min + box.Max) / 2;
                // Viewing direction toward +X, +Y and slightly steeper than 45° downward; the
                // camera is placed back along this direction from the box centre.
                var eye = new XYZ(1, 1, -1.05).Normalize();
                // The up vector is made perpendicular to the view direction and lies in the
                // vertical plane that contains it, so vertical edges stay upright on the sheet.
                var up = eye.CrossProduct(XYZ.BasisZ).Normalize().CrossProduct(eye).Normalize();
                // Camera distance is 1.5 times the box diagonal plus 30 internal units, keeping
                // small models from being viewed too closely.
                double d = box.Min.DistanceTo(box.Max) * 1.5 + 30;
                v3.SetOrientation(new ViewOrientation3D(center - eye * d, up, eye));
            }
            catch { }
        }
    }

    /// <summary>
    /// Creates a section cutting along X through the centre of the model box, using the first
    /// section view family type found; returns null when there is none.
    /// </summary>
    static ViewSection? NewSection(Document doc, BoundingBoxXYZ box)
    {
        var t = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
            .FirstOrDefault(x => x.ViewFamily == ViewFamily.Section);
        if (t == null) return null;
        var center = (box.Min + box.Max) / 2;
        double m = PodBoardKit.Mm(1500);
        double hw = (box.Max.X - box.Min.X) / 2 + m;
        double hd = (box.Max.Y - box.Min.Y) / 2 + m;
        var tf = Transform.Identity;
        // Origin at the centre in plan with height 0, so local Y equals model height and the box's
        // Z values can be used unchanged.
        tf.Origin = new XYZ(center.X, center.Y, 0);
        tf.BasisX = XYZ.BasisX;
        tf.BasisY = XYZ.BasisZ;
        // Local X runs along model X, local Y points up, and local Z is set to the negative model
        // Y axis.
        tf.BasisZ = -XYZ.BasisY;
        // Width and height cover the building with 1500 mm added on each side; depth spans from
        // the cut at 0 to half the building's Y extent plus the margin.
        var cb = new BoundingBoxXYZ
        {
            Transform = tf,
            Min = new XYZ(-hw, box.Min.Z - m, -hd),
            Max = new XYZ(hw, box.Max.Z + m, 0),
        };
        var sec = ViewSection.CreateSection(doc, t.Id, cb);
        try { sec.Name = RevitHelpers.UniqueViewName(doc, "Подача · Разрез 1-1"); } catch { }
        return sec;
    }

    /// <summary>Экспликация помещений в одну–три колонки; что не помещается, сводится в строку «и ещё N».</summary>
    static void DrawExplication(Document doc, View v, List<Room> rooms, double W, double Hd,
                                double ts, TextNoteType reg, TextNoteType bold, GraphicsStyle thin, GraphicsStyle ink)
    {
        // Row and header heights and text height all derive from the text size ts in millimetres;
        // with ts = 3 a row is 7.2 mm and the header 8.4 mm.
        double rowH = Mm(ts * 2.4), capH = Mm(ts * 2.8);
        double textH = Mm(ts * 1.2);
        // Returns the text top that vertically centres one text line in a row starting at rowTop,
        // given the row height h.
        double TextTop(double rowTop, double h) => rowTop - (h - textH) / 2;
        double gapD = Mm(8);
        // Number of 62 mm columns with 8 mm gaps that fit the width, from 1 to 3; for W = 200 mm,
        // 208 / 70 gives 2.
        int fit = Math.Max(1, Math.Min(3, (int)Math.Floor((W + gapD) / (Mm(62) + gapD))));
        // Rows per column after the header and about 1.6 rows left for the total line, at least 3;
        // for Hd = 150 mm and ts = 3, (150 − 8.4 − 11.52) / 7.2 gives 18.
        int take = Math.Max(3, (int)Math.Floor((Hd - capH - rowH * 1.6) / rowH));
        // Only as many columns as the rooms need, up to fit; 50 rooms at 18 rows need 3 columns,
        // limited to 2 by the width above.
        int cols = Math.Max(1, Math.Min(fit, (int)Math.Ceiling((double)rooms.Count / take)));
        var all = rooms.Select(r => new[] { r.Number ?? "", PodBoardKit.RoomName(r), RevitHelpers.M2(r.Area) }).ToList();
        double total = rooms.Sum(r => r.Area);
        // When rooms exceed capacity the last slot becomes a summary row; with capacity 36 and 50
        // rooms, 35 rows are kept and the summary covers the other 15 rooms and their area.
        int cap = cols * take;
        if (all.Count > cap)
        {
            int keep = cap - 1; all = all.Take(keep).ToList();
            all.Add(new[] { "…", $"и ещё {rooms.Count - keep} пом.", RevitHelpers.M2(rooms.Skip(keep).Sum(r => r.Area)) });
        }
        var colW = (W - gapD * (cols - 1)) / cols;
        // Number column is the wider of 4.5 text heights and 14% of the column; the area column
        // reserves 8.5 text heights; names are truncated to the characters left, at about 0.62
        // text height per character, and never fewer than 6.
        var cw = Math.Max(Mm(ts * 4.5), colW * 0.14);
        var cAct = Mm(ts * 8.5);
        var nameCh = Math.Max(6, (int)((colW - cw - cAct) / Mm(ts * 0.62)));
        // Drawing coordinates start at 0 and run downward into negative Y, with columns placed
        // left to right separated by the gap.
        for (int c = 0; c < cols; c++)
        {
            var part = all.Skip(c * take).Take(take).ToList();
            if (part.Count == 0) break;
            var left = c * (colW + gapD);
            var ty = TextTop(0, capH);
            PodBoardKit.Note(doc, v, new XYZ(left, ty, 0), "№", bold, HorizontalTextAlignment.Left);
            PodBoardKit.Note(doc, v, new XYZ(left + cw, ty, 0), "Помещение", bold, HorizontalTextAlignment.Left);
            PodBoardKit.Note(doc, v, new XYZ(left + colW, ty, 0), "Площадь, м²", bold, HorizontalTextAlignment.Right);
            // A heavier line closes the header, thin lines separate rows, and another heavy line
            // closes each column.
            PodBoardKit.Line2D(doc, v, new XYZ(left, -capH, 0), new XYZ(left + colW, -capH, 0), ink);
            for (int rw = 0; rw < part.Count; rw++)
            {
                double top = -capH - rw * rowH;
                ty = TextTop(top, rowH);
                PodBoardKit.Note(doc, v, new XYZ(left, ty, 0), part[rw][0], reg, HorizontalTextAlignment.Left);
                PodBoardKit.Note(doc, v, new XYZ(left + cw, ty, 0), PodBoardKit.Trunc(part[rw][1], nameCh), reg, HorizontalTextAlignment.Left);
                PodBoardKit.Note(doc, v, new XYZ(left + colW, ty, 0), part[rw][2], reg, HorizontalTextAlignment.Right);
                if (rw < part.Count - 1) PodBoardKit.Line2D(doc, v, new XYZ(left, top - rowH, 0), new XYZ(left + colW, top - rowH, 0), thin);
            }
            double bottom = -capH - part.Count * rowH;
            PodBoardKit.Line2D(doc, v, new XYZ(left, bottom, 0), new XYZ(left + colW, bottom, 0), ink);
            // The total line is written once, under the column holding the last row or under the
            // last column, and the method returns right after it.
            if ((c + 1) * take >= all.Count || c == cols - 1)
            {
                ty = TextTop(bottom, rowH * 1.2);
                PodBoardKit.Note(doc, v, new XYZ(left + cw, ty, 0), $"Итого · {rooms.Count} пом.", bold, HorizontalTextAlignment.Left);
                PodBoardKit.Note(doc, v, new XYZ(left + colW, ty, 0), RevitHelpers.M2(total), bold, HorizontalTextAlignment.Right);
                return;
            }
        }
    }
}
