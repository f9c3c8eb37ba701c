/*
 * Builds the XAML-defined main window and binds it to a new MainWindowViewModel.
 */
namespace PrileRen
{
    public partial class MainWindow
    {
        public MainWindow()
        {
            InitializeComponent();
            DataContext = new MainWindowViewModel();
        }
    }
}
