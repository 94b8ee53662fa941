using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace PelvaLix.Tools
{
    /// <summary>Элемент библиотеки.</summary>
    public class LibItem
    {
        public string Kind, Group, Name, Path;
        public List<string> Styles = new List<string>();
        public string Preview;
        public Color Swatch;
        public object Tag;
    }

    public class LibraryRequest
    {
        public List<LibItem> Items = new List<LibItem>();
        /// <summary>
        /// By default families are not placed and symbols are.
        /// </summary>
        public bool PlaceFamilies = false;
        public bool PlaceSymbols = true;
    }
}
