namespace PelvaLix.Tools;

// Level-based commands: floors, ceilings, profiles.
internal struct ProfileSegment { public bool IsArc; public double X, Y, MX, MY; }
/// <summary>
/// Values follow declared order, from WallSweep as 0 to StairNosing as 7.
/// </summary>
internal enum ProfileKind { WallSweep, Reveal, Railing, Mullion, SlabEdge, Fascia, Gutter, StairNosing, Base, Quarter }

/// <summary>The «Отделка» tools of the ribbon: floors and ceilings by the rooms' outlines, profiles.</summary>
public static partial class FinishesTools
{
    public static void Floors(Autodesk.Revit.UI.UIApplication app) => FinishTools.GenerateFloors(app.ActiveUIDocument);
    public static void Ceilings(Autodesk.Revit.UI.UIApplication app) => FinishTools.GenerateCeilings(app.ActiveUIDocument);
}
