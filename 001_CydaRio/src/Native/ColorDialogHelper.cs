using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace CydaRio.Native
{
    /// <summary>
    /// Shows the standard Windows colour dialog for a WPF window.
    /// </summary>
    public static class ColorDialogHelper
    {
        /// <summary>
        /// Starts from hexColor (black when it can't be read) and returns the chosen colour as
        /// "#RRGGBB", or null when the dialog is cancelled.
        /// </summary>
        public static string? Show(Window owner, string hexColor)
        {
            Color current = Colors.Black;
            try
            {
                current = (Color)ColorConverter.ConvertFromString(hexColor);
            }
            catch { }

            using var dialog = new System.Windows.Forms.ColorDialog
            {
                Color = System.Drawing.Color.FromArgb(current.R, current.G, current.B),
                FullOpen = true
            };

            // The WPF window is wrapped by its handle so that the dialog is modal to it.
            var ownerWindow = new System.Windows.Forms.NativeWindow();
            ownerWindow.AssignHandle(new WindowInteropHelper(owner).Handle);
            try
            {
                if (dialog.ShowDialog(ownerWindow) != System.Windows.Forms.DialogResult.OK) return null;
            }
            finally
            {
                ownerWindow.ReleaseHandle();
            }

            return $"#{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}";
        }
    }
}
