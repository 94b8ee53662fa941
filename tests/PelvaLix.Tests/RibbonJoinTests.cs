/*
 * Checks how the ribbon's ids join up with the rest of the add-in. Every id is expected to have a
 * catalogue entry with all its texts filled and a command class named after it that derives from
 * the gated base command. The visibility filter must hide the bureau tools while the licence check
 * refuses them.
 */
using Autodesk.Revit.UI;
using PelvaLix.Commands;
using PelvaLix.Licensing;
using Xunit;

namespace PelvaLix.Tests;

/// <summary>The ribbon's joins: App.cs's ids → catalogue → command classes; in the server collection, whose fixture isolates the session folder.</summary>
[Collection("Server")]
public class RibbonJoinTests
{
    /// <summary>The ids App.OnStartup asks ToolCatalog.Get for, in its order.</summary>
    static readonly string[] AppIds = ("Hotkeys " + string.Join(" ", "Wall Door Window Component Column Roof Ceiling Floor Curtain Stair Railing Grid Section Elevation Level RoomTag Tags Profiles Sheets ViewTemplates TitleBlocks"
            .Split(' ').Select(id => "Arch" + id))
        + " Styles ColorStyle Patterns Textures OverrideGraphics ColorBy ResetPaint DuplicateViews Explode Lock3D CropToSelection AlignViewports SelectionBox SectionBy FindOnViews"
        + " Album ExportPdf DuplicateSheets NumberSheets Rename TitleBlockLogo ExportImages ExportSchedules FindReplace TextWidth WallFinish RoomElevations FinishSchedule NumberRooms CheckRooms"
        + " Floors Ceilings Paint Profiles Library BureauProject Presentation TagView FillParameter RoomParams CopyParameter SumParameter Mirrored Transfer Purge Duplicates JoinElements RotateElements").Split(' ');

    /// <summary>
    /// Finds the command type by naming convention: the id plus "Command" in the PelvaLix.Commands
    /// namespace of the base command's assembly. A missing type gives null, and null fails
    /// Assert.True.
    /// </summary>
    static Type Command(string id) => typeof(PrivavexCommand).Assembly.GetType("PelvaLix.Commands." + id + "Command");

    [Fact]
    public void EveryRibbonIdHasACatalogueEntryAndAGatedCommandOfItsName()
    {
        // Distinct makes any repeated id lower the count. 22 ids (Hotkeys and the 21 Arch ones)
        // plus 48 others make 70.
        Assert.Equal(70, AppIds.Distinct().Count());
        foreach (string id in AppIds)
        {
            Tool tool = ToolCatalog.Get(id);
            // Title, ribbon text, icon, tip and group must all be non-blank; the id is the failure
            // message.
            Assert.All(new[] { tool.Title, tool.RibbonText, tool.Icon, tool.Tip, tool.Group }, text => Assert.False(string.IsNullOrWhiteSpace(text), id));
            Assert.True(Command(id)?.IsSubclassOf(typeof(PrivavexCommand)), id);
        }
        // These three commands sit outside the catalogue but still have to be external commands.
        foreach (string custom in new[] { "OpenPrivavex", "ArchToggle", "Account" })
            Assert.True(typeof(IExternalCommand).IsAssignableFrom(Command(custom)), custom);
    }

    [Fact]
    public void VisibleHidesBureauToolsWhileTheLicenceRefuses()
    {
        // Precondition: in this collection's session the licence check refuses bureau access.
        Assert.False(LicenseClient.Bureau());
        var tools = AppIds.Select(ToolCatalog.Get).ToList();
        // At least one bureau tool must exist, or the filter check below would prove nothing.
        Assert.Contains(tools, t => t.Bureau);
        // Visible must return exactly the non-bureau tools, in the same order as the ribbon ids.
        Assert.Equal(tools.Where(t => !t.Bureau), ToolCatalog.Visible());
    }
}
