/*
 * Reads the whole Settings table once into a cache shared by all callers, then serves typed values
 * from it until ClearCache makes the next read load the table again.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Globalization;
using ERP.Database;
using ConnectionStrings = ERP.Domain.Helpers.DatabaseContextManager;

namespace ERP.Domain.Components
{
    /// <summary>
    /// The Settings table of the selected database, keyed "{category}.{name}".
    /// </summary>
    public static class AppSettings
    {
        private static readonly object _lock = new object();
        private static Dictionary<string, string> _cache;

        public static T GetValue<T>(string key)
        {
            lock (_lock)
            {
                _cache ??= _load();
                // A missing key or a null value yields default(T), such as false, 0 or null.
                if (!_cache.TryGetValue(key, out var value) || value == null) return default;
                // Invariant culture makes "1.5" read as 1.5 under any UI culture; a bool needs the
                // text True or False.
                return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            }
        }

        public static void ClearCache()
        {
            lock (_lock)
            {
                _cache = null;
            }
        }

        private static Dictionary<string, string> _load()
        {
            using var context = new DatabaseContainer(ConnectionStrings.ConnectionStringsManager.SelectedConnectionString);
            var settings = new Dictionary<string, string>();
            foreach (var setting in context.Settings.Include(x => x.SettingCategory))
            {
                // Two rows with the same category name and setting name keep the later one.
                settings[$"{setting.SettingCategory.Name}.{setting.Name}"] = setting.Value;
            }
            return settings;
        }
    }
}
