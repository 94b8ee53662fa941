using System.Windows.Interop;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelvaLix.Licensing;
using PelvaLix.Tools;
using PelvaLix.UI;

namespace PelvaLix.Commands;

/// <summary>Что делает кнопка «Переименовать»: одно и то же значение уходит в инструмент и в команду.</summary>
public enum RenameAction { AddSpaces }

/// <summary>
/// Общая основа команд ленты: проверка доступа, затем инструмент с UIApplication. Транзакций
/// команда не открывает (TransactionMode.Manual): каждый инструмент открывает свою.
/// </summary>
public abstract class PrivavexCommand : IExternalCommand
{
    readonly Action<UIApplication> _tool;

    protected PrivavexCommand(Action<UIApplication> tool) { _tool = tool; }

    protected PrivavexCommand(Action<UIApplication> tool, RenameAction action) : this(tool) { Action = action; }

    public RenameAction? Action { get; }

    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        // Нет доступа — окно аккаунта (вход, код), затем проверяем ещё раз.
        if (!Gate(data.Application)) return Result.Cancelled;
        try
        {
            _tool(data.Application);
            return Result.Succeeded;
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }   // Esc
        catch (Exception ex)
        {
            RevitHelpers.Report(ex.Message);
            return Result.Failed;
        }
    }

    internal static bool Gate(UIApplication app)
    {
        if (LicenseClient.HasAccess()) return true;
        Show(new AccountWindow(), app);
        return LicenseClient.HasAccess();
    }

    internal static bool? Show(System.Windows.Window window, UIApplication app)
    {
        try { new WindowInteropHelper(window).Owner = app.MainWindowHandle; } catch { }
        return window.ShowDialog();
    }
}

/// <summary>Главное окно: выбранный в нём инструмент запускается своей командой по имени.</summary>
[Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
public class OpenPrivavexCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        if (!PrivavexCommand.Gate(data.Application)) return Result.Cancelled;
        var window = new MainWindow();
        PrivavexCommand.Show(window, data.Application);
        if (window.Selected == null) return Result.Cancelled;
        var type = typeof(OpenPrivavexCommand).Assembly.GetType("PelvaLix.Commands." + window.Selected.Id + "Command", true);
        return ((IExternalCommand)Activator.CreateInstance(type)).Execute(data, ref message, elements);
    }
}

/// <summary>Аккаунт без проверки доступа: через него доступ и получают.</summary>
[Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
public class AccountCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        PrivavexCommand.Show(new AccountWindow(), data.Application);
        return Result.Succeeded;
    }
}
