/*
 * Tests private instance methods of MainWindowViewModel through reflection, on an object made
 * without running its constructor. One test reads the version from a deployment manifest and
 * expects null when the file is absent. One checks the sqlcmd script built from folders of
 * function, view and search files. One copies a folder that holds only files. Each instance uses
 * its own temp folder, removed in Dispose.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using Xunit;

namespace PrileRen.Tests
{
    public class MainWindowViewModelTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), $"MainWindowViewModel{Guid.NewGuid():N}");

        // The constructor starts the program's timers and connections: the members are reached without it.
        private readonly object _viewModel = FormatterServices.GetUninitializedObject(typeof(MainWindowViewModel));

        public void Dispose()
        {
            if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
        }

        [Fact]
        public void GetClickOnceApplicationVersion_ReadsTheDeploymentManifestOrGivesNull()
        {
            Directory.CreateDirectory(_folder);
            // A minimal manifest: the expected version appears only in the assemblyIdentity
            // element's version attribute.
            File.WriteAllText(Path.Combine(_folder, "JalvovikClient.application"),
                "<asmv1:assembly xmlns:asmv1=\"urn:schemas-microsoft-com:asm.v1\">" +
                "<asmv1:assemblyIdentity name=\"JalvovikClient.application\" version=\"3.4.5.67\" /></asmv1:assembly>");

            Assert.Equal("3.4.5.67", _invoke("GetClickOnceApplicationVersion", _folder, "JalvovikClient.application"));
            // A manifest name with no file in the folder gives null rather than an exception.
            Assert.Null(_invoke("GetClickOnceApplicationVersion", _folder, "Jalvovik.MT.application"));
        }

        [Fact]
        public void GetSQLViewsAndFunctionsSqlCommand_IncludesFunctionsThenViewsThenSearches()
        {
            // Files are listed and created views first, so the expected functions-first order must
            // come from the method, not from creation order.
            var files = new[] { "Views/v.sql", "Functions/f.sql", "DynaSearchs/s.sql" };
            foreach (var file in files)
            {
                var path = Path.Combine(_folder, file);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, "SELECT 1");
            }

            var script = _invoke("_getSQLViewsAndFunctionsSqlCommand", _folder);

            var newLine = Environment.NewLine;
            // Expected text: one "-- Functions" header line, then for each file a sqlcmd :r
            // include of its quoted full path, a GO line and a blank line.
            Assert.Equal(
                $"-- Functions{newLine}" +
                $":r \"{Path.Combine(_folder, files[1])}\"{newLine}GO{newLine}{newLine}" +
                $":r \"{Path.Combine(_folder, files[0])}\"{newLine}GO{newLine}{newLine}" +
                $":r \"{Path.Combine(_folder, files[2])}\"{newLine}GO{newLine}{newLine}",
                script);
        }

        [Fact]
        public void CloneDirectory_CopiesAFolderThatHoldsOnlyFiles()
        {
            var root = Path.Combine(_folder, "Reports");
            Directory.CreateDirectory(root);
            File.WriteAllText(Path.Combine(root, "report.rpt"), "report");
            // The clone folder doesn't exist yet, so the method has to create the whole
            // destination path.
            var destination = Path.Combine(_folder, "clone", "Reports");

            _invoke("_cloneDirectory", root, destination);

            Assert.Equal("report", File.ReadAllText(Path.Combine(destination, "report.rpt")));
        }

        /// <summary>
        /// Finds a non-public instance method by name and calls it on the uninitialized object;
        /// casting a void method's null result to string gives null.
        /// </summary>
        private string _invoke(string method, params object[] arguments) =>
            (string)typeof(MainWindowViewModel).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(_viewModel, arguments);
    }
}
