// Stand-in for the Revit API.
namespace Autodesk.Revit.DB { }
