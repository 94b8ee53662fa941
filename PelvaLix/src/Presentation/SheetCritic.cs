/*
 * Plain data holders for critiquing one Revit sheet: a result with score, verdict, weighted issues
 * and good points.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace PelvaLix.Presentation
{
    internal sealed class CriticIssue
    {
        public int Weight;
        public string Title;
        public string Advice;
    }

    internal sealed class CriticResult
    {
        public ViewSheet Sheet;
        public int Score;
        public string Verdict;
        /// <summary>
        /// Both lists start empty, so callers can add items without null checks.
        /// </summary>
        public List<CriticIssue> Issues = new List<CriticIssue>();
        public List<string> Good = new List<string>();
    }
}
