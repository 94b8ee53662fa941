/*
 * Holds style presets, each pairing a name and text line with an action on a Revit document and
 * view, plus a per-sheet result record.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;

namespace PelvaLix.Presentation;

internal sealed class StylePreset
{
    public string Name;
    public string Line;
    public Action<Document, View> Apply;

    public StylePreset(string name, string line, Action<Document, View> apply)
    {
        Name = name;
        Line = line;
        Apply = apply;
    }
}

internal sealed class StylesResult
{
    public ViewSheet Sheet;
    /// <summary>
    /// Both lists start empty, so callers can add to them without null checks.
    /// </summary>
    public List<View> Styled = new();
    public List<string> Skipped = new();
}
