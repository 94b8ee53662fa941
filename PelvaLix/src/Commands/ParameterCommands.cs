/*
 * Declares Revit external commands for parameter work, view tagging, data transfer, hotkey
 * assignment, purging and element repair. Each class carries the manual transaction attribute and
 * has only a parameterless constructor that passes one static tool method to the PrivavexCommand
 * base. All behaviour therefore lives in the Tools classes named on each line.
 */
using Autodesk.Revit.Attributes;
using PelvaLix.Tools;
using Document = Autodesk.Revit.DB.Document;

namespace PelvaLix.Commands;

/// <summary>
/// FillParameter, SumParameter and CopyParameter are separate ParametersTools methods, and each
/// command binds exactly one.
/// </summary>
[Transaction(TransactionMode.Manual)] public class FillParameterCommand : PrivavexCommand { public FillParameterCommand() : base(ParametersTools.FillParameter) {} }
/// <summary>
/// CreateRoomParameters comes from ParametersTools, not RoomTools.
/// </summary>
[Transaction(TransactionMode.Manual)] public class RoomParamsCommand : PrivavexCommand { public RoomParamsCommand() : base(ParametersTools.CreateRoomParameters) {} }
/// <summary>
/// TagViewCommand sits with the parameter commands but runs ViewsTools.TagView.
/// </summary>
[Transaction(TransactionMode.Manual)] public class TagViewCommand : PrivavexCommand { public TagViewCommand() : base(ViewsTools.TagView) {} }
[Transaction(TransactionMode.Manual)] public class SumParameterCommand : PrivavexCommand { public SumParameterCommand() : base(ParametersTools.SumParameter) {} }
[Transaction(TransactionMode.Manual)] public class CopyParameterCommand : PrivavexCommand { public CopyParameterCommand() : base(ParametersTools.CopyParameter) {} }
/// <summary>
/// MirroredCommand's method is named SetMirroredValue, so search for that name, not the command's,
/// when tracing it.
/// </summary>
[Transaction(TransactionMode.Manual)] public class MirroredCommand      : PrivavexCommand { public MirroredCommand()      : base(ParametersTools.SetMirroredValue) {} }
/// <summary>
/// TransferCommand, HotkeysCommand and PurgeCommand each bind the only member of TransferTools,
/// HotkeyTools or PurgeTools that any command here uses.
/// </summary>
[Transaction(TransactionMode.Manual)] public class TransferCommand      : PrivavexCommand { public TransferCommand()      : base(TransferTools.Transfer)           {} }
[Transaction(TransactionMode.Manual)] public class HotkeysCommand       : PrivavexCommand { public HotkeysCommand()       : base(HotkeyTools.Assign)               {} }
[Transaction(TransactionMode.Manual)] public class PurgeCommand         : PrivavexCommand { public PurgeCommand()         : base(PurgeTools.Purge)                 {} }
// Duplicates and joins
[Transaction(TransactionMode.Manual)] public class DuplicatesCommand    : PrivavexCommand { public DuplicatesCommand()    : base(RepairTools.DeleteDuplicates)     {} }
[Transaction(TransactionMode.Manual)] public class JoinElementsCommand  : PrivavexCommand { public JoinElementsCommand()  : base(RepairTools.JoinElements)         {} }
/// <summary>
/// RotateElementsCommand also binds a RepairTools method, like the two commands under the
/// duplicates and joins heading above it.
/// </summary>
[Transaction(TransactionMode.Manual)] public class RotateElementsCommand : PrivavexCommand { public RotateElementsCommand() : base(RepairTools.RotateElements){} }
