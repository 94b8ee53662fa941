/*
 * Holds the settings for a bubbles run (level, entrance room and three switches) and a separate
 * holder for counts, drafting views, a sheet and a message.
 */
using Autodesk.Revit.DB;
using PelvaLix.Tools;

namespace PelvaLix.Presentation
{
    internal sealed class BubblesOptions
    {
        public ElementId? LevelId;
        public ElementId? EntranceRoomId;
        /// <summary>
        /// All three switches start true, so a new instance has every option enabled.
        /// </summary>
        public bool Weak = true;
        public bool Gradient = true;
        public bool Sheet = true;
    }

    internal sealed class BubblesResult
    {
        public int Rooms, Links, DoorLinks, WeakLinks, Unreached, Overlaps, Elements, Viewports;
        public string? Entrance;
        public ViewDrafting? Main, Gradient;
        public ViewSheet? Sheet;
        public string? Message;
    }
}
