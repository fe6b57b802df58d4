using System.Windows;

namespace Drarazo.GstarCAD.Legacy
{
    /// <summary>Shows branded windows the way the host shows its own modal windows.</summary>
    internal static class BrandDialog
    {
        /// <summary>
        /// Blocks until the window closes. The host's modal call keeps the window above the CAD
        /// frame; null or false means cancelled.
        /// </summary>
        internal static bool? ShowModal(Window window)
        {
            return Gssoft.Gscad.ApplicationServices.Core.Application.ShowModalWindow(window);
        }

        /// <summary>A notice with a single OK button.</summary>
        internal static void Show(string title, string message)
        {
            BrandMessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.None);
        }
    }
}
