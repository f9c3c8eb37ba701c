/*
 * Builds the XAML-defined settings window and binds it to a new SettingsViewModel.
 */
namespace PrileRen.Settings
{
    public partial class Settings
    {
        public Settings()
        {
            InitializeComponent();
            DataContext = new SettingsViewModel();
        }
    }
}
