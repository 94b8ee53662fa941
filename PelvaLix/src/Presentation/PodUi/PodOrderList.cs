/*
 * Shows a bordered, scrollable list of checkable rows that the user reorders with up and down
 * arrows, then reads back as the Tags of the checked rows in their current order. The incoming
 * items are copied into a private list, and each checkbox writes straight into its PodOrderItem,
 * so check marks follow their rows through every move. Each move swaps two entries and rebuilds
 * all rows through Fill, which also disables the arrows at both ends.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PelvaLix.UI;

namespace PelvaLix.Presentation.PodUi
{
    /// <summary>Строка списка слайдов: подпись, вид записи, отметка и сам объект.</summary>
    internal sealed class PodOrderItem
    {
        public string Text;
        public string Kind;
        public bool Checked;
        public object Tag;
    }

    /// <summary>Список с флажками, строки которого переставляются стрелками справа.</summary>
    internal sealed class PodOrderList : Border
    {
        readonly List<PodOrderItem> _items;
        readonly StackPanel _rows = new StackPanel { Margin = new Thickness(8, 6, 8, 6) };

        public PodOrderList(IList<PodOrderItem> items, double height)
        {
            // ToList copies the list, so reordering never changes the caller's collection, though
            // the PodOrderItem objects are shared and their Checked flags do change.
            _items = items.ToList();
            Background = PrivavexForm.Light;
            CornerRadius = new CornerRadius(10);
            Child = new ScrollViewer { Content = _rows, MaxHeight = height, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            Fill();
        }

        /// <summary>Объекты (Tag) отмеченных строк — в том порядке, в каком строки стоят сейчас.</summary>
        public IEnumerable<object> CheckedInOrder() => _items.Where(i => i.Checked).Select(i => i.Tag).ToList();

        void Fill()
        {
            _rows.Children.Clear();
            for (int i = 0; i < _items.Count; i++)
            {
                var item = _items[i];
                // A per-iteration copy of i, so each arrow lambda captures its own row index;
                // capturing i itself would give every button the value left after the loop.
                int at = i;
                var check = new CheckBox
                {
                    IsChecked = item.Checked, VerticalAlignment = VerticalAlignment.Center, Foreground = PrivavexForm.Ink,
                    Content = new TextBlock { Text = item.Text, TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 12 }
                };
                check.Checked += (s, e) => item.Checked = true;
                check.Unchecked += (s, e) => item.Checked = false;

                var kind = new TextBlock { Text = item.Kind, FontSize = 11, Foreground = PrivavexForm.Gray, Width = 80, VerticalAlignment = VerticalAlignment.Center };
                // The first row's up arrow and the last row's down arrow are disabled; with a
                // single item both are.
                var up = Arrow("▲", at > 0, () => Move(at, -1));
                var down = Arrow("▼", at < _items.Count - 1, () => Move(at, 1));

                // Elements docked Right are added as down, up, kind so they line up from the right
                // edge, and the checkbox added last fills the remaining width.
                var row = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
                DockPanel.SetDock(down, Dock.Right);
                DockPanel.SetDock(up, Dock.Right);
                DockPanel.SetDock(kind, Dock.Right);
                row.Children.Add(down);
                row.Children.Add(up);
                row.Children.Add(kind);
                row.Children.Add(check);
                _rows.Children.Add(row);
            }
        }

        Button Arrow(string glyph, bool enabled, System.Action click)
        {
            var b = new Button
            {
                Content = glyph, IsEnabled = enabled, Width = 24, Height = 22, Margin = new Thickness(2, 0, 0, 0), FontSize = 10,
                Background = System.Windows.Media.Brushes.White, BorderBrush = PrivavexForm.Line, Foreground = PrivavexForm.Ink
            };
            b.Click += (s, e) => click();
            return b;
        }

        // Меняет строку с соседней и перерисовывает список.
        void Move(int i, int step)
        {
            // A target outside the list is ignored, so Move(0, -1) on the first row does nothing.
            int j = i + step;
            if (j < 0 || j >= _items.Count) return;
            (_items[i], _items[j]) = (_items[j], _items[i]);
            Fill();
        }
    }
}
