/*
 * Ribbon commands of the graphics panel, each built on PrivavexCommand by handing its base
 * constructor a lambda over the UIApplication; the base Execute checks access first and turns an
 * Esc cancel or any exception into a Cancelled or reported Failed result. Three commands open a
 * modal window and run a tool only from its Request; the rest call a tool directly on the active
 * document.
 */
using Autodesk.Revit.Attributes;
using PelvaLix.Tools;
using PelvaLix.UI;

namespace PelvaLix.Commands;

/// <summary>
/// The «Графика» panel: the windows gather a request, the tool runs it after the window closes and
/// its answer is reported.
/// </summary>
[Transaction(TransactionMode.Manual)] public class StylesCommand : PrivavexCommand { public StylesCommand() : base(app => PrivavexCommand.Show(new StylesWindow(app), app)) {} }
/// <summary>
/// Show blocks until the window closes; a null Request leaves the tool unrun and nothing is
/// reported.
/// </summary>
[Transaction(TransactionMode.Manual)] public class ColorStyleCommand : PrivavexCommand { public ColorStyleCommand() : base(app => { var w = new ColorStyleWindow(); PrivavexCommand.Show(w, app); if (w.Request != null) RevitHelpers.Report(ColorStyleTool.Run(app, w.Request)); }) {} }
[Transaction(TransactionMode.Manual)] public class PatternsCommand : PrivavexCommand { public PatternsCommand() : base(app => { var w = new PatternsWindow(); PrivavexCommand.Show(w, app); if (w.Request != null) RevitHelpers.Report(PatternTool.Run(app, w.Request)); }) {} }
[Transaction(TransactionMode.Manual)] public class TexturesCommand : PrivavexCommand { public TexturesCommand() : base(app => { var w = new TexturesWindow(); PrivavexCommand.Show(w, app); if (w.Request != null) RevitHelpers.Report(TextureTool.Run(app, w.Request)); }) {} }
[Transaction(TransactionMode.Manual)] public class OverrideGraphicsCommand : PrivavexCommand { public OverrideGraphicsCommand() : base(app => GraphicsTools.OverrideGraphics(app.ActiveUIDocument)) {} }
[Transaction(TransactionMode.Manual)] public class ColorByCommand : PrivavexCommand { public ColorByCommand() : base(app => AnnotateTools.ColorByDialog(app.ActiveUIDocument)) {} }
[Transaction(TransactionMode.Manual)] public class ResetPaintCommand : PrivavexCommand { public ResetPaintCommand() : base(app => GraphicsTools.ResetPaint(app.ActiveUIDocument)) {} }
