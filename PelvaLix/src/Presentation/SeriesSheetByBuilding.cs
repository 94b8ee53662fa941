/*
 * Plain data holders with public fields: SbStop bundles two rooms, a door, eye and target points
 * and two texts, while SbResult gathers a sheet, a GIF path, a folder, and frame and failure
 * lists.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace PelvaLix.Presentation
{
    internal sealed class SbStop
    {
        public Room Room;
        public Room From;
        public FamilyInstance Door;
        public XYZ Eye;
        public XYZ Target;
        public string Title;
        public string Caption;
    }

    internal sealed class SbResult
    {
        public ViewSheet Sheet;
        public string Gif;
        public string Folder;
        public List<string> Frames = new List<string>();
        public List<string> Failed = new List<string>();
    }
}
