// Stands in for MahApps.Metro, which the package registry here does not serve.
using System;
using System.Threading.Tasks;
using System.Windows;

namespace MahApps.Metro.Controls.Dialogs
{
    public enum MessageDialogStyle
    {
        Affirmative,
        AffirmativeAndNegative
    }

    public enum MessageDialogResult
    {
        Negative,
        Affirmative
    }

    public class MetroDialogSettings
    {
        public string AffirmativeButtonText { get; set; }
        public string NegativeButtonText { get; set; }
        public MessageDialogResult DialogResultOnCancel { get; set; }
    }

    public static class DialogManager
    {
        /// <summary>
        /// Ignores settings and shows a modal MessageBox. MahApps instead shows an in-window dialog
        /// whose buttons take their captions from those settings.
        /// </summary>
        public static Task<MessageDialogResult> ShowMessageAsync(MetroWindow window, string title, string message, MessageDialogStyle style, MetroDialogSettings settings)
        {
            var buttons = style == MessageDialogStyle.AffirmativeAndNegative ? MessageBoxButton.YesNo : MessageBoxButton.OK;
            var result = MessageBox.Show(window, $"{title}{Environment.NewLine}{message}".Trim(), title, buttons);
            return Task.FromResult(result == MessageBoxResult.Yes || result == MessageBoxResult.OK
                ? MessageDialogResult.Affirmative
                : MessageDialogResult.Negative);
        }
    }
}
