namespace PelvaLix.Presentation;

/// <summary>
/// Members take the values 0 to 7 in declared order, so inserting one shifts every later value.
/// </summary>
internal enum BoardKind { Plan, Section, NewSection, Elevation, Axo, Explode, Explication, NorthScale }

// The main view image inside a series cell (without the caption).
internal struct SeriesCell { public double Cx, CellTop, ImgTop, W, H; public int Col, InRow; }

// The slot grid for one series zone.
internal struct SeriesBox { public double X0, Y0, W, H, S; }
