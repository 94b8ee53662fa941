/*
 * Plain field containers with no behaviour: one holds route analysis inputs with defaults, the
 * other holds the counts, views, sheet and message that a run reports.
 */
using Autodesk.Revit.DB;
namespace PelvaLix.Presentation;

/// <summary>Route Analysis options.</summary>
internal sealed class FlowsOptions
{
    public ElementId PlanId;
    public ElementId EntranceRoomId;
    public int Privacy = 1;
    public bool Weak = true;           // include weak links
    public bool Sheet = true;
}

/// <summary>Route Analysis result.</summary>
internal sealed class FlowsResult
{
    public int Rooms, Links, Routes, Scale, Elements, FillFails, Unreached;
    public double LongestM;
    public string Entrance, Longest;
    public ViewPlan Flows, Privacy;
    public ViewSheet Sheet;
    public bool OnSchemes;
    public string Message;
}
