/*
 * Shows a settings dialog for the memo pad gadget: font, text and background colours, and height.
 * Empty incoming values fall back to the same defaults that reset uses. Font picks are written
 * straight to the public font properties. Colour picks stay in private fields and show in the
 * preview borders until OK publishes them. OK also publishes the height, but only after it passes
 * the range check, and then closes the dialog with DialogResult true.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CydaRio.Models;
using CydaRio.Native;

namespace CydaRio.Views
{
    public partial class MemoPadGadgetSettingsDialog : Window
    {
        public string InputFontColor { get; private set; } = "#000000";
        public string InputBackgroundColor { get; private set; } = "#FFFF80";
        public string InputHeight { get; private set; } = "140";
        public string InputFontFamily { get; private set; } = "Segoe UI";
        public string InputFontSize { get; private set; } = "14";

        /// <summary>
        /// Staged colour choices, kept apart from InputFontColor and InputBackgroundColor so that
        /// the public values change only when OK succeeds.
        /// </summary>
        private string _selectedFontColor = "#000000";
        private string _selectedBackgroundColor = "#FFFF80";

        public MemoPadGadgetSettingsDialog(string currentFontColor, string currentBackgroundColor, string currentHeight, string currentFontFamily, string currentFontSize)
        {
            InitializeComponent();

            _selectedFontColor = string.IsNullOrEmpty(currentFontColor) ? "#000000" : currentFontColor;
            _selectedBackgroundColor = string.IsNullOrEmpty(currentBackgroundColor) ? "#FFFF80" : currentBackgroundColor;
            InputHeight = string.IsNullOrEmpty(currentHeight) ? "140" : currentHeight;
            InputFontFamily = string.IsNullOrEmpty(currentFontFamily) ? "Segoe UI" : currentFontFamily;
            InputFontSize = string.IsNullOrEmpty(currentFontSize) ? "14" : currentFontSize;

            // Height is edited as free text and is only parsed and range-checked in
            // OkButton_Click.
            HeightTextBox.Text = InputHeight;
            UpdatePreview(FontColorPreview, _selectedFontColor);
            UpdatePreview(BackgroundColorPreview, _selectedBackgroundColor);
        }

        private void FontSelectButton_Click(object sender, RoutedEventArgs e)
        {
            // A failed parse leaves baseSize at 0, so the next line replaces it with 14; for
            // example "abc" opens the picker at size 14.
            _ = double.TryParse(InputFontSize, out double baseSize);
            if (baseSize <= 0) baseSize = 14;

            var res = FontDialogHelper.Show(this, InputFontFamily, baseSize);
            if (res != null)
            {
                InputFontFamily = res.FontFamily;
                // "0.##" drops trailing zeros and keeps at most two decimals, so 12.0 becomes "12"
                // and 10.333 becomes "10.33".
                InputFontSize = res.FontSize.ToString("0.##");
            }
        }

        private void FontColorButton_Click(object sender, RoutedEventArgs e)
        {
            var color = ColorDialogHelper.Show(this, _selectedFontColor);
            if (color != null)
            {
                _selectedFontColor = color;
                UpdatePreview(FontColorPreview, _selectedFontColor);
            }
        }

        private void BackgroundColorButton_Click(object sender, RoutedEventArgs e)
        {
            var color = ColorDialogHelper.Show(this, _selectedBackgroundColor);
            if (color != null)
            {
                _selectedBackgroundColor = color;
                UpdatePreview(BackgroundColorPreview, _selectedBackgroundColor);
            }
        }

        private void UpdatePreview(Border border, string hexColor)
        {
            try
            {
                // A colour string that ColorConverter cannot parse throws; the empty catch keeps
                // the border's previous background instead of failing.
                border.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hexColor));
            }
            catch { }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Both bounds are inclusive, so 50 and 1000 pass while 49.5 or non-numeric text keeps
            // the dialog open with a warning.
            if (!double.TryParse(HeightTextBox.Text, out double hVal) || hVal < 50 || hVal > 1000)
            {
                MessageBox.Show("高さは 50 ～ 1000 の範囲の数値を入力してください。", "入力エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            InputFontColor = _selectedFontColor;
            InputBackgroundColor = _selectedBackgroundColor;
            // The parsed value is stored rather than the raw text, so input like "140.0" is saved
            // as "140".
            InputHeight = hVal.ToString();
            DialogResult = true;
        }

        /// <summary>
        /// Falls back field by field, so an empty value in defaults still gets the same hard-coded
        /// fallback the constructor uses.
        /// </summary>
        private void ApplyDefaults(MemoPadSettings defaults)
        {
            _selectedFontColor = string.IsNullOrEmpty(defaults.FontColor) ? "#000000" : defaults.FontColor;
            _selectedBackgroundColor = string.IsNullOrEmpty(defaults.BackgroundColor) ? "#FFFF80" : defaults.BackgroundColor;
            UpdatePreview(FontColorPreview, _selectedFontColor);
            UpdatePreview(BackgroundColorPreview, _selectedBackgroundColor);

            InputFontFamily = string.IsNullOrEmpty(defaults.FontFamily) ? "Segoe UI" : defaults.FontFamily;
            InputFontSize = string.IsNullOrEmpty(defaults.FontSize) ? "14" : defaults.FontSize;
            // Only the text box is reset here; InputHeight takes this value later, when OK parses
            // it.
            HeightTextBox.Text = string.IsNullOrEmpty(defaults.Height) ? "140" : defaults.Height;
        }

        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            ApplyDefaults(new MemoPadSettings());
        }

        private void OpenDataFolderButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The folder sits under the application's base directory and is created first, so
                // opening it does not fail on a fresh install.
                string pluginDir = Path.Combine(AppContext.BaseDirectory, "Plugins", "MemoPad");
                if (!Directory.Exists(pluginDir))
                {
                    Directory.CreateDirectory(pluginDir);
                }

                // UseShellExecute with a directory path lets the shell open it in the default file
                // browser.
                Process.Start(new ProcessStartInfo
                {
                    FileName = pluginDir,
                    UseShellExecute = true,
                    Verb = "open"
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"フォルダを開けませんでした:\n{ex.Message}", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
