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

        public ConfigFragmentsTests()
        {
            Dispose();
        }

        public void Dispose()
        {
            foreach (var file in new[] { "connectionStrings.config", "appSettings.config", "fragments.config" })
                File.Delete(Path.Combine(_folder, file));
        }

        [Fact]
        public void EnsureAllExist_WithFragmentsMissing_WritesEmptySectionsThenFindsThem()
        {
            Assert.False(ConfigFragments.EnsureAllExist());

            // A configuration shaped like the program's reads the two fragments.
            var configPath = Path.Combine(_folder, "fragments.config");
            File.WriteAllText(configPath,
                "<configuration><connectionStrings configSource=\"connectionStrings.config\" />" +
                "<appSettings configSource=\"appSettings.config\" /></configuration>");
            var configuration = ConfigurationManager.OpenMappedExeConfiguration(
                new ExeConfigurationFileMap { ExeConfigFilename = configPath }, ConfigurationUserLevel.None);
            Assert.Equal("appSettings.config", configuration.AppSettings.SectionInformation.ConfigSource);
            Assert.Empty(configuration.AppSettings.Settings);
            Assert.Equal("connectionStrings.config", configuration.ConnectionStrings.SectionInformation.ConfigSource);

            Assert.True(ConfigFragments.EnsureAllExist());
        }
    }
}
