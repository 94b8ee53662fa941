/*
 * Recolours Revit views by category from a named palette, or refreshes the shading colour of
 * materials, with built-in preset palettes and user palettes kept in a text file. Run reads the
 * request's Mode and hands off to Materials, Unfill, Reset or Palette, each of which does its
 * edits inside one transaction and returns a message for the user. The Roles table is shared by
 * several methods: P assigns preset colours to roles by position, Palette turns each role into
 * category overrides, and Reset clears the same categories. Hex and ToHex convert between
 * six-digit hex text and Color for both the presets and the saved file.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

namespace PelvaLix.Tools
{
    // Палитра: роль -> цвет. Роли совпадают с категориями Revit.
    public class ColorPalette
    {
        public string Name;
        public string Note;
        public bool Custom;
        /// <summary>
        /// Keys are role names from Roles; a role with no entry is skipped when painting.
        /// </summary>
        public Dictionary<string, Color> Colors = new Dictionary<string, Color>();

        /// <summary>
        /// Copies every colour into a new Color and a new dictionary, so editing the clone leaves
        /// the original untouched.
        /// </summary>
        public ColorPalette Clone()
        {
            return new ColorPalette {
                Name = Name, Note = Note, Custom = Custom,
                Colors = Colors.ToDictionary(k => k.Key, k => new Color(k.Value.Red, k.Value.Green, k.Value.Blue))
            };
        }
    }

    public class ColorStyleRequest
    {
        public string Mode;             // palette | material | unfill | reset
        public ColorPalette Palette;
        /// <summary>
        /// Only Palette reads this; when true, a copy of the view is painted instead of the view
        /// itself.
        /// </summary>
        public bool NewView = true;
        /// <summary>
        /// Only Materials reads this.
        /// </summary>
        public bool FillHidden;
        /// <summary>
        /// Null leaves the view's display style as it is, except that Palette switches wireframe
        /// views to hidden-line.
        /// </summary>
        public DisplayStyle? Style;
    }

    /// <summary>
    /// Roles pairs each role with the categories it paints and with whether a cut pattern is also
    /// set; Palette and Reset both walk this table in the same order.
    /// </summary>
    public static class ColorStyleTool
    {
        // роль -> (встроенная категория, покрывает ли фон "разрез" — мебель/декор/свет его не имеют)
        public static readonly (string Role, BuiltInCategory[] Cats, bool Cut)[] Roles = {
            ("Walls", new[]{ BuiltInCategory.OST_Walls, BuiltInCategory.OST_CurtainWallMullions, BuiltInCategory.OST_CurtainWallPanels }, true),
            ("Floors", new[]{ BuiltInCategory.OST_Floors }, true),
            ("Ceilings", new[]{ BuiltInCategory.OST_Ceilings }, true),
            ("Roofs", new[]{ BuiltInCategory.OST_Roofs }, true),
            ("Furniture", new[]{ BuiltInCategory.OST_Furniture, BuiltInCategory.OST_FurnitureSystems, BuiltInCategory.OST_Casework }, false),
            ("Kitchen", new[]{ BuiltInCategory.OST_GenericModel, BuiltInCategory.OST_Entourage }, false),
            ("Doors", new[]{ BuiltInCategory.OST_Doors, BuiltInCategory.OST_Windows }, true),
            ("Openings", new[]{ BuiltInCategory.OST_StairsRailing, BuiltInCategory.OST_Stairs }, true),
            ("Lights", new[]{ BuiltInCategory.OST_LightingFixtures }, false),
            ("Decor", new[]{ BuiltInCategory.OST_Planting, BuiltInCategory.OST_Site, BuiltInCategory.OST_Topography }, false),
            ("Other", new[]{ BuiltInCategory.OST_MechanicalEquipment, BuiltInCategory.OST_PlumbingFixtures, BuiltInCategory.OST_ElectricalFixtures, BuiltInCategory.OST_Parking, BuiltInCategory.OST_SpecialityEquipment }, false)
        };

        /// <summary>
        /// Hex values are matched to Roles by position, and the loop stops at whichever list runs
        /// out first. The presets pass 13 values for 11 roles, so their last two are dropped.
        /// </summary>
        static ColorPalette P(string name, string note, params string[] hex)
        {
            var p = new ColorPalette { Name = name, Note = note };
            for (int i = 0; i < Roles.Length && i < hex.Length; i++) p.Colors[Roles[i].Role] = Hex(hex[i]);
            return p;
        }

        // ---------------- встроенные палитры ----------------
        public static List<ColorPalette> Presets()
        {
            // A new list is built on every call, so callers can change the palettes without
            // affecting later calls.
            var list = new List<ColorPalette>();
            list.Add(P("Сканди светлый", "белёные стены, светлый дуб, лён и шалфей",
                "F1EEE8","C8A47E","FAFAF8","E3DCD1","EFEAE2","F4F1EC","2E2E2E","FFFFFF","D8C3A0","7E8C74","C8A47E","EDE9E2","F7F5F0"));
            list.Add(P("Тёплый минимализм", "песочные стены, орех, латунь",
                "E9E1D5","B89574","F6F2EB","CDBFAE","DCCFBE","E4DACB","3A3530","F4F1EC","B08D57","9C7B5B","B89574","E2D8C9","EFE8DD"));
            list.Add(P("Джапанди", "глина, дымчатый дуб, графит, олива",
                "E6DFD3","A88B6A","EFEBE3","8C7258","C9B8A0","B9A588","2B2926","ECE8E1","D9CBB2","6B6E5A","A88B6A","D8CFC0","E6DFD3"));
            list.Add(P("Тотал-беж", "все оттенки бежевого и травертин",
                "E8DCCB","CDB79A","F3ECE2","D9C6AC","E3D4BF","EADFCF","8C7B66","F5F0E8","C8A97E","B49372","CDB79A","E3D4BF","F3ECE2"));
            list.Add(P("Неоклассика сливочная", "сливочные стены с лепниной, орех ёлочкой",
                "EFE6D6","9E7B5A","FBF7EF","D8C7AE","F2EADC","F5EFE3","F5EFE3","FFFFFF","C9A86A","7D6A4F","9E7B5A","F2EADC","FBF7EF"));
            list.Add(P("Ар-деко ночь", "изумруд, бордовый бархат, чёрный лак, золото",
                "1F3A3A","2A2522","E9E1D3","6B2D2D","1E1E1E","2B2B2B","B8964F","F2EEE6","C9A24E","C9A24E","2A2522","151515","C9A24E"));
            list.Add(P("Лофт графит", "бетон, кирпич, коньячная кожа, чёрный металл",
                "8A8580","5B4636","6F6C68","6E4B32","2F2F2F","3A3A3A","1E1E1E","E8E6E2","1E1E1E","A0522D","2B2B2B","7A7671","4A4744"));
            list.Add(P("Средиземноморье", "белая известь, терракота, синий, олива",
                "F4EFE6","C9774A","FFFFFF","D9CBB5","3F6E8C","3F6E8C","F4EFE6","FFFFFF","C2A07A","7A9A6B","C9774A","F4EFE6","F4EFE6"));
            list.Add(P("Контраст чёрно-белый", "белые стены, чёрная мебель и пол, латунный акцент",
                "F5F5F3","2A2A2A","FFFFFF","1C1C1C","FFFFFF","1C1C1C","111111","FFFFFF","111111","B08D57","1C1C1C","F5F5F3","FFFFFF"));
            list.Add(P("Шоколад и латунь", "тёмное дерево, шоколад, латунь",
                "4A3A30","3B2A20","D9CCBB","8B6A4E","2F241D","3B2A20","B08D57","EDE6DC","B08D57","B08D57","3B2A20","5A473A","B08D57"));
            list.Add(P("Пыльная роза", "пудровые стены, светлый орех, шалфей",
                "E9D6D0","C7A98C","F7EFEC","C99A8E","EADBD3","F1E6E1","6B5B55","FFFFFF","C9A27A","8E9C8A","C7A98C","EADBD3","F7EFEC"));
            list.Add(P("Оливковый спокойный", "оливковые стены, дуб, лён",
                "DCD9C6","A8875F","F1EFE6","7C7F5B","C9C5AE","E2DFCE","2F302A","F2F1EA","B9A27A","5C6B4A","A8875F","E2DFCE","F1EFE6"));
            return list;
        }

        // ---------------- свои палитры ----------------
        static string Store
        {
            // Per-user file under the roaming application data folder; LoadCustom and SaveCustom
            // share it.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelvaLix", "palettes.txt"); }
        }
        // формат строки: Имя|Роль=hex;Роль=hex;...
        public static List<ColorPalette> LoadCustom()
        {
            var list = new List<ColorPalette>();
            try
            {
                // No file yet means no custom palettes, not an error.
                if (!File.Exists(Store)) return list;
                foreach (var raw in File.ReadAllLines(Store))
                {
                    var parts = raw.Split('|');
                    // Extra '|' segments are ignored, and lines with an empty name or no colour
                    // part are skipped. For example, "Mine|Walls=F1EEE8;Floors=zz" gives a palette
                    // named Mine with Walls set, and Floors is dropped by the inner catch.
                    if (parts.Length < 2 || string.IsNullOrWhiteSpace(parts[0])) continue;
                    var p = new ColorPalette { Name = parts[0].Trim(), Custom = true, Note = "своя палитра" };
                    foreach (var kv in parts[1].Split(';'))
                    {
                        int eq = kv.IndexOf('=');
                        // An entry with no '=' or an empty role (eq == 0) is skipped.
                        if (eq <= 0) continue;
                        try { p.Colors[kv.Substring(0, eq).Trim()] = Hex(kv.Substring(eq + 1).Trim()); } catch { }
                    }
                    list.Add(p);
                }
            }
            catch { }
            return list;
        }
        public static void SaveCustom(IEnumerable<ColorPalette> palettes)
        {
            try
            {
                // The folder may not exist on first save.
                Directory.CreateDirectory(Path.GetDirectoryName(Store));
                // Rewrites the whole file with only the palettes flagged Custom, so presets in the
                // list are not stored. A '|' in a name becomes '/' so the line still splits into
                // name and colours on load.
                File.WriteAllLines(Store, palettes.Where(p => p.Custom).Select(p =>
                    p.Name.Replace("|", "/") + "|" + string.Join(";", p.Colors.Select(c => c.Key + "=" + ToHex(c.Value)))));
            }
            catch { }
        }

        // ---------------- проход ----------------
        public static string Run(UIApplication app, ColorStyleRequest r)
        {
            UIDocument ui = app.ActiveUIDocument;
            Document doc = ui?.Document;
            if (doc == null) return "Откройте проект.";
            // Family documents accept only the material mode; every other mode is rejected.
            if (doc.IsFamilyDocument && r.Mode != "material")
                return "Стилистика работает в проекте. В семействе доступен только «Цвет по материалам».";

            switch (r.Mode)
            {
                case "material": return Materials(doc, doc.ActiveView, r);
                case "unfill": return Unfill(doc);
                case "reset":
                    return Reset(doc.ActiveView);
                // Any mode not listed, including "palette", paints the view from the palette.
                default:
                    View target; string msg = Palette(doc, doc.ActiveView, r, out target);
                    // When Palette painted a copy, that copy becomes the active view; a failure to
                    // switch is ignored and the message is still returned.
                    try { if (target != null && target.Id != doc.ActiveView.Id) ui.ActiveView = target; } catch { }
                    return msg;
            }
        }

        public static string Materials(Document doc, View view, ColorStyleRequest r)
        {
            int n; int filled = 0;
            using (Transaction t = new Transaction(doc, "PRIVAVEX: цвет по материалам"))
            {
                t.Start();
                // n is the count from MaterialTone and goes straight into the message.
                n = MaterialTone.Apply(doc, false);
                // «Все поверхности тем же цветом»: заливка = тот же цвет, что у материала.
                if (r.FillHidden)
                {
                    // Looked up once; if the document has no solid fill, the loop stops at the
                    // first material with a valid colour and nothing is filled.
                    ElementId solid = SolidFill(doc);
                    foreach (var m in new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>())
                    {
                        if (m.Color == null || !m.Color.IsValid) continue;
                        if (solid == ElementId.InvalidElementId) break;
                        // Materials at 50% transparency or more keep their background pattern.
                        if (m.Transparency >= 50) continue;
                        // The surface background gets a solid fill in the material's own colour,
                        // which is how that colour shows in hidden-line views. Failures on single
                        // materials are skipped and not counted.
                        try { m.SurfaceBackgroundPatternId = solid; m.SurfaceBackgroundPatternColor = m.Color; filled++; } catch { }
                    }
                }
                // Runs inside the same transaction, so the style change is undone together with
                // the material edits.
                SetStyle(view, r.Style);
                t.Commit();
            }
            string msg = "Цвет «Тонирования» обновлён у материалов: " + n + ". " +
                "Цвет взят с внешнего вида материала (текстура дерева, камня, ткани или цвет краски).";
            if (r.FillHidden)
                msg += "\nЗаливка поверхностей тем же цветом: " + filled.ToString() +
                       " материалов — цвет виден и в «Скрытых линиях». Убрать — кнопкой «Убрать заливку материалов».";
            msg += "\nРеалистичный режим и визуализация не меняются.";
            return msg;
        }

        public static string Unfill(Document doc)
        {
            int cleared = 0;
            using (Transaction t = new Transaction(doc, "PRIVAVEX: убрать заливку материалов"))
            {
                t.Start();
                foreach (Material m in new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>())
                {
                    try
                    {
                        // Only solid background patterns are removed; hatched patterns and
                        // foreground patterns are left as they are.
                        if (m.SurfaceBackgroundPatternId == ElementId.InvalidElementId) continue;
                        var fp = doc.GetElement(m.SurfaceBackgroundPatternId) as FillPatternElement;
                        if (fp != null && fp.GetFillPattern().IsSolidFill)
                        {
                            m.SurfaceBackgroundPatternId = ElementId.InvalidElementId;
                            cleared++;
                        }
                    }
                    catch { }
                }
                t.Commit();
            }
            return "Сплошная заливка снята у материалов: " + cleared + ". Цвет «Тонирования» остался.";
        }

        // ---------------- цвета палитры на вид ----------------
        public static string Palette(Document doc, View view, ColorStyleRequest r, out View target)
        {
            target = null;
            // Sheets, schedules and views that reject graphic overrides cannot take category
            // overrides.
            if (view == null || view is ViewSheet || view is ViewSchedule || !view.AreGraphicsOverridesAllowed())
                return "Откройте план, разрез, фасад или 3D-вид — палитра раскрашивает активный вид.";
            if (r.Palette == null) return "Выберите палитру.";
            target = view;

            // A view template would control the view's graphics, so in that case the palette goes
            // on an untemplated copy even when NewView is false.
            bool hasTemplate = view.ViewTemplateId != ElementId.InvalidElementId;
            string extra = "";
            using (Transaction t = new Transaction(doc, "PRIVAVEX: стилистика квартиры"))
            {
                t.Start();
                if (r.NewView || hasTemplate)
                {
                    // If the view cannot be duplicated and has no template, the original view is
                    // painted even when a new view was requested.
                    if (view.CanViewBeDuplicated(ViewDuplicateOption.Duplicate))
                    {
                        target = (View)doc.GetElement(view.Duplicate(ViewDuplicateOption.Duplicate));
                        // The template is removed from the copy so that the overrides set below
                        // take effect.
                        try { target.ViewTemplateId = ElementId.InvalidElementId; } catch { }
                        // UniqueName adds a counter suffix when a view already has this name.
                        target.Name = UniqueName(doc, "Стилистика · " + r.Palette.Name + " · " + view.Name);
                        if (hasTemplate && !r.NewView)
                            extra = "\nУ вида есть шаблон, который управляет графикой, поэтому палитра поставлена на копию вида.";
                    }
                    else if (hasTemplate)
                    {
                        // Rolling back cancels the transaction without making any change.
                        t.RollBack();
                        return "Вид управляется шаблоном вида, а копию сделать нельзя. Отключите шаблон у вида и повторите.";
                    }
                }

                ElementId fill = SolidFill(doc);
                int applied = 0;
                foreach (var role in Roles)
                {
                    Color c; if (!r.Palette.Colors.TryGetValue(role.Role, out c)) continue;
                    var ogs = new OverrideGraphicSettings();
                    ogs.SetSurfaceForegroundPatternId(fill);
                    ogs.SetSurfaceForegroundPatternColor(c);
                    ogs.SetSurfaceForegroundPatternVisible(true);
                    // Only roles flagged Cut (walls, floors, openings and similar) also get a cut
                    // pattern.
                    if (role.Cut)
                    {
                        ogs.SetCutForegroundPatternId(fill);
                        // The cut face is painted at 82% of the surface colour, so sections stand
                        // out from surfaces.
                        ogs.SetCutForegroundPatternColor(Darker(c, 0.82));
                        ogs.SetCutForegroundPatternVisible(true);
                    }
                    foreach (BuiltInCategory bic in role.Cats)
                    {
                        // A category that cannot be overridden in this view is skipped.
                        try { target.SetCategoryOverrides(new ElementId(bic), ogs); applied++; } catch { }
                    }
                }
                // An explicit style wins; with none given, wireframe becomes hidden-line, since
                // wireframe shows no surface fills, and any other style is kept.
                SetStyle(target, r.Style != null ? r.Style : (target.DisplayStyle == DisplayStyle.Wireframe ? DisplayStyle.HLR : (DisplayStyle?)null));
                t.Commit();
            }
            return "Стилистика «" + r.Palette.Name + "» поставлена на вид «" + target.Name + "»: " +
                "стены, пол, потолок, мебель, кухня, двери, окна, свет, декор и остальное раскрашены по палитре." +
                (target.Id != view.Id ? "\nЭто копия вида — исходный вид не изменился." : "") + extra +
                "\nСнять — кнопка «Сбросить цвета на виде». Работает в режимах «Скрытые линии», «Тонирование» и «Заливка».";
        }

        public static string Reset(View view)
        {
            Document doc = view?.Document;
            if (view == null || !view.AreGraphicsOverridesAllowed())
                return "Откройте вид, с которого нужно снять цвета.";
            // Templated views are refused, because Palette only paints untemplated views or
            // untemplated copies.
            if (view.ViewTemplateId != ElementId.InvalidElementId)
                return "Графикой этого вида управляет шаблон вида — цвета палитры на нём не ставились.";
            int n = 0;
            using (Transaction t = new Transaction(doc, "PRIVAVEX: сбросить цвета на виде"))
            {
                t.Start();
                // Every category in Roles gets an empty OverrideGraphicSettings, which also clears
                // overrides on those categories that came from somewhere other than the palette.
                foreach (var role in Roles)
                    foreach (BuiltInCategory bic in role.Cats)
                        try { view.SetCategoryOverrides(new ElementId(bic), new OverrideGraphicSettings()); n++; } catch { }
                t.Commit();
            }
            return "Цвета палитры сняты с вида «" + view.Name + "».";
        }

        static void SetStyle(View v, DisplayStyle? s)
        {
            // A null style leaves the view unchanged, and a style the view rejects is ignored.
            if (v == null || s == null) return;
            try { v.DisplayStyle = s.Value; } catch { }
        }

        public static ElementId SolidFill(Document doc)
        {
            var items = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>();
            // A drafting solid fill is preferred and a model solid fill is the fallback. Patterns
            // that throw when read count as no match; InvalidElementId is returned when neither
            // kind exists.
            var f = items.FirstOrDefault(fp => { try { return fp.GetFillPattern().IsSolidFill && fp.GetFillPattern().Target == FillPatternTarget.Drafting; } catch { return false; } })
                 ?? items.FirstOrDefault(fp => { try { return fp.GetFillPattern().IsSolidFill; } catch { return false; } });
            return f != null ? f.Id : ElementId.InvalidElementId;
        }
        static string UniqueName(Document doc, string name)
        {
            var names = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Select(v => v.Name));
            // The suffix counts up from 2: if "X" and "X (2)" are taken, "X (3)" is returned.
            string n = name; int i = 2;
            while (names.Contains(n)) n = name + " (" + (i++) + ")";
            return n;
        }
        /// <summary>
        /// Each channel is scaled and truncated by the byte cast, so k must stay within 0 to 1.
        /// With k = 0.82, a channel of 200 becomes 164.
        /// </summary>
        public static Color Darker(Color c, double k) { return new Color((byte)(c.Red * k), (byte)(c.Green * k), (byte)(c.Blue * k)); }
        /// <summary>
        /// Accepts surrounding spaces and a leading '#'. It reads the first six hex digits, so
        /// "#FF8000" gives 255, 128, 0. Shorter text throws ArgumentOutOfRangeException, and
        /// non-hex digits throw FormatException.
        /// </summary>
        public static Color Hex(string h)
        {
            h = h.Trim().TrimStart('#');
            return new Color(Convert.ToByte(h.Substring(0, 2), 16), Convert.ToByte(h.Substring(2, 2), 16), Convert.ToByte(h.Substring(4, 2), 16));
        }
        /// <summary>
        /// Writes six uppercase hex digits without '#', in the form that Hex reads back.
        /// </summary>
        public static string ToHex(Color c) { return c.Red.ToString("X2") + c.Green.ToString("X2") + c.Blue.ToString("X2"); }
    }
}
