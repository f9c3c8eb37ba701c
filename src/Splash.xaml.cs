/*
 * Builds the splash window from its XAML and gives it no data context.
 */
namespace PrileRen
{
    public partial class Splash
    {
        public Splash()
        {
            InitializeComponent();
        }
    }
}
