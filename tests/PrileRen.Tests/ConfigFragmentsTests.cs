/*
 * Checks that ConfigFragments.EnsureAllExist writes the appSettings and connectionStrings fragment
 * files beside the test binaries when they are missing. It also checks that the program's own
 * config keeps its inline domain key once the fragments exist, and picks up any key placed in the
 * appSettings fragment. Every test starts and ends with both fragments deleted.
 */
using System;
using System.Configuration;
using System.IO;
using ERP.Domain;
using Xunit;

namespace PrileRen.Tests
{
    public class ConfigFragmentsTests : IDisposable
    {
        private static readonly string _folder = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Clears leftovers first, so EnsureAllExist sees both fragments missing.
        /// </summary>
        public ConfigFragmentsTests()
        {
            Dispose();
        }

        public void Dispose()
        {
            foreach (var file in new[] { "connectionStrings.config", "appSettings.config" })
                File.Delete(Path.Combine(_folder, file));
        }

        [Fact]
        public void EnsureAllExist_WithFragmentsMissing_WritesEmptySectionsAndTheProgramKeepsItsDomain()
        {
            // With both fragments gone beforehand, this call reports false.
            Assert.False(ConfigFragments.EnsureAllExist());

            var settings = _openProgramConfiguration().AppSettings.Settings;
            Assert.Equal("https://api.vendor.example", settings["ApplicationUpdates.Domain"]?.Value);

            // Replaces the appSettings fragment with one holding a single key; that key and the
            // config's own domain must then read back together.
            File.WriteAllText(Path.Combine(_folder, "appSettings.config"),
                "<appSettings><add key=\"ApplicationUpdates.Ring\" value=\"beta\" /></appSettings>");
            settings = _openProgramConfiguration().AppSettings.Settings;
            Assert.Equal("https://api.vendor.example", settings["ApplicationUpdates.Domain"]?.Value);
            Assert.Equal("beta", settings["ApplicationUpdates.Ring"]?.Value);

            // True now, though the test wrote only appSettings.config, so the first call must have
            // created connectionStrings.config.
            Assert.True(ConfigFragments.EnsureAllExist());
        }

        /// <summary>
        /// Opens PrileRen.exe.config itself rather than the test host's config, as a new
        /// Configuration each call, so a rewritten fragment is read.
        /// </summary>
        private static Configuration _openProgramConfiguration() =>
            ConfigurationManager.OpenMappedExeConfiguration(
                new ExeConfigurationFileMap { ExeConfigFilename = Path.Combine(_folder, "PrileRen.exe.config") },
                ConfigurationUserLevel.None);
    }
}
