/*
 * Checks how MainWindowViewModel picks and assembles SQL update scripts from a folder of
 * version-named subfolders. It picks versions above a from version, up to an optional to version,
 * in numeric order, and skips folder names that aren't versions. Each version's script joins
 * procedures, structure updates, constraints and plant data updates in that order. Each test
 * instance writes into its own temp folder, which Dispose deletes with its contents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace PrileRen.Tests
{
    public class DatabaseUpdateOrderTests : IDisposable
    {
        /// <summary>
        /// The GUID in the name keeps each instance's scripts apart from other runs.
        /// </summary>
        private readonly string _sqlUpdates = Path.Combine(Path.GetTempPath(), $"SqlUpdates{Guid.NewGuid():N}");

        public void Dispose()
        {
            Directory.Delete(_sqlUpdates, true);
        }

        [Fact]
        public void UpdateDb_AppliesTheNewerVersionsInOrder_EachWithItsScriptsInOrder()
        {
            foreach (var version in new[] { "1.0.0.8", "1.0.0.10", "1.0.0.9", "1.0.x.1" })
            {
                // Each file's content names its version and kind, so the joined script shows which
                // files were read and in what order.
                _write(version, @"Customer\Procedures\p.sql", $"{version} procedure");
                _write(version, @"Customer\StructureUpdates.sql", $"{version} structure");
                _write(version, @"Customer\Constraints\c.sql", $"{version} constraint");
                _write(version, @"Customer\Plant\DataUpdates.sql", $"{version} data");
            }
            var applied = new List<(Version Version, string Sql)>();

            // The method is private and static, so it is found by reflection and invoked with a
            // null target. Its arguments are the from version, a null to version (every newer
            // version is then applied), the updates folder, the customer and plant subfolder
            // names, and the callback.
            typeof(MainWindowViewModel).GetMethod("_iterateSqlUpdatesVersionFolders", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[]
                {
                    new Version("1.0.0.8"), null, _sqlUpdates, "Customer", "Plant",
                    new Action<Version, string>((version, sql) => applied.Add((version, sql)))
                });

            Assert.Equal(new[] { new Version("1.0.0.9"), new Version("1.0.0.10") }, applied.Select(x => x.Version));
            // Only the first version's script is checked: its four files in order procedures,
            // structure, constraints, data, each followed by two newline characters.
            Assert.Equal(
                "1.0.0.9 procedure\n\n1.0.0.9 structure\n\n1.0.0.9 constraint\n\n1.0.0.9 data\n\n",
                applied[0].Sql);
        }

        [Fact]
        public void GetVersionsToApply_WithToVersion_StopsAtItIncluded()
        {
            // Empty folders are enough, since only their names decide which versions apply.
            foreach (var version in new[] { "2.0.0.1", "2.0.0.2", "2.0.0.3" })
                Directory.CreateDirectory(Path.Combine(_sqlUpdates, version));

            var versions = MainWindowViewModel.GetVersionsToApply(new Version("2.0.0.1"), new Version("2.0.0.2"), _sqlUpdates);

            Assert.Equal(new[] { new Version("2.0.0.2") }, versions);
        }

        [Fact]
        public void GetVersionUpdateFiles_WithoutProceduresAndConstraints_GivesStructureThenData()
        {
            // No Procedures or Constraints folders exist, so only the two fixed files can be
            // returned, structure first.
            _write("3.0.0.1", @"Customer\StructureUpdates.sql", "structure");
            _write("3.0.0.1", @"Customer\Plant\DataUpdates.sql", "data");

            var files = MainWindowViewModel.GetVersionUpdateFiles(new DirectoryInfo(Path.Combine(_sqlUpdates, "3.0.0.1")), "Customer", "Plant");

            Assert.Equal(new[] { "StructureUpdates.sql", "DataUpdates.sql" }, files.Select(file => file.Name));
        }

        private void _write(string version, string relativePath, string content)
        {
            // Splits the backslash-separated path and rejoins it with Path.Combine, so the
            // platform's own separator is used.
            var path = Path.Combine(new[] { _sqlUpdates, version }.Concat(relativePath.Split('\\')).ToArray());
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
        }
    }
}
