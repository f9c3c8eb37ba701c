/*
 * Base for view models: raises property-change notices, lazily opens one database context on the
 * connection string selected at first use, finds the window bound to it, and runs an overridable
 * validation hook every three seconds.
 */
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using ERP.Database;
using MahApps.Metro.Controls;
using ConnectionStrings = ERP.Domain.Helpers.DatabaseContextManager;

namespace ERP.Core.ViewModels.Base
{
    public abstract class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected Timer ValidatorTimer { get; } = new Timer(3000);

        private DatabaseContainer _dbContext;
        /// <summary>
        /// Created once on first use, so a later change of the selected connection string does not
        /// reach an existing view model.
        /// </summary>
        protected DatabaseContainer DbContext => _dbContext ??= new DatabaseContainer(ConnectionStrings.ConnectionStringsManager.SelectedConnectionString);

        // Looked up on each use: a field of a WPF type would tie every view model to WPF.
        protected Window Window => Application.Current.Windows.Cast<Window>()
            .FirstOrDefault(window => window.DataContext == this || (window.Content as FrameworkElement)?.DataContext == this);

        protected MetroWindow CurrentWindow => Window as MetroWindow;

        /// <summary>
        /// When startValidation is false the timer is wired but stopped, so a subclass can start it
        /// later.
        /// </summary>
        protected BaseViewModel(bool startValidation)
        {
            // The task is not awaited, so a failed tick cannot end the program.
            ValidatorTimer.Elapsed += (sender, args) => OnValidationTickElapsed();
            if (startValidation) ValidatorTimer.Start();
        }

        /// <summary>
        /// Called on a thread-pool thread, since System.Timers.Timer raises Elapsed there when no
        /// synchronizing object is set.
        /// </summary>
        public virtual Task OnValidationTickElapsed() => Task.CompletedTask;

        protected void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected virtual void OnCurrentCulturePropertyChangedEventHandler(object target, PropertyChangedEventArgs args)
        {
            // An empty property name tells WPF bindings that every property changed, so all of
            // them read their values again after a culture switch.
            NotifyPropertyChanged(string.Empty);
        }
    }
}
