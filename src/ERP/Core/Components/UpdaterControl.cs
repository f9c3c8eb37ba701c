using System;
using System.IO;

namespace ERP.Core.Components
{
    /// <summary>
    /// Coordination with the Update Manager service: it writes a restart file after installing a new
    /// version, and holds the install lock while it installs.
    /// </summary>
    public static class UpdaterControl
    {
        private const string RestartFileName = "restart";
        private const string InstallLockFileName = "install.lock";

        private static string _folder;
        private static FileSystemWatcher _watcher;
        private static FileStream _installLock;

        public static void Start(string applicationName, Func<string> carryLicenseAcross, Action restart)
        {
            _folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Jalvovik", applicationName);
            Directory.CreateDirectory(_folder);
            carryLicenseAcross();
            // A restart file left from before this start is already served by this start.
            File.Delete(Path.Combine(_folder, RestartFileName));
            _watcher = new FileSystemWatcher(_folder, RestartFileName);
            _watcher.Created += (sender, args) =>
            {
                File.Delete(args.FullPath);
                carryLicenseAcross();
                restart();
            };
            _watcher.EnableRaisingEvents = true;
        }

        public static bool TryBeginInstall()
        {
            try
            {
                _installLock = new FileStream(Path.Combine(_folder, InstallLockFileName), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        public static void EndInstall()
        {
            _installLock?.Dispose();
            _installLock = null;
            File.Delete(Path.Combine(_folder, InstallLockFileName));
        }
    }
}
