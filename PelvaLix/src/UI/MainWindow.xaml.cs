/*
 * Shows the tools that the catalog lists as visible, as clickable cards grouped under headings,
 * and records the card the user clicks in Selected before closing. The cards are built in code at
 * construction, one uniform grid per group. A footer line shows the current license account, and
 * the account dialog can be opened from here. If access is lost after that dialog, or the user
 * presses Escape or the close button, the window closes with Selected still unset.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelvaLix.Commands;
using PelvaLix.Licensing;

namespace PelvaLix.UI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Ink colours headings and card titles, and Gray colours the smaller tip text.
        /// </summary>
        private static readonly Brush Ink = new SolidColorBrush(Color.FromRgb(29, 29, 31));
        private static readonly Brush Gray = new SolidColorBrush(Color.FromRgb(110, 110, 115));
        private static readonly Brush Light = new SolidColorBrush(Color.FromRgb(245, 245, 247));

        /// <summary>
        /// This stays null unless a card is clicked.
        /// </summary>
        internal Tool Selected { get; private set; }

        public MainWindow()
        {
            InitializeComponent();
            LogoImage.Source = ImageHelper.LogoOnDark();
            Icon = ImageHelper.Load("icon32.png");
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            VersionText.Text = "v" + v.Major + "." + v.Minor;
            KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Escape) Close(); };
            BuildGroups();
            ShowAccount();
        }

        private void BuildGroups()
        {
            // GroupBy keeps groups in order of first appearance, and keeps tools in catalog order
            // within each group.
            foreach (var g in ToolCatalog.Visible().GroupBy(t => t.Group))
            {
                Groups.Children.Add(new TextBlock
                {
                    Text = g.Key, FontSize = 16, FontWeight = FontWeights.SemiBold,
                    Foreground = Ink, Margin = new Thickness(6, 12, 0, 4)
                });
                // Four equal-width columns filled row by row, so a group of six tools takes two
                // rows.
                var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 4 };
                foreach (var t in g) grid.Children.Add(CreateCard(t));
                Groups.Children.Add(grid);
            }
        }

        private Button CreateCard(Tool tool)
        {
            var icon = new Border
            {
                Width = 36, Height = 36, VerticalAlignment = VerticalAlignment.Top,
                Child = new Image
                {
                    Source = ImageHelper.Load("Icons." + tool.Icon + "_light32.png"),
                    Width = 32, Height = 32, SnapsToDevicePixels = true
                }
            };
            // High-quality scaling keeps the 32px icon smooth when display scaling resizes it.
            RenderOptions.SetBitmapScalingMode(icon.Child, BitmapScalingMode.HighQuality);

            var text = new StackPanel { Margin = new Thickness(12, 0, 0, 0) };
            text.Children.Add(new TextBlock
            {
                Text = tool.Title, FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = Ink, TextWrapping = TextWrapping.Wrap
            });
            // MaxHeight 45 at LineHeight 15 allows three lines before the ellipsis; the full tip
            // remains in the button ToolTip.
            text.Children.Add(new TextBlock
            {
                Text = tool.Tip, FontSize = 11, LineHeight = 15, TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis, MaxHeight = 45,
                Foreground = Gray, Margin = new Thickness(0, 3, 0, 0)
            });

            var panel = new DockPanel();
            // With the icon docked left, the text panel, as the last child, fills the remaining
            // width.
            DockPanel.SetDock(icon, Dock.Left);
            panel.Children.Add(icon);
            panel.Children.Add(text);

            var btn = new Button { Content = panel, Style = (Style)FindResource("CardStyle"), ToolTip = tool.Tip };
            // Selected is assigned before Close so it is already set when the window finishes
            // closing.
            btn.Click += (s, e) => { Selected = tool; Close(); };
            return btn;
        }

        private void ShowAccount()
        {
            var p = LicenseClient.Current;
            // With a current license this reads like "email · status"; otherwise it falls back to
            // the last email used, or empty.
            AccountText.Text = p != null ? p.Email + " · " + p.Status : (LicenseClient.LastEmail ?? "");
        }

        private void Account_Click(object sender, RoutedEventArgs e)
        {
            new AccountWindow { Owner = this }.ShowDialog();
            ShowAccount();
            // Refresh first so the footer reflects changes made in the dialog, then close if
            // access was lost.
            if (!LicenseClient.HasAccess()) Close();
        }

        private void Hero_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        { if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove(); }

        private void Close_Click(object sender, RoutedEventArgs e) { Close(); }
    }
}
