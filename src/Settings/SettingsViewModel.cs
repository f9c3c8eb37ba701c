/*
 * Lets a user edit three groups of Setting rows loaded from DbContext and save them. Each group is
 * picked by its category name together with the name of that category's parent. SaveCommand writes
 * the pending changes, clears the AppSettings cache and closes the window.
 */
using ERP.Core.Interfaces;
using ERP.Core.ViewModels.Base;
using ERP.Database;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace PrileRen.Settings
{
    public class SettingsViewModel : BaseViewModel
    {
        private DelegateCommand _saveCommand;
        /// <summary>
        /// Created on first read and reused after that; the parameter is ignored and the command
        /// can always run.
        /// </summary>
        public DelegateCommand SaveCommand
        {
            get
            {
                return _saveCommand ?? (_saveCommand = new DelegateCommand(
                           parameter =>
                           {
                               Save();
                           },
                           parameter =>
                           {
                               return true;
                           }));
            }
        }

        /// <summary>
        /// Each read runs a new query and returns a new collection. Only settings whose category is
        /// named DrCorr and has a parent named Serialization are returned; a DrCorr category with
        /// no parent or another parent is left out.
        /// </summary>
        public ObservableCollection<Setting> ConfigurationSettings
        {
            get
            {
                return new ObservableCollection<Setting>(DbContext.Settings
                    .Include(nameof(SettingCategory))
                    .Include(nameof(SettingCategory) + "." + nameof(SettingCategory.FatherSettingCategory))
                    .Where(x => x.SettingCategory.Name == "DrCorr" &&
                    x.SettingCategory.FatherSettingCategoryId != null && x.SettingCategory.FatherSettingCategory.Name == "Serialization"));
            }
        }

        /// <summary>
        /// Same filter as ConfigurationSettings, for category DRInput under parent Interfaces.
        /// </summary>
        public ObservableCollection<Setting> DRInputSettings
        {
            get
            {
                return new ObservableCollection<Setting>(DbContext.Settings
                    .Include(nameof(SettingCategory))
                    .Include(nameof(SettingCategory) + "." + nameof(SettingCategory.FatherSettingCategory))
                    .Where(x => x.SettingCategory.Name == "DRInput" &&
                    x.SettingCategory.FatherSettingCategoryId != null && x.SettingCategory.FatherSettingCategory.Name == "Interfaces"));
            }
        }

        /// <summary>
        /// Same filter, for category DROutput under parent Interfaces.
        /// </summary>
        public ObservableCollection<Setting> DROutputSettings
        {
            get
            {
                return new ObservableCollection<Setting>(DbContext.Settings
                    .Include(nameof(SettingCategory))
                    .Include(nameof(SettingCategory) + "." + nameof(SettingCategory.FatherSettingCategory))
                    .Where(x => x.SettingCategory.Name == "DROutput" &&
                    x.SettingCategory.FatherSettingCategoryId != null && x.SettingCategory.FatherSettingCategory.Name == "Interfaces"));
            }
        }


        public SettingsViewModel() : base(true)
        {

        }


        private void Save()
        {
            // If SaveChanges throws, the cache is not cleared and the window stays open.
            DbContext.SaveChanges();

            // Cleared after SaveChanges, so a cache refilled afterwards cannot hold the values
            // from before the save.
            ERP.Domain.Components.AppSettings.ClearCache();

            Window.Close();
        }

        protected override void OnCurrentCulturePropertyChangedEventHandler(object target, PropertyChangedEventArgs args)
        {
        }
    }
}
