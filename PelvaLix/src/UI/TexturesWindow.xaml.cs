/*
 * Lets the user pick a photo, preview it, name it and set its width in millimetres, then returns
 * the result as a TextureRequest. Preview_Click keeps _imagePath only for an image that actually
 * decoded. Apply_Click requires that path and a positive width, while Remove_Click skips both
 * checks. Only these two buttons set Request, and each one then closes the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using PelvaLix.Tools;

namespace PelvaLix.UI
{
    public partial class TexturesWindow : Window
    {
        /// <summary>What to do on OK: build a textured material, or unload the current one.</summary>
        public TextureRequest Request { get; private set; }

        /// <summary>
        /// Null until a picked file decodes for the preview, and reset to null when decoding fails.
        /// </summary>
        private string _imagePath;

        public TexturesWindow()
        {
            InitializeComponent();
            KeyDown += (s, e) => { if (e.Key == Key.Escape) Close(); };
        }

        private void Preview_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Фото для поверхности",
                Filter = "Изображения|*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff|Все файлы|*.*"
            };
            if (dialog.ShowDialog(this) != true) return;

            // Set before decoding so the Uri can be built from it. The catch block clears it again
            // if decoding fails.
            _imagePath = dialog.FileName;
            try
            {
                // Decode down to the preview pixel width so a big photo opens instantly and
                // does not hold its full resolution in memory.
                var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(_imagePath);
                // OnLoad reads the whole file during EndInit, so a bad file throws inside this try
                // and the file is not held open afterwards.
                bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bitmap.DecodePixelWidth = 600;
                bitmap.EndInit();
                PreviewImage.Source = bitmap;
                PreviewHint.Visibility = Visibility.Collapsed;
            }
            catch
            {
                StatusText.Text = "Не удалось открыть это изображение.";
                _imagePath = null;
                return;
            }

            // A name the user already typed is kept. Otherwise the file name without its extension
            // is used, so oak.jpg gives oak.
            if (string.IsNullOrWhiteSpace(NameBox.Text))
                NameBox.Text = System.IO.Path.GetFileNameWithoutExtension(_imagePath);
            // A single space clears any earlier error message.
            StatusText.Text = " ";
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            if (_imagePath == null)
            {
                StatusText.Text = "Сначала выберите фото.";
                return;
            }

            // Parses commas the same way as the pattern window, but any positive width is accepted
            // and the value is not rounded.
            if (!double.TryParse(SizeBox.Text.Replace(',', '.').Trim(),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var size)
                || size <= 0)
            {
                StatusText.Text = "Ширина фото — число в миллиметрах, например 1000.";
                return;
            }

            Request = new TextureRequest
            {
                ImagePath = _imagePath,
                Name = string.IsNullOrWhiteSpace(NameBox.Text)
                    ? System.IO.Path.GetFileNameWithoutExtension(_imagePath)
                    : NameBox.Text.Trim(),
                SizeMm = size
            };
            Close();
        }

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            // Only Remove is set, and the path, name and size stay at their defaults, so unloading
            // needs no photo.
            Request = new TextureRequest { Remove = true };
            Close();
        }

        private void Header_MouseDown(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
