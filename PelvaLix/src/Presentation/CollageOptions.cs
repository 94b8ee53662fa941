/*
 * Two plain data holders: CollageOptions carries the settings for a collage build, and
 * CollageResult collects what the build produced, including its files, sheet, coverage figures and
 * any problems. The result's lists and dictionary start empty, so callers can add to them without
 * a null check.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using PelvaLix.Tools;

namespace PelvaLix.Presentation
{
    internal sealed class CollageOptions
    {
        public int Pixels = 3000;
        public bool Sheet = true;
        public bool KeepView;
        public bool SaveFiles;
        /// <summary>
        /// Keys starts as null, unlike the collections in CollageResult, so code reading it must
        /// handle the unset case.
        /// </summary>
        public HashSet<string> Keys;
    }

    // What the build produced.
    internal sealed class CollageResult
    {
        public string Folder;          // where the files are
        public List<(string Key, string Path)> Files = new List<(string, string)>();
        public ViewSheet Sheet;
        public string KeptView;
        public List<string> Problems = new List<string>();   // what failed and why, for the report
        public bool ShadowsTried;
        public bool ShadowsOn;
        public Dictionary<string, double> Coverage = new Dictionary<string, double>();
        public int W, H;
        public int Fixed;
    }
}
