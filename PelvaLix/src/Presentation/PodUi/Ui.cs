using System;
using System.Windows.Media;
using System.Windows.Threading;

namespace PelvaLix.Presentation.PodUi
{
    /// <summary>Мелочи WPF: замороженные кисти и «дать окну перерисоваться».</summary>
    internal static class Ui
    {
        public static SolidColorBrush Brush(byte r, byte g, byte b) => Argb(255, r, g, b);

        public static SolidColorBrush Argb(byte a, byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Во время долгой выгрузки в потоке окна: пропускает накопившуюся отрисовку, чтобы строка
        /// статуса успела показаться.
        /// </summary>
        public static void Pump() =>
            Dispatcher.CurrentDispatcher.Invoke(DispatcherPriority.Background, new Action(() => { }));
    }
}
