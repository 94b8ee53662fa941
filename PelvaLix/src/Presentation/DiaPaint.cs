/*
 * Draws diagram primitives into a Revit view as detail curves, filled regions and text notes.
 * Callers place things in sheet millimetres relative to Origin along R and Up. U turns millimetres
 * into model feet through Scale, and Flat moves every point onto the plane at height Z. Resources
 * shared across calls are looked up or created on first use and then cached: text note types keyed
 * by size, colour and weight, an invisible line style for region borders, and a dash pattern.
 * Creating elements modifies Doc, so calls need an open Revit transaction supplied by the caller.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using PelvaLix.Tools;

namespace PelvaLix.Presentation
{
    /// <summary>Рисовальщик схем в виде: координаты задаются в мм листа относительно Origin
    /// по осям R и Up и переводятся в футы модели с учётом масштаба.</summary>
    internal sealed class DiaPaint
    {
        public readonly Document Doc;
        public readonly View View;
        public readonly double Scale;
        public double Z;          // координата Z плоскости рисования
        public int Count;         // сколько объектов создано
        /// <summary>
        /// Millimetre distances are exact only while R and Up have unit length, since U only scales
        /// them.
        /// </summary>
        public XYZ Origin = XYZ.Zero, R = XYZ.BasisX, Up = XYZ.BasisY;
        /// <summary>
        /// Maps the text-type key built in TextType to the type's id, for the life of this painter.
        /// </summary>
        private readonly Dictionary<string, ElementId> _types = new Dictionary<string, ElementId>();
        private ElementId _inv, _dash;
        /// <summary>
        /// These flags mark a lookup as done even when it found nothing, so a missing style or
        /// pattern is not searched for again.
        /// </summary>
        private bool _invDone, _dashDone;

        public DiaPaint(Document doc, View view, double scale) { Doc = doc; View = view; Scale = scale; }

        /// <summary>
        /// Sheet millimetres times the view scale give model millimetres, divided by 304.8 to get
        /// feet; e.g. 10 mm at scale 100 is 1000 mm, about 3.28 ft.
        /// </summary>
        public double U(double mm) { return mm * Scale / 304.8; }
        public XYZ P(double xmm, double ymm) { return Flat(Origin + R * U(xmm) + Up * U(ymm)); }
        public XYZ Off(XYZ at, double xmm, double ymm) { return Flat(at + R * U(xmm) + Up * U(ymm)); }
        /// <summary>Единичный вектор в системе кадра (x направо, y вверх).</summary>
        public XYZ Dir(double x, double y) { return (R * x + Up * y).Normalize(); }
        /// <summary>
        /// Replaces Z so that all geometry lies in the drawing plane.
        /// </summary>
        public XYZ Flat(XYZ p) { return new XYZ(p.X, p.Y, Z); }

        /// <summary>Минимальная длина кривой с запасом над допуском Revit.</summary>
        private double Tol { get { return Doc.Application.ShortCurveTolerance * 1.5; } }

        // ---------------- примитивы ----------------

        /// <summary>Создаёт линию детализации и задаёт ей цвет, вес и, при необходимости, пунктир.</summary>
        public DetailCurve Draw(Curve c, Color col, int weight, bool dashed = false)
        {
            // Curves shorter than Tol return null and create nothing, so Count tallies only
            // elements actually made. If applying the overrides fails, the exception is swallowed
            // and the curve keeps its default graphics.
            if (c == null || c.Length < Tol) return null;
            var dc = Doc.Create.NewDetailCurve(View, c);
            Count++;
            try
            {
                var o = new OverrideGraphicSettings();
                o.SetProjectionLineColor(col);
                // Line weights are clamped to 1..16.
                o.SetProjectionLineWeight(System.Math.Max(1, System.Math.Min(16, weight))); // 16 — max
                if (dashed)
                {
                    var d = Dash();
                    if (d != null) o.SetProjectionLinePatternId(d);
                }
                View.SetElementOverrides(dc.Id, o);
            }
            catch { }
            return dc;
        }

        public void Seg(XYZ a, XYZ b, Color col, int weight, bool dashed = false)
        {
            a = Flat(a); b = Flat(b);
            // Flattening comes before the length check, so points that differ only in Z draw
            // nothing.
            if (a.DistanceTo(b) < Tol) return;
            Draw(Line.CreateBound(a, b), col, weight, dashed);
        }

        /// <summary>Заливка замкнутых контуров сплошной цветной областью без видимого контура.</summary>
        public FilledRegion Fill(IList<CurveLoop> loops, Color col)
        {
            // The region type comes from Kit.SolidRegionType for the colour. The border is
            // switched to the invisible style only when one was found; otherwise the default
            // border remains.
            var frt = Kit.SolidRegionType(Doc, col);
            var region = FilledRegion.Create(Doc, frt.Id, View.Id, loops);
            Count++;
            var inv = Invisible();
            if (inv != null) try { region.SetLineStyleId(inv); } catch { }
            return region;
        }

        public CurveLoop Circle(XYZ c, double r)
        {
            c = Flat(c);
            var cl = new CurveLoop();
            // r is in model feet, not millimetres. The circle is built as two half arcs, 0..π and
            // π..2π measured from R toward Up, whose ends chain into a closed loop.
            cl.Append(Arc.Create(c, r, 0, System.Math.PI, R, Up));
            cl.Append(Arc.Create(c, r, System.Math.PI, 2 * System.Math.PI, R, Up));
            return cl;
        }

        public void Ring(XYZ c, double r, Color col, int weight)
        {
            // Radii under Tol draw nothing, because each half arc would be too short to pass Draw
            // anyway.
            if (r < Tol) return;
            c = Flat(c);
            Draw(Arc.Create(c, r, 0, System.Math.PI, R, Up), col, weight);
            Draw(Arc.Create(c, r, System.Math.PI, 2 * System.Math.PI, R, Up), col, weight);
        }

        public void Disc(XYZ c, double r, Color fill, Color outline = null, int weight = 1)
        {
            // Discs with a radius under two tolerances are skipped entirely, and the outline is
            // drawn only when a colour is given.
            if (r < Tol * 2) return;
            Fill(new[] { Circle(c, r) }, fill);
            if (outline != null) Ring(c, r, outline, weight);
        }

        /// <summary>Залитый треугольник стрелки с вершиной в tip, направленный по dir.</summary>
        public void Arrow(XYZ tip, XYZ dir, double lenMm, double halfMm, Color col)
        {
            // lenMm and halfMm are in millimetres, while tip is a model point. dir is projected to
            // XY, and a zero-length direction draws nothing. E.g. lenMm 3 and halfMm 1.5 give a
            // base 3 mm behind the tip and 3 mm wide.
            tip = Flat(tip);
            var d = new XYZ(dir.X, dir.Y, 0);
            if (d.GetLength() < 1e-9) return;
            d = d.Normalize();
            // The normal is taken in world XY, not in the R/Up frame.
            var n = new XYZ(-d.Y, d.X, 0);
            var baseC = tip - d * U(lenMm);
            var p1 = baseC + n * U(halfMm);
            var p2 = baseC - n * U(halfMm);
            var cl = new CurveLoop();
            cl.Append(Line.CreateBound(tip, p1));
            cl.Append(Line.CreateBound(p1, p2));
            cl.Append(Line.CreateBound(p2, tip));
            Fill(new[] { cl }, col);
        }

        /// <summary>Залитый прямоугольник в координатах кадра, мм.</summary>
        public void Rect(double x0, double y0, double x1, double y1, Color col)
        {
            // The corners go around the rectangle in order, so the four lines form one closed
            // loop.
            var a = P(x0, y0); var b = P(x1, y0); var c = P(x1, y1); var d = P(x0, y1);
            var cl = new CurveLoop();
            cl.Append(Line.CreateBound(a, b)); cl.Append(Line.CreateBound(b, c));
            cl.Append(Line.CreateBound(c, d)); cl.Append(Line.CreateBound(d, a));
            Fill(new[] { cl }, col);
        }

        /// <summary>Текстовая надпись заданного размера, цвета и начертания.</summary>
        public TextNote Text(XYZ at, string s, double sizeMm, string hex, bool bold = false,
            HorizontalTextAlignment h = HorizontalTextAlignment.Left,
            VerticalTextAlignment v = VerticalTextAlignment.Bottom)
        {
            // Colour, size and weight reach the note only through its text type; the position is
            // flattened to Z.
            var opt = new TextNoteOptions(TextType(sizeMm, hex, bold)) { HorizontalAlignment = h, VerticalAlignment = v };
            var tn = TextNote.Create(Doc, View.Id, Flat(at), s, opt);
            Count++;
            return tn;
        }

        /// <summary>Находит или создаёт тип текста для размера, цвета и начертания; результат кэшируется.</summary>
        public ElementId TextType(double sizeMm, string hex, bool bold)
        {
            // The size is formatted in the invariant culture with up to two decimals, so sizes
            // that round alike, such as 2.456 and 2.46, share one type. Bold and colour are part
            // of the key. The key is also the type's name in the document, so a later painter
            // reuses an existing type instead of creating a duplicate.
            var key = "Privavex · Подача " + sizeMm.ToString("0.0#", System.Globalization.CultureInfo.InvariantCulture) + " мм" + (bold ? " ж" : "") + " #" + hex;
            if (_types.TryGetValue(key, out ElementId id)) return id;
            // All text note types are collected only on a cache miss. First() throws if the
            // document has none.
            var all = new FilteredElementCollector(Doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().ToList();
            var tn = all.FirstOrDefault(t => t.Name == key);
            if (tn == null)
            {
                // The duplicate inherits every setting of the first type, and the calls below
                // override those that matter. Each Set skips missing or read-only parameters.
                tn = (TextNoteType)all.First().Duplicate(key);
                Set(tn, BuiltInParameter.TEXT_SIZE, Kit.Mm(sizeMm));
                Set(tn, BuiltInParameter.TEXT_FONT, DiaColor.Font);
                Set(tn, BuiltInParameter.TEXT_STYLE_BOLD, bold ? 1 : 0);
                Set(tn, BuiltInParameter.TEXT_STYLE_ITALIC, 0);
                Set(tn, BuiltInParameter.TEXT_STYLE_UNDERLINE, 0);
                Set(tn, BuiltInParameter.TEXT_WIDTH_SCALE, 1.0);
                Set(tn, BuiltInParameter.TEXT_BACKGROUND, 1);     // 1 — прозрачный фон
                Set(tn, BuiltInParameter.TEXT_BOX_VISIBILITY, 0); // без рамки
                Set(tn, BuiltInParameter.LINE_COLOR, DiaColor.Rgb(DiaColor.Hex(hex)));
            }
            // Found and newly created types are cached alike.
            _types[key] = tn.Id;
            return tn.Id;
        }

        private static void Set(Element e, BuiltInParameter bip, object value)
        {
            try
            {
                var p = e.get_Parameter(bip);
                if (p == null || p.IsReadOnly) return;
                // Dispatches on the runtime type. Values other than double, int or string are
                // ignored, and any exception is swallowed.
                if (value is double d) p.Set(d);
                else if (value is int i) p.Set(i);
                else if (value is string s) p.Set(s);
            }
            catch { }
        }

        /// <summary>Стиль линий «Невидимые линии» для контура заливок; ищется один раз.</summary>
        private ElementId Invisible()
        {
            // Takes the first valid filled-region line style whose name RevitHelpers.Has matches
            // against the two fragments. Null is cached if no style matches.
            if (_invDone) return _inv;
            _invDone = true;
            try
            {
                foreach (var id in FilledRegion.GetValidLineStyleIdsForFilledRegion(Doc))
                {
                    var g = Doc.GetElement(id) as GraphicsStyle;
                    if (g != null && RevitHelpers.Has(g.Name, "евидим", "nvisible")) { _inv = id; break; }
                }
            }
            catch { }
            return _inv;
        }

        /// <summary>Образец пунктира схем: штрих 2,2 мм, пробел 1,4 мм; создаётся при отсутствии.</summary>
        private ElementId Dash()
        {
            // Finds the pattern by name and creates it only when absent, with lengths converted by
            // Kit.Mm. If this fails, _dash stays null and dashed curves are drawn with a solid
            // line.
            if (_dashDone) return _dash;
            _dashDone = true;
            try
            {
                var lp = LinePatternElement.GetLinePatternElementByName(Doc, "Privavex · пунктир схем");
                if (lp == null)
                {
                    var lpat = new LinePattern("Privavex · пунктир схем");
                    lpat.SetSegments(new[] { new LinePatternSegment(LinePatternSegmentType.Dash, Kit.Mm(2.2)), new LinePatternSegment(LinePatternSegmentType.Space, Kit.Mm(1.4)) });
                    lp = LinePatternElement.Create(Doc, lpat);
                }
                _dash = lp.Id;
            }
            catch { }
            return _dash;
        }
    }
}
