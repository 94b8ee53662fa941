/*
 * Tools for annotating and inspecting Revit elements: tagging untagged elements on a view,
 * colouring a category by parameter value through per-view graphic overrides, summing a numeric
 * parameter, writing templated text or copied values into a parameter, and finding mirrored doors
 * and windows. Each dialog method reads the active view or the current selection, builds a
 * PrivavexForm whose buttons call the matching worker method, and the workers do their model
 * changes inside their own Transaction. ValueText is the shared way to read a parameter as display
 * text; both colouring and templating rely on it and on its "—" placeholder. ParameterNames feeds
 * the parameter lists shown in the dialogs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelvaLix.UI;

namespace PelvaLix.Tools
{
    /// <summary>Маркировка, окраска по параметрам, сумма параметров, копирование параметров.</summary>
    internal static class AnnotateTools
    {
        /// <summary>
        /// Pseudo parameter names shown in the parameter lists; ValueText maps them to the type
        /// name and family name, not to real parameters.
        /// </summary>
        internal const string TypeItem = "‹Тип›";
        internal const string FamilyItem = "‹Семейство›";

        internal static string ValueText(Document doc, Element e, string name)
        {
            var type = doc.GetElement(e.GetTypeId());
            if (name == TypeItem)
                return type?.Name ?? e.Name ?? "—";
            if (name == FamilyItem)
                return (type as ElementType)?.FamilyName ?? "—";
            // Instance parameters win over type parameters with the same name.
            var p = e.LookupParameter(name) ?? type?.LookupParameter(name);
            // "—" is the placeholder for any value that cannot be read; callers compare against
            // it, so it must stay the same string.
            if (p == null || !p.HasValue) return "—";
            // String parameters are read raw; other storage types go through AsValueString so
            // numbers come out in display units rather than internal ones.
            var s = p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
            if (!string.IsNullOrEmpty(s)) return s;
            return "—";
        }

        static List<Element> InView(Document doc, View view, BuiltInCategory category) =>
            new FilteredElementCollector(doc, view.Id).OfCategory(category).WhereElementIsNotElementType().ToElements().ToList();

        /// <summary>
        /// Lists the model categories present on the view with their element counts, sorted by
        /// category name.
        /// </summary>
        internal static List<(BuiltInCategory Bic, string Name, int Count)> Categories(Document doc, View view) =>
            new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType()
                .Where(e => e.Category != null && e.Category.CategoryType == CategoryType.Model && !(e is View))
                .GroupBy(e => RevitHelpers.IdValue(e.Category.Id)).OrderBy(g => g.First().Category.Name)
                .Select(g => new { Id = g.Key, g.First().Category.Name, Count = g.Count() })
                .Where(x =>
                {
                    // Built-in categories have negative ids, so zero or positive ids are dropped;
                    // the IsDefined check drops negative ids that are not members of the
                    // BuiltInCategory enum.
                    if (x.Id >= 0) return false;
                    var bic = (BuiltInCategory)Enum.ToObject(typeof(BuiltInCategory), x.Id);
                    return Enum.IsDefined(typeof(BuiltInCategory), bic);
                })
                .Select(x => ((BuiltInCategory)Enum.ToObject(typeof(BuiltInCategory), x.Id), x.Name, x.Count)).ToList();

        /// <summary>Марки значений: на каждый элемент вида, ещё не имеющий своей марки, ставится марка.</summary>
        public static string TagView(Document doc, View view, IList<BuiltInCategory> categories, bool leader)
        {
            // Ids of elements already tagged on this view, gathered first so that running the
            // command again does not add a second tag.
            var tagged = new HashSet<long>();
            foreach (IndependentTag tag in new FilteredElementCollector(doc, view.Id).OfClass(typeof(IndependentTag)).Cast<IndependentTag>())
                foreach (ElementId id in tag.GetTaggedLocalElementIds())
                    tagged.Add(RevitHelpers.IdValue(id));
            // Room tags are collected separately because rooms are tagged through RoomTag, not
            // IndependentTag.
            foreach (var tag in new FilteredElementCollector(doc, view.Id).OfClass(typeof(SpatialElementTag)).OfType<Autodesk.Revit.DB.Architecture.RoomTag>())
                if (tag.Room != null) tagged.Add(RevitHelpers.IdValue(tag.Room.Id));

            int added = 0, skipped = 0;
            var missing = new List<string>();
            using (var t = new Transaction(doc, "Privavex: маркировка вида"))
            {
                // Quiet is called right after Start, before any tag is created.
                t.Start(); RevitHelpers.Quiet(t);
                foreach (var bic in categories)
                    foreach (Element e in InView(doc, view, bic))
                    {
                        // Only elements tagged before this call count as skipped; elements without
                        // a location point or rooms with zero area are passed over without being
                        // counted at all.
                        if (tagged.Contains(RevitHelpers.IdValue(e.Id))) { skipped++; continue; }
                        XYZ pt = RevitHelpers.PointOf(e);
                        if (pt == null) continue;
                        try
                        {
                            if (e is Autodesk.Revit.DB.Architecture.Room r)
                            {
                                // Rooms without area are left alone and not counted.
                                if (r.Area <= 0) continue;
                                doc.Create.NewRoomTag(new LinkElementId(r.Id), new UV(pt.X, pt.Y), view.Id);
                            }
                            else IndependentTag.Create(doc, view.Id, new Reference(e), leader,
                                TagMode.TM_ADDBY_CATEGORY, TagOrientation.Horizontal, pt);
                            // Only reached when the create call did not throw.
                            added++;
                        }
                        catch (Exception ex) { missing.Add(Category.GetCategory(doc, bic)?.Name ?? bic.ToString()); break; }
                    }
                // Whatever was created before a failure is still committed.
                t.Commit();
            }
            string msg = $"Поставлено марок: {added}. Уже были с маркой: {skipped}.";
            if (missing.Count > 0) msg += $" Не загружена марка для категорий: {string.Join(", ", missing)} — загрузите семейство марки («Аннотации → Загруженные марки»).";
            return msg;
        }

        /// <summary>Окрасить элементы категории на ВИДЕ по значениям параметра.</summary>
        public static List<(string Value, Color Color, int Count)> ColorBy(Document doc, View view, BuiltInCategory category, string parameter)
        {
            // May be null; colouring then changes only line colours, not surface or cut fills.
            var fill = RevitHelpers.SolidFill(doc);
            // Elements are grouped by the display text of the parameter and the groups sorted
            // naturally, so each group's position picks its palette colour and the same values on
            // an unchanged view get the same colours each run.
            var groups = InView(doc, view, category)
                .GroupBy(e => ValueText(doc, e, parameter)).OrderBy(g => g.Key, new NaturalComparer()).ToList();

            var result = new List<(string, Color, int)>();
            using (var t = new Transaction(doc, "Privavex: цвета по параметру"))
            {
                t.Start();
                for (int i = 0; i < groups.Count; i++)
                {
                    Color color = Palette(i);
                    // Lines use the fill colour at 55 % brightness, e.g. 234, 122, 105 becomes
                    // 128, 67, 57 after the byte cast truncates.
                    Color line = new Color((byte)(color.Red * 0.55), (byte)(color.Green * 0.55), (byte)(color.Blue * 0.55));
                    var ogs = new OverrideGraphicSettings();
                    ogs.SetProjectionLineColor(line);
                    ogs.SetCutLineColor(line);
                    if (fill != null)
                    {
                        ogs.SetSurfaceForegroundPatternId(fill.Id); ogs.SetSurfaceForegroundPatternColor(color);
                        ogs.SetCutForegroundPatternId(fill.Id); ogs.SetCutForegroundPatternColor(color);
                    }
                    // Overrides are set per element on this view only, replacing any overrides the
                    // element already had there.
                    foreach (Element e in groups[i]) view.SetElementOverrides(e.Id, ogs);
                    result.Add((groups[i].Key, color, groups[i].Count()));
                }
                t.Commit();
            }
            return result;
        }

        /// <summary>
        /// Clears overrides by setting an empty OverrideGraphicSettings on every element of the
        /// category on the view; the count returned includes elements that had no overrides.
        /// </summary>
        public static int ResetColors(Document doc, View view, BuiltInCategory category)
        {
            var list = InView(doc, view, category);
            using (var t = new Transaction(doc, "Privavex: сбросить цвета"))
            {
                t.Start();
                foreach (Element e in list) view.SetElementOverrides(e.Id, new OverrideGraphicSettings());
                t.Commit();
            }
            return list.Count;
        }

        // тона шагают по кругу на золотой угол, яркость одинаковая
        internal static Color Palette(int index)
        {
            // Each index turns the hue by about 137.5 degrees so neighbouring indices get
            // far-apart hues; saturation alternates between 0.55 and 0.4 while value stays 0.92.
            double hue = (index * 137.508 + 8) % 360, sat = index % 2 == 0 ? 0.55 : 0.4, val = 0.92;
            // Standard HSV to RGB: c is chroma, x the second component, m the offset added to all
            // three.
            double c = val * sat, x = c * (1 - Math.Abs(hue / 60 % 2 - 1)), m = val - c;
            double r = 0, g = 0, b = 0;
            if (hue < 60) { r = c; g = x; } else if (hue < 120) { r = x; g = c; }
            else if (hue < 180) { g = c; b = x; } else if (hue < 240) { g = x; b = c; }
            else if (hue < 300) { r = x; b = c; } else { r = c; b = x; }
            // Index 0 traced: hue 8, c 0.506, x 0.067, m 0.414, giving r 234, g 122, b 105 after
            // truncation.
            return new Color((byte)((r + m) * 255), (byte)((g + m) * 255), (byte)((b + m) * 255));
        }

        internal static List<string> ParameterNames(Document doc, IEnumerable<Element> elements,
            Func<Parameter, bool> where, bool withType = true)
        {
            // Case-insensitive sorted set, so names differing only in letter case appear once, in
            // alphabetical order.
            var names = new SortedSet<string>(StringComparer.CurrentCultureIgnoreCase);
            // Only the first 40 elements are inspected, so a parameter found only on later
            // elements will not be offered.
            foreach (Element e in elements.Take(40))
                foreach (Element target in new[] { e, withType ? doc.GetElement(e.GetTypeId()) : null })
                {
                    // The null entry stands for the skipped type when withType is false or the
                    // element has no type.
                    if (target == null) continue;
                    foreach (Parameter p in target.Parameters)
                        if (p.Definition != null && where(p)) names.Add(p.Definition.Name);
                }
            return names.ToList();
        }

        // ===================== диалоги =====================

        public static void ColorByDialog(UIDocument uidoc)
        {
            var doc = uidoc.Document;
            View view = doc.ActiveView;
            // Sheets, schedules and templates have no model graphics to override.
            if (view == null || view is ViewSheet || view is ViewSchedule || view.IsTemplate)
            { RevitHelpers.Report("Откройте план, разрез, развёртку или 3D-вид."); return; }
            var categories = Categories(doc, view);
            if (categories.Count == 0) { RevitHelpers.Report("На этом виде нет элементов модели."); return; }

            var form = new PrivavexForm("Графика", "Цвета по параметрам.",
                $"Вид «{view.Name}». Элементы с одинаковым значением параметра получают один цвет.", 620);
            // Walls are preselected when present; FindIndex returns -1 otherwise and Math.Max
            // turns that into the first entry.
            var category = form.AddCombo("Категория", categories.Select(c => $"{c.Name} · {c.Count}"),
                Math.Max(0, categories.FindIndex(c => c.Bic == BuiltInCategory.OST_Walls)));
            var parameter = form.AddCombo("Параметр", new[] { TypeItem }, 0);
            ListBox preview = form.AddPreview("Легенда", 220);
            // Rebuilds the parameter list for the chosen category, always starting with the type
            // and family pseudo items, and resets the choice to the first item.
            Action fill = () =>
            {
                var names = new List<string> { TypeItem, FamilyItem };
                names.AddRange(ParameterNames(doc, InView(doc, view, categories[category.SelectedIndex].Bic),
                    p => p.StorageType != StorageType.None));
                parameter.Items.Clear();
                foreach (string n in names) parameter.Items.Add(n);
                parameter.SelectedIndex = 0;
            };
            category.SelectionChanged += (_, _2) => fill();
            // Called once directly so the list is filled before the form is shown.
            fill();
            form.AddNote("Цвета действуют только на этом виде и снимаются кнопкой «Сбросить цвета».");
            form.AddPrimary("Раскрасить", () =>
            {
                if (parameter.SelectedItem == null) return;
                var result = ColorBy(doc, view, categories[category.SelectedIndex].Bic, (string)parameter.SelectedItem);
                // The text entries are replaced right after by coloured TextBlocks at the same
                // indices, drawn at 70 % brightness so light palette colours stay readable as
                // text.
                PrivavexForm.Fill(preview, result.Select(r => $"■ {r.Value} — {r.Count} шт. · RGB {r.Color.Red}, {r.Color.Green}, {r.Color.Blue}"));
                for (int i = 0; i < result.Count; i++)
                    preview.Items[i] = new TextBlock { Text = $"■  {result[i].Value} — {result[i].Count} шт.",
                        Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(
                            (byte)(result[i].Color.Red * 0.7), (byte)(result[i].Color.Green * 0.7), (byte)(result[i].Color.Blue * 0.7))) };
                form.SetStatus($"Раскрашено значений: {result.Count}.");
            });
            // Resets only the category currently chosen in the combo box.
            form.AddSecondary("Сбросить цвета", () => form.SetStatus($"Цвета сняты с {ResetColors(doc, view, categories[category.SelectedIndex].Bic)} элементов."));
            form.AddSecondary("Закрыть", form.Close);
            form.ShowDialog();
        }

        /// <summary>Сумма числового параметра по выбранным элементам</summary>
        public static (double Value, string Text, int Counted) Sum(Document doc, IList<Element> elements, string parameter)
        {
            // Values are added in Revit internal units for doubles and as plain numbers for
            // integers; parameters of any other storage type are skipped and not counted.
            double sum = 0;
            int counted = 0;
            Parameter sample = null;
            foreach (Element e in elements)
            {
                Parameter p = e.LookupParameter(parameter) ?? doc.GetElement(e.GetTypeId())?.LookupParameter(parameter);
                if (p == null || !p.HasValue) continue;
                if (p.StorageType == StorageType.Double) sum += p.AsDouble();
                else if (p.StorageType == StorageType.Integer) sum += p.AsInteger();
                else continue;
                // The first counted parameter decides how the total is formatted.
                sample = sample ?? p;
                counted++;
            }
            // Default text, e.g. 1.5 and 2.25 give 3.75 with at most three decimals in
            // RevitHelpers.RuCulture.
            string text = sum.ToString("0.###", RevitHelpers.RuCulture);
            // For double parameters the total is converted from internal units to the document's
            // display units for the parameter's data type; if that throws, the plain number text
            // from above is kept.
            try { if (sample != null && sample.StorageType == StorageType.Double) text = UnitFormatUtils.Format(doc.GetUnits(), sample.Definition.GetDataType(), sum, false); } catch { }
            return (sum, text, counted);
        }

        public static void SumDialog(UIDocument uidoc)
        {
            var doc = uidoc.Document;
            var elements = uidoc.Selection.GetElementIds().Select(id => doc.GetElement(id))
                .Where(e => e != null && !(e is View)).ToList();
            if (elements.Count == 0) { RevitHelpers.Report("Выберите элементы, по которым нужно посчитать сумму."); return; }

            // Yes/No parameters are stored as integers, so they are excluded explicitly to keep
            // the list to real numbers.
            var names = ParameterNames(doc, elements,
                p => p.StorageType == StorageType.Double || (p.StorageType == StorageType.Integer && p.Definition.GetDataType() != SpecTypeId.Boolean.YesNo));
            if (names.Count == 0) { RevitHelpers.Report("У выбранных элементов нет числовых параметров."); return; }
            // An area parameter is preselected when one exists; otherwise the first name is used.
            int preselect = names.FindIndex(n => RevitHelpers.Has(n, "Площадь", "Area"));

            var form = new PrivavexForm("Параметры", "Сумма параметра.",
                $"Выбрано элементов: {elements.Count}.", 560);
            var parameter = form.AddCombo("Параметр", names, Math.Max(0, preselect));
            var result = form.AddText("Сумма", "");
            // Recomputes the total on each parameter change; the status shows how many selected
            // elements actually had a number.
            Action update = () =>
            {
                var r = Sum(doc, elements, (string)parameter.SelectedItem);
                result.Text = r.Text;
                form.SetStatus($"Учтено элементов: {r.Counted} из {elements.Count}.");
            };
            parameter.SelectionChanged += (_, _2) => update();
            update();
            // Clipboard errors are swallowed, so the status message is then left unchanged.
            form.AddPrimary("Скопировать", () => { try { System.Windows.Clipboard.SetText(result.Text); form.SetStatus("Сумма скопирована."); } catch { } });
            form.AddSecondary("Закрыть", form.Close);
            form.ShowDialog();
        }

        /// <summary>Записать в параметр текст, составленный из других параметров: «{Марка} / {Комментарии}»</summary>
        public static string CopyParameter(Document doc, IList<Element> elements, string template, string target)
        {
            int done = 0, skipped = 0;
            // Matches a template that is exactly one placeholder, such as "{Марка}"; only then can
            // a typed value be copied instead of text.
            var simple = System.Text.RegularExpressions.Regex.Match(template.Trim(), @"^\{([^{}]+)\}$");
            using (var t = new Transaction(doc, "Privavex: копирование параметра"))
            {
                t.Start();
                foreach (Element e in elements)
                {
                    Parameter tp = e.LookupParameter(target);
                    // Missing or read-only targets are counted as failures without aborting the
                    // batch.
                    if (tp == null || tp.IsReadOnly) { skipped++; continue; }
                    try
                    {
                        // Each placeholder is replaced with that element's value text, unreadable
                        // values becoming empty, e.g. "{Марка} / {Комментарии}" with mark D1 and
                        // no comment gives "D1 / ".
                        string text = System.Text.RegularExpressions.Regex.Replace(template, @"\{([^{}]+)\}",
                            m => { string v = ValueText(doc, e, m.Groups[1].Value.Trim()); return v == "—" ? "" : v; });
                        // The source parameter is looked up on the instance first, then on its
                        // type, like ValueText does.
                        Parameter source = simple.Success
                            ? (e.LookupParameter(simple.Groups[1].Value.Trim()) ?? doc.GetElement(e.GetTypeId())?.LookupParameter(simple.Groups[1].Value.Trim()))
                            : null;
                        bool ok;
                        // Text targets always get the composed text; numeric and id targets get
                        // the raw source value only when storage types match, which avoids a round
                        // trip through display text.
                        if (tp.StorageType == StorageType.String) ok = tp.Set(text);
                        else if (source != null && source.StorageType == tp.StorageType && tp.StorageType == StorageType.Double) ok = tp.Set(source.AsDouble());
                        else if (source != null && source.StorageType == tp.StorageType && tp.StorageType == StorageType.Integer) ok = tp.Set(source.AsInteger());
                        else if (source != null && source.StorageType == tp.StorageType && tp.StorageType == StorageType.ElementId) ok = tp.Set(source.AsElementId());
                        else ok = tp.SetValueString(text);
                        if (ok) done++; else skipped++;
                    }
                    catch { skipped++; }
                }
                // Successful writes are committed even when some elements failed.
                t.Commit();
            }
            return $"Записано: {done}." + (skipped > 0 ? $" Не получилось: {skipped} (нет параметра, он только для чтения или значение не подходит)." : "");
        }

        public static void CopyParameterDialog(UIDocument uidoc)
        {
            var doc = uidoc.Document;
            var elements = uidoc.Selection.GetElementIds().Select(id => doc.GetElement(id))
                .Where(e => e != null && !(e is View)).ToList();
            if (elements.Count == 0) { RevitHelpers.Report("Выберите элементы."); return; }

            // Source names include type parameters, while targets are limited to writable instance
            // parameters; every target is also a source, so available is not empty past the check
            // below and First is safe.
            var available = ParameterNames(doc, elements, p => p.StorageType != StorageType.None);
            var targets = ParameterNames(doc, elements, p => !p.IsReadOnly && p.StorageType != StorageType.None, false);
            if (targets.Count == 0) { RevitHelpers.Report("У выбранных элементов нет параметров, в которые можно записать."); return; }

            var form = new PrivavexForm("Параметры", "Копировать параметр.",
                $"Выбрано элементов: {elements.Count}. Значение берётся у каждого элемента своё.", 620);
            var source = form.AddCombo("Вставить параметр в шаблон", available, 0);
            var template = form.AddText("Что записать (параметры — в фигурных скобках)", "{" + available.First() + "}");
            // Comments are preselected as the target when present.
            var target = form.AddCombo("В какой параметр записать", targets,
                Math.Max(0, targets.FindIndex(n => RevitHelpers.Has(n, "Комментарии", "Comments"))));
            ListBox preview = form.AddPreview("Предпросмотр (первые элементы)", 120);
            // Preview shows the composed text for up to six selected elements, using the same
            // substitution as CopyParameter.
            Action update = () => PrivavexForm.Fill(preview, elements.Take(6).Select(e =>
            {
                string text = System.Text.RegularExpressions.Regex.Replace(template.Text, @"\{([^{}]+)\}",
                    m => { string v = ValueText(doc, e, m.Groups[1].Value.Trim()); return v == "—" ? "" : v; });
                return $"{e.Name}  →  {text}";
            }));
            // Editing the template refreshes the preview, including when a placeholder is appended
            // by the button below.
            template.TextChanged += (_, _2) => update();
            update();
            form.AddNote("Один параметр в скобках — копирование. Несколько с текстом между ними — объединение: «{Марка} / {Комментарии}».");
            form.AddPrimary("Записать", () => form.SetStatus(CopyParameter(doc, elements, template.Text, (string)target.SelectedItem)));
            // Appends the chosen parameter as a placeholder at the end of the template text.
            form.AddSecondary("Добавить в шаблон", () => template.Text += "{" + (string)source.SelectedItem + "}");
            form.AddSecondary("Закрыть", form.Close);
            form.ShowDialog();
        }

        /// <summary>Двери и окна, вставленные «зеркально» — Revit помечает такое свойством Mirrored</summary>
        public static List<FamilyInstance> Mirrored(Document doc) =>
            new[] { BuiltInCategory.OST_Doors, BuiltInCategory.OST_Windows }
                .SelectMany(c => new FilteredElementCollector(doc).OfCategory(c).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
                .Where(f => f.Mirrored).OrderBy(f => f.Category.Name).ThenBy(f => f.Name, new NaturalComparer()).ToList();

        public static void MirroredDialog(UIDocument uidoc)
        {
            var doc = uidoc.Document;
            // The list is built once when the dialog opens; the buttons act on this same list.
            List<FamilyInstance> found = Mirrored(doc);
            var form = new PrivavexForm("Параметры", "Зеркальные двери и окна.",
                $"Найдено зеркально вставленных: {found.Count}. У зеркальной двери петли с другой стороны — в заказе это другое изделие.", 620);
            ListBox list = form.AddPreview("Где", 240);
            PrivavexForm.Fill(list, found.Count == 0 ? new[] { "Зеркальных дверей и окон нет." } :
                found.Select(f =>
                {
                    string s = $"{f.Category.Name}: {f.Symbol.FamilyName} — {f.Name}";
                    // The level is appended only when LevelId resolves to a Level.
                    if (doc.GetElement(f.LevelId) is Level level) s += " · " + level.Name;
                    return s;
                }));
            form.AddPrimary("Выделить в модели", () =>
            {
                // Selection is set while the dialog is open and stays after it closes.
                uidoc.Selection.SetElementIds(found.Select(f => f.Id).ToList());
                form.SetStatus($"Выделено: {found.Count}. Закройте окно — элементы останутся выбранными.");
            });
            form.AddSecondary("Пометить в «Комментариях»", () =>
            {
                using (var t = new Transaction(doc, "Privavex: пометить зеркальные"))
                {
                    t.Start();
                    foreach (FamilyInstance f in found)
                        f.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set("Зеркально");
                    t.Commit();
                }
                // The count reported is the number of found elements, including any that had no
                // comments parameter.
                form.SetStatus($"В «Комментарии» записано «Зеркально»: {found.Count}.");
            });
            form.AddSecondary("Закрыть", form.Close);
            form.ShowDialog();
        }
    }
}
