/*
 * Titles a window and shows it without blocking, owned by the main window so it stays above it and
 * closes with it.
 */
using System.Windows;

namespace ERP.Core.UserControls.ApplicationFunctionalities
{
    public static class WindowsManager
    {
        public static void OpenWindow(Window window, string title)
        {
            window.Title = title;
            window.Owner = Application.Current.MainWindow;
            window.Show();
        }
    }
}
