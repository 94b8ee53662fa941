/*
 * Builds a WPF window that lists presentation features as clickable cards, grouped under section
 * headings, above a bottom bar that shows and changes the output folder. The constructor pulls the
 * visible features from Presentation.Hub and keeps only those whose Section matches one of
 * Hub.Sections, in that order, wrapping each feature in a Card. Clicking a card stores the feature
 * in Chosen and closes the window, so the caller reads Chosen after the window closes. The folder
 * bar reads and writes Presentation.Kit.CustomRoot through the type rather than an instance, so a
 * change made here is visible wherever Kit is read.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace PelvaLix.UI
{
    // Titled window with hub cards grouped by presentation section.
    internal sealed class PresentationWindow : Window
    {
        /// <summary>
        /// Colours come from PrivavexForm; Accent is used both for the «бюро» badge and for a
        /// card's border while hovered.
        /// </summary>
        private static readonly Brush Ink = PrivavexForm.Ink, Gray = PrivavexForm.Gray, Light = PrivavexForm.Light, Line = PrivavexForm.Line,
            Accent = PrivavexForm.Hex("B08D57");            // «бюро» badge tone

        /// <summary>
        /// Stays at its default unless a card is clicked, so closing by Escape or the title bar
        /// leaves it unset.
        /// </summary>
        public Presentation.Feature Chosen { get; private set; }

        // Bare open (no document attached).
        public PresentationWindow(string project) : this(project, null) { }

        // With a document: results land on «Подача ·» sheets in the project; files go to disk
        // in the folder chosen below.
        public PresentationWindow(string project, Autodesk.Revit.DB.Document doc)
        {
            Title = "PelvaLix · Подача";
            // Height is the smaller of 860 and the work area minus 40; for example, a 768-high
            // work area gives 728.
            Width = 1120; var workArea = SystemParameters.WorkArea; Height = Math.Min(860, workArea.Height - 40); MinWidth = 760; MinHeight = 520;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = Light;
            FontFamily = new FontFamily("SF Pro Display, Inter, Segoe UI Variable Display, Segoe UI");
            FontSize = 13;
            Icon = ImageHelper.Load("icon32.png");
            KeyDown += (s, e) => { if (e.Key == Key.Escape) Close(); };

            var head = new StackPanel();
            head.Children.Add(new TextBlock { Text = "PELVALIX · МАСТЕРСКАЯ ПОДАЧИ", FontSize = 11, Foreground = PrivavexForm.Gray2 });
            var titleRow = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
            var logo = new Image { Source = ImageHelper.LogoOnDark(), Height = 30, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(logo, Dock.Right);
            titleRow.Children.Add(logo);
            titleRow.Children.Add(new TextBlock { Text = "Подача", FontSize = 34, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White });
            head.Children.Add(titleRow);
            head.Children.Add(new TextBlock { Text = "Всё для защиты и презентации проекта в одном месте: планшеты, схемы, серии видов, макет, коллаж, слайды. Проект: "
                + (string.IsNullOrWhiteSpace(project) ? "—" : project) + ".", FontSize = 13, Foreground = PrivavexForm.Gray2, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });
            var hero = new Border { Background = Brushes.Black, Padding = new Thickness(32, 20, 32, 24), Child = head };

            var body = new StackPanel { Margin = new Thickness(26, 10, 26, 26) };
            // Fetched once, so features that become visible later appear only when a new window is
            // built.
            var all = Presentation.Hub.Visible();
            foreach (var section in Presentation.Hub.Sections)
            {
                // A feature whose Section is not listed in Hub.Sections is never shown, and a
                // section with no matching features gets no heading.
                var group = all.Where(f => f.Section == section).ToList();
                if (group.Count == 0) continue;
                body.Children.Add(new TextBlock { Text = section.ToUpperInvariant(), FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = Gray, Margin = new Thickness(6, 22, 0, 8) });
                var wrap = new WrapPanel();
                foreach (var f in group) wrap.Children.Add(Card(f));
                body.Children.Add(wrap);
            }
            // This message appears only when no feature is visible at all, not when a single
            // section is empty.
            if (all.Count == 0)
                body.Children.Add(new TextBlock { Text = "Функции подачи появятся после обновления плагина.", Foreground = Gray, Margin = new Thickness(6, 20, 0, 0) });

            // Output-folder bar: default «рядом с проектом»; «Изменить папку…» re-points
            // it; «Открыть» reveals the folder in Explorer.
            var folderText = new TextBlock { Foreground = Gray, FontSize = 12, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
            // Re-reads OutRoot(doc) on every call, so the label follows CustomRoot after each
            // change; the suffix tells whether a custom folder is set.
            Action refresh = () =>
            {
                var root = Presentation.Kit.OutRoot(doc);
                folderText.Text = "Результаты подачи — на листах «Подача · …» в самом проекте. "
                    + "Файлы (DXF для лазера, отчёты и то, что вы отметите «сохранить в папку»): "
                    + root + (Presentation.Kit.CustomRoot == null ? "  · рядом с проектом" : "  · своя папка") + ".";
            };
            refresh();
            Button Link(string text, Action click) => LinkButton(text, click);

            var changeFolder = Link("Изменить папку…", () =>
            {
                // Folder-pick idiom: a SaveFileDialog titled "select folder" with
                // OverwritePrompt off — the user opens folder + clicks Save.
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Откройте папку для файлов подачи и нажмите «Сохранить»",
                    FileName = "Папка выбрана", CheckPathExists = true, OverwritePrompt = false,
                };
                // Any exception while working out the start folder is swallowed, and the dialog
                // then opens at its own default location.
                try
                {
                    // Seed the custom folder (or the default location's parent).
                    var seed = Presentation.Kit.CustomRoot ?? Path.GetDirectoryName(Presentation.Kit.OutRoot(doc));
                    // A seed that does not exist, or is null, is skipped rather than passed to the
                    // dialog.
                    if (Directory.Exists(seed)) dlg.InitialDirectory = seed;
                }
                catch { }
                if (dlg.ShowDialog(this) == true)
                {
                    // Only the folder is kept; the placeholder file name the user confirmed is
                    // discarded.
                    Presentation.Kit.CustomRoot = Path.GetDirectoryName(dlg.FileName);
                    refresh();
                }
            });
            var resetFolder = Link("Рядом с проектом", () =>
            {
                // Clearing CustomRoot returns OutRoot to its default, which refresh labels «рядом
                // с проектом».
                Presentation.Kit.CustomRoot = null;
                refresh();
            });
            var openFolder = Link("Открыть", () =>
            {
                var root = Presentation.Kit.OutRoot(doc);
                // The folder is created first so there is something to open before anything has
                // been written; a failure here is ignored and OpenFolder is still called.
                try { Directory.CreateDirectory(root); } catch { }
                Presentation.Kit.OpenFolder(root);
            });
            var bar = new DockPanel { Margin = new Thickness(32, 4, 32, 14) };
            // Each button docks right into the space left by the one before it, so openFolder ends
            // up rightmost and the row reads folderText, «Изменить папку…», «Рядом с проектом»,
            // «Открыть».
            foreach (var b in new[] { openFolder, resetFolder, changeFolder })
            { DockPanel.SetDock(b, Dock.Right); bar.Children.Add(b); }
            // Added last, the text takes whatever width the buttons leave, because a DockPanel
            // fills its remaining space with its last child.
            bar.Children.Add(folderText);

            // Root panel: hero on top, folder bar pinned at the bottom, cards scroll between.
            var layout = new DockPanel();
            DockPanel.SetDock(hero, Dock.Top);
            DockPanel.SetDock(bar, Dock.Bottom);
            layout.Children.Add(hero);
            layout.Children.Add(bar);
            // As the last child, the scroller fills the space between hero and bar, so only the
            // cards scroll.
            layout.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = layout;
        }

        /// <summary>
        /// Builds one card: a round glyph on the left and, beside it, the title, an optional «бюро»
        /// badge and the tagline; it also wires the hover and click handlers.
        /// </summary>
        private FrameworkElement Card(Presentation.Feature f)
        {
            var glyph = new Border
            {
                Width = 44, Height = 44, CornerRadius = new CornerRadius(22), Background = Ink,
                Child = new TextBlock
                {
                    Text = f.Glyph ?? "•", Foreground = Brushes.White, FontSize = 17,
                    FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                }
            };
            var text = new StackPanel { Margin = new Thickness(14, 0, 0, 0) };
            var titleLine = new StackPanel { Orientation = Orientation.Horizontal };
            // MaxWidth keeps a long title wrapping inside the 336-wide card, leaving room for the
            // badge.
            titleLine.Children.Add(new TextBlock { Text = f.Title, FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Ink, TextWrapping = TextWrapping.Wrap, MaxWidth = 230 });
            if (f.Bureau)
                titleLine.Children.Add(new Border
                {
                    Background = Accent, CornerRadius = new CornerRadius(6), Padding = new Thickness(6, 1, 6, 1), Margin = new Thickness(8, 2, 0, 0), VerticalAlignment = VerticalAlignment.Top,
                    Child = new TextBlock { Text = "бюро", Foreground = Brushes.White, FontSize = 10 }
                });
            text.Children.Add(titleLine);
            // The tagline is also set as the card's tooltip below, so text that wraps out of view
            // can still be read.
            text.Children.Add(new TextBlock { Text = f.Tagline, FontSize = 12.5, Foreground = Gray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0), MaxWidth = 250 });

            var inner = new DockPanel();
            DockPanel.SetDock(glyph, Dock.Left);
            // Pins the circle to the top, so it stays level with the title when the tagline runs
            // to several lines.
            glyph.VerticalAlignment = VerticalAlignment.Top;
            inner.Children.Add(glyph);
            inner.Children.Add(text);

            var card = new Border
            {
                Width = 336, MinHeight = 104, Margin = new Thickness(6), Padding = new Thickness(16, 16, 16, 14),
                Background = Brushes.White, CornerRadius = new CornerRadius(14), BorderBrush = Line, BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand, Child = inner, ToolTip = f.Tagline
            };
            // Hover swaps in the accent border and a soft shadow; MouseLeave restores the Line
            // border and removes the effect.
            card.MouseEnter += (s, e) => { card.BorderBrush = Accent; card.Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 2, Opacity = 0.16 }; };
            card.MouseLeave += (s, e) => { card.BorderBrush = Line; card.Effect = null; };
            // Chosen is set before Close, so it already holds the feature by the time the window
            // shuts.
            card.MouseLeftButtonUp += (s, e) => { Chosen = f; Close(); };
            return card;
        }

        // Shared compact footer link button.
        internal static Button LinkButton(string text, Action click)
        {
            var b = new Button { Content = text, Margin = new Thickness(12, 0, 0, 0), Padding = new Thickness(10, 4, 10, 4),
                Background = Brushes.White, BorderBrush = Line, Foreground = Ink, Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center };
            // The handler drops the sender and event args and calls the supplied action only.
            b.Click += (s, e) => click();
            return b;
        }
    }
}
