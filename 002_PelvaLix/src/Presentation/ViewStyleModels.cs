using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace PelvaLix.Presentation;

internal sealed class StylePreset
{
    public string Name;
    public string Line;
}

internal sealed class StylesResult
{
    public ViewSheet Sheet;
    public List<View> Styled = new();
    public List<string> Skipped = new();
}
