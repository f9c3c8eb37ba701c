using System;
using System.IO;

namespace ERP.Domain
{
    /// <summary>
    /// App.config takes its connection strings and settings from two customer assets beside the exe;
    /// until they are downloaded, empty ones let the configuration load.
    /// </summary>
    public static class ConfigFragments
    {
        public static bool EnsureAllExist()
        {
            var allExisted = true;
            foreach (var section in new[] { "connectionStrings", "appSettings" })
            {
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, $"{section}.config");
                if (File.Exists(path)) continue;
                File.WriteAllText(path, $"<{section} />");
                allExisted = false;
            }
            return allExisted;
        }
    }
}
