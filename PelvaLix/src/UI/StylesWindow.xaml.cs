/*
 * Builds a dialog that lists one card per graphic-style preset and lets the user apply or reset
 * each preset in the open Revit session. The constructor fills the card list from
 * StylePresets.All(), and each card's buttons pass the stored UIApplication and their own preset
 * to StyleApplier. Every result or error ends up as text in StatusText through Run. The window
 * closes on Escape or the close button, and it can be dragged by its header.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PelvaLix.Styles;
using Autodesk.Revit.UI;

namespace PelvaLix.UI
{
    /// <summary>
    /// Card-style dialog for one-click graphic styles.
    /// </summary>
    public partial class StylesWindow : Window
    {
        /// <summary>
        /// Set once in the constructor and handed to every Apply and Reset call made from any card.
        /// </summary>
        private readonly UIApplication _uiapp;

        public StylesWindow(UIApplication uiapp)
        {
            // This must run first, because it assigns StylesList and StatusText and loads the pill
            // styles that CreateStyleCard looks up. Without it those fields are still null when
            // the loop below runs.
            InitializeComponent();
            _uiapp = uiapp;
            // The handler is attached to the window, so Escape closes it only while focus is
            // somewhere inside this window.
            KeyDown += (s, e) => { if (e.Key == Key.Escape) Close(); };

            // Cards appear in the order that All() yields the presets. An empty sequence leaves
            // the list blank without any error.
            foreach (var style in StylePresets.All())
                StylesList.Children.Add(CreateStyleCard(style));
        }

        /// <summary>
        /// One card per preset: colour dots, name, description, and Apply/Reset buttons bound to
        /// that preset.
        /// </summary>
        private Border CreateStyleCard(GraphicStyle style)
        {
            var swatches = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 16)
            };
            // The corner radius of 13 is half of the 26-pixel size, which turns each dot into a
            // circle. A preset with no swatches still gets an empty row with its 16-pixel bottom
            // gap.
            foreach (var color in style.Swatches)
            {
                var dot = new Border
                {
                    Width = 26,
                    Height = 26,
                    CornerRadius = new CornerRadius(13),
                    Margin = new Thickness(0, 0, 6, 0),
                    Background = new SolidColorBrush(ToWpf(color)),
                    BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(229, 229, 234)),
                    BorderThickness = new Thickness(1)
                };
                swatches.Children.Add(dot);
            }

            var name = new TextBlock
            {
                Text = style.Name,
                FontSize = 18,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(29, 29, 31))
            };

            var description = new TextBlock
            {
                Text = style.Description,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(110, 110, 115)),
                Margin = new Thickness(0, 4, 0, 16)
            };

            var applyBtn = new Button
            {
                Content = "Применить",
                Style = (Style)FindResource("PrimaryPill")
            };
            var resetBtn = new Button
            {
                Content = "Сбросить",
                Style = (Style)FindResource("SecondaryPill"),
                Margin = new Thickness(10, 0, 0, 0)
            };

            // The lambdas capture this card's style, so each card's buttons act on their own
            // preset only.
            applyBtn.Click += (s, e) => Run(() => StyleApplier.Apply(_uiapp, style));
            resetBtn.Click += (s, e) => Run(() => StyleApplier.Reset(_uiapp, style));

            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            buttons.Children.Add(applyBtn);
            buttons.Children.Add(resetBtn);

            var cardStack = new StackPanel();
            cardStack.Children.Add(swatches);
            cardStack.Children.Add(name);
            cardStack.Children.Add(description);
            cardStack.Children.Add(buttons);

            // The white rounded border is the card itself; its 6-pixel margin spaces the cards
            // apart inside StylesList.
            return new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(22),
                Padding = new Thickness(20, 18, 20, 18),
                Margin = new Thickness(6),
                Child = cardStack
            };
        }

        /// <summary>
        /// Shows whatever message the action returns; any exception becomes an "Ошибка:" status
        /// line instead of escaping the click handler, and the window stays open.
        /// </summary>
        private void Run(Func<string> action)
        {
            try
            {
                // The action runs synchronously on the UI thread, and its returned message
                // replaces any earlier status.
                StatusText.Text = action();
            }
            catch (Exception ex)
            {
                // Only the exception message is shown, not its type or stack trace.
                StatusText.Text = "Ошибка: " + ex.Message;
            }
        }

        /// <summary>
        /// Revit colour channels map one-to-one onto WPF RGB; alpha is always fully opaque.
        /// </summary>
        private static System.Windows.Media.Color ToWpf(global::Autodesk.Revit.DB.Color c)
            => System.Windows.Media.Color.FromRgb(c.Red, c.Green, c.Blue);

        private void Header_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove only works while a mouse button is held down, so it is called on press
            // events only.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        /// <summary>
        /// Closes the window the same way the Escape shortcut does.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
