/*
 * Checks UpdaterControl's install claim after Start with this test's application name.
 * TryBeginInstall succeeds once, refuses while the claim is held, and succeeds again after
 * EndInstall. Dispose removes the application's folder under CommonApplicationData, and its parent
 * if that is left empty.
 */
using System;
using System.IO;
using ERP.Core.Components;
using Xunit;

namespace PrileRen.Tests
{
    public class UpdaterControlTests : IDisposable
    {
        private const string ApplicationName = "PrileRen.Tests";

        public void Dispose()
        {
            var folder = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Jalvovik", ApplicationName));
            folder.Delete(true);
            if (folder.Parent.GetFileSystemInfos().Length == 0) folder.Parent.Delete();
        }

        [Fact]
        public void TryBeginInstall_HeldClaim_RefusesUntilEndInstall()
        {
            // The callbacks return null and do nothing; only the claim is under test.
            UpdaterControl.Start(ApplicationName, () => null, () => { });

            Assert.True(UpdaterControl.TryBeginInstall());
            Assert.False(UpdaterControl.TryBeginInstall());
            UpdaterControl.EndInstall();
            Assert.True(UpdaterControl.TryBeginInstall());
            UpdaterControl.EndInstall();
        }
    }
}
