// Stands in for MahApps.Metro, which the package registry here does not serve.
using System.Windows;

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
        private bool _showMinButton = true;
        private bool _showMaxRestoreButton = true;

        public bool ShowMinButton
        {
            get => _showMinButton;
            set
            {
                _showMinButton = value;
                _applyCaptionButtons();
            }
        }

        public bool ShowMaxRestoreButton
        {
            get => _showMaxRestoreButton;
            set
            {
                _showMaxRestoreButton = value;
                _applyCaptionButtons();
            }
        }

        // A plain window shows or hides its caption buttons only through ResizeMode.
        private void _applyCaptionButtons()
        {
            ResizeMode = _showMaxRestoreButton ? ResizeMode.CanResize
                : _showMinButton ? ResizeMode.CanMinimize
                : ResizeMode.NoResize;
        }
    }
}
