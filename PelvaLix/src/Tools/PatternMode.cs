using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Transaction = Autodesk.Revit.DB.Transaction;

namespace PelvaLix.Tools;

// Finishes: floors, ceilings, wall finishes, profiles, patterns.
public enum PatternMode { Faces, Elements, ClearElements, LoadAll }
