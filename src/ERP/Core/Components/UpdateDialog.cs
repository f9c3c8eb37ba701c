/*
 * Asks the user on the WPF UI thread whether to install the version in info, returning true only
 * for Yes; Dispatcher.Invoke lets a background update check call it.
 */
using System.Deployment.Application;
using System.Windows;

namespace ERP.Core.Components
{
    public static class UpdateDialog
    {
        public static bool Show(UpdateCheckInfo info)
        {
            return Application.Current.Dispatcher.Invoke(() => MessageBox.Show(
                $"È disponibile la versione {info.AvailableVersion}. Installarla ora?",
                "Aggiornamento disponibile",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question)) == MessageBoxResult.Yes;
        }
    }
}
