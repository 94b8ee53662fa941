/*
 * Two classes let a window drive an exploded view without blocking the view. ExplodeWindowHost
 * builds the window, and each control writes settings into the ExplodeSession or hands work to
 * ExplodeHandler, then raises the ExternalEvent. When that event fires, ExplodeHandler.Execute
 * runs the session calls in Revit's API context. Discrete actions wait in a queue, while slider
 * moves only overwrite a single pending value. Execute drains the whole queue first and then
 * applies the latest slider value once. Closing the window calls ExplodeTool.Closed and disposes
 * the event.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelvaLix.UI;

namespace PelvaLix.Tools
{
    /// <summary>
    /// Execute is called by Revit through the external event, while Enqueue and SetK are called
    /// from the window's event handlers.
    /// </summary>
    internal sealed class ExplodeHandler : IExternalEventHandler
    {
        /// <summary>
        /// Guards both _actions and _k, which window handlers write and Execute reads and clears.
        /// </summary>
        private readonly object _lock = new object();
        private readonly Queue<Action<UIApplication>> _actions = new Queue<Action<UIApplication>>();
        /// <summary>
        /// The spread factor waiting to be applied, or null when the slider has not moved since the
        /// last Execute.
        /// </summary>
        private double? _k;

        /// <summary>
        /// Both are assigned by ExplodeWindowHost and always invoked with ?., so a handler with
        /// nothing assigned just skips them.
        /// </summary>
        public Action<string> Report;
        public Action<double> ApplyK;

        public void Enqueue(Action<UIApplication> a)
        {
            lock (_lock) _actions.Enqueue(a);
        }

        // Ползунок шлёт много значений — применяется только последнее.
        public void SetK(double k)
        {
            lock (_lock) _k = k;
        }

        /// <summary>
        /// Each action is dequeued under its own short lock and run outside it, so an action
        /// enqueued while another runs is still handled in the same pass. A failing action is
        /// reported, and the loop goes on with the rest. The slider value comes last: if moves to
        /// 0.3, 0.45 and 0.6 arrive before Revit calls Execute, ApplyK runs once with 0.6, after
        /// any queued rebuild.
        /// </summary>
        public void Execute(UIApplication app)
        {
            while (true)
            {
                Action<UIApplication> next;
                lock (_lock)
                {
                    if (_actions.Count == 0) break;
                    next = _actions.Dequeue();
                }
                try { next(app); }
                catch (Exception e) { Report?.Invoke("Не получилось: " + e.Message); }
            }

            double? k;
            // The value is read and cleared in one step, so a SetK that comes later stays pending
            // for the next raise instead of being wiped.
            lock (_lock) { k = _k; _k = null; }
            if (k.HasValue)
            {
                try { ApplyK?.Invoke(k.Value); }
                catch (Exception e) { Report?.Invoke("Не получилось: " + e.Message); }
            }
        }

        public string GetName() => "Privavex: взрыв-схема";
    }

    // Окно взрыв-схемы: рабочее, модальное не блокируется — можно вращать вид.
    internal sealed class ExplodeWindowHost
    {
        public readonly PrivavexForm Form;
        /// <summary>
        /// Maps the slider's 0–100 percent onto the factor: 100 % gives 1.5 and 50 % gives 0.75.
        /// </summary>
        private const double MaxK = 1.5; // 150% — уже очень широко, дальше всё ляжет на плоскость

        /// <summary>
        /// The constructor builds the controls, connects them to the handler and session, and ends
        /// by queuing the first rebuild.
        /// </summary>
        public ExplodeWindowHost(
            UIApplication uiapp, ExplodeSession s, ExplodeHandler handler, ExternalEvent ev, int count)
        {
            Form = new PrivavexForm(
                "Виды",
                "Взрыв-схема",
                "Деталей: " + count + ". Двигайте ползунок — модель разлетается в виде «" +
                s.View.Name + "». Сама модель не меняется.",
                width: 500);

            // Прикрепляемся к Revit, иначе окно уезжает на второй монитор
            new System.Windows.Interop.WindowInteropHelper(Form).Owner = uiapp.MainWindowHandle;
            // Puts the window 540 px in from the right edge of the work area and 120 px below its
            // top.
            Form.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
            Form.Left = System.Windows.SystemParameters.WorkArea.Right - 540;
            Form.Top = System.Windows.SystemParameters.WorkArea.Top + 120;

            var mode = Form.AddCombo("Как разносить", new[]
            {
                "Слоями: полы · мебель · стены · потолки · кровля",
                "Во все стороны (как сфера)",
                "По этажам",
            }, 0);
            var slider = Form.AddSlider("Разлёт", 0, 100, 0, v => Math.Round(v) + " %");
            var colors = Form.AddCheck("Раскрасить зоны (на листе появится легенда)", true);
            Form.AddNote("Вид можно вращать, пока окно открыто. Закрытие окна оставляет схему разнесённой.");

            // Dispatcher.Invoke lets Execute update the status text whatever thread it runs on.
            handler.Report = text => Form.Dispatcher.Invoke(() => Form.SetStatus(text));
            handler.ApplyK = k => s.Apply(k);

            // Index 1 gives Sphere and index 2 gives Levels; every other index, including 0, gives
            // Layers.
            ExplodeMode ModeOf() =>
                mode.SelectedIndex == 1 ? ExplodeMode.Sphere :
                mode.SelectedIndex == 2 ? ExplodeMode.Levels : ExplodeMode.Layers;

            // Copies the mode, factor and colouring into the session on the window's side. It then
            // queues a Rebuild whose message adds the resulting zone count to the given text.
            void Prepare(string done)
            {
                s.Mode = ModeOf();
                // For example, a slider at 40 gives 40 / 100 × 1.5 = 0.6.
                s.K = slider.Value / 100.0 * MaxK;
                s.Colored = colors.IsChecked == true;
                handler.Enqueue(app =>
                {
                    s.Rebuild();
                    handler.Report?.Invoke(done + " Зон: " + s.Zones.Count + ".");
                });
                ev.Raise();
            }

            mode.SelectionChanged += (o, e) => Prepare("Способ изменён.");
            // Slider moves go through SetK rather than the queue, so a fast drag becomes one Apply
            // per Execute.
            slider.ValueChanged += (o, e) =>
            {
                handler.SetK(e.NewValue / 100.0 * MaxK); ev.Raise();
            };
            // Ticking or unticking only queues SetColored, with no rebuild.
            colors.Checked += (o, e) => { handler.Enqueue(app => s.SetColored(true)); ev.Raise(); };
            colors.Unchecked += (o, e) => { handler.Enqueue(app => s.SetColored(false)); ev.Raise(); };

            Form.AddPrimary("Поставить на лист", () =>
            {
                handler.Enqueue(app =>
                {
                    // When ToSheet returns null, the active view stays as it is and no message is
                    // shown.
                    var sheet = s.ToSheet();
                    if (sheet != null)
                    {
                        app.ActiveUIDocument.ActiveView = sheet;
                        handler.Report?.Invoke("Готово: лист «" + sheet.SheetNumber + " — " + sheet.Name + "».");
                    }
                });
                ev.Raise();
            });
            Form.AddSecondary("Собрать обратно", () =>
            {
                // Setting the slider to 0 also fires ValueChanged and so SetK(0). Execute
                // therefore runs the queued Reset and Rebuild first, then ApplyK(0).
                slider.Value = 0;
                handler.Enqueue(app => { s.Reset(); s.Rebuild(); handler.Report?.Invoke("Детали на своих местах."); });
                ev.Raise();
            });
            Form.AddSecondary("Закрыть", () => Form.Close());

            Form.Closed += (o, e) => { ExplodeTool.Closed(); ev.Dispose(); };

            Prepare("Готово, двигайте ползунок.");
        }
    }
}
