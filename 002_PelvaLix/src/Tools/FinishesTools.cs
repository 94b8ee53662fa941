namespace PelvaLix.Tools;

// Level-based commands: floors, ceilings, profiles.
internal struct ProfileSegment { public bool IsArc; public double X, Y, MX, MY; }
/// <summary>
/// Values follow declared order, from WallSweep as 0 to StairNosing as 7.
/// </summary>
internal enum ProfileKind { WallSweep, Reveal, Railing, Mullion, SlabEdge, Fascia, Gutter, StairNosing }
