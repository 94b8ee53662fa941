using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace PelvaLix.Tools;

// Exploding view: pull the elements of the active 3D view apart
// along its view axis (or spherically around the selection centre).
internal enum ExplodeMode { Sphere, Layers, Levels }
