/*
 * Places legend entries left to right, each an optional icon then a label, and wraps one step down
 * to x0 when an entry would pass x1.
 */
using Autodesk.Revit.DB;
namespace PelvaLix.Presentation;

/// <summary>Horizontal legend flow with wrap.</summary>
internal sealed class DiaLegendFlow
{
    private readonly DiaPaint _pt; private readonly double _x0, _x1, _step;
    private double _x, _y;
    public DiaLegendFlow(DiaPaint pt, double x0, double x1, double y, double step)
    { _pt = pt; _x0 = x0; _x1 = x1; _x = x0; _y = y; _step = step; }
    /// <summary>
    /// Does nothing on an empty row, so consecutive calls never leave blank rows.
    /// </summary>
    public void NewRow() { if (_x > _x0) { _x = _x0; _y -= _step; } }
    public void Item(string text, double iconW, System.Action<double, double> icon)
    {
        // For example, iconW 3 and a 4-character label advance 3 + 5 + 7 = 15.
        double advance = iconW + text.Length * 1.25 + 7;
        // The first item in a row never wraps, even when it is too wide.
        if (_x > _x0 && _x + advance > _x1) NewRow();
        if (icon != null) icon(_x, _y);
        _pt.Text(_pt.P(_x + iconW, _y), text, 2.2, icon == null ? "736E6E" : "1F1D1D", false, HorizontalTextAlignment.Left, VerticalTextAlignment.Bottom);
        _x += advance;
    }
}
