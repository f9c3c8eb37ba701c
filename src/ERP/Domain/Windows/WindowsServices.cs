/*
 * Manages the named services through sc.exe and ServiceController. UninstallBeforeUpdate records
 * the installed ones in a JSON file, then stops and deletes them. RestoreAfterUpdate recreates and
 * starts each recorded service from the current executable folder, then deletes the file. That
 * file is the only state carried between the two calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using Newtonsoft.Json;

namespace ERP.Domain.Windows
{
    /// <summary>
    /// The program's Windows services: their executables stand beside the program's, whose folder changes with
    /// each update, so an update removes them first and the next start installs them again.
    /// </summary>
    public class WindowsServices
    {
        /// <summary>
        /// Start and Stop throw the ServiceProcess TimeoutException if the state is not reached
        /// within 30 seconds.
        /// </summary>
        private static readonly TimeSpan StatusTimeout = TimeSpan.FromSeconds(30);

        private readonly string[] _serviceNames;
        private readonly string _restoreFilePath;

        public WindowsServices(string applicationName, string[] serviceNames)
        {
            _serviceNames = serviceNames;
            _restoreFilePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Jalvovik", applicationName, "services-to-restore.json");
        }

        public bool IsRestorePending => File.Exists(_restoreFilePath);

        public void Install(string name)
        {
            // sc needs the space after binPath= and start=; the service is created to start
            // automatically with Windows.
            _runServiceControl($"create {name} binPath= \"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name + ".exe")}\" start= auto");
        }

        public void Uninstall(string name)
        {
            _runServiceControl($"delete {name}");
        }

        public void Start(string name)
        {
            using var service = new ServiceController(name);
            service.Start();
            service.WaitForStatus(ServiceControllerStatus.Running, StatusTimeout);
        }

        public void Stop(string name)
        {
            using var service = new ServiceController(name);
            service.Stop();
            service.WaitForStatus(ServiceControllerStatus.Stopped, StatusTimeout);
        }

        public void UninstallBeforeUpdate()
        {
            var installed = ServiceController.GetServices().Select(service => service.ServiceName).ToList();
            // Only configured names found installed are recorded, and the match is case-sensitive.
            var toRestore = _serviceNames.Where(installed.Contains).ToList();
            Directory.CreateDirectory(Path.GetDirectoryName(_restoreFilePath));
            // Written before anything is stopped, so a failure partway through still leaves the
            // list for the restore.
            File.WriteAllText(_restoreFilePath, JsonConvert.SerializeObject(toRestore));
            foreach (var name in toRestore)
            {
                using (var service = new ServiceController(name))
                {
                    // Stop is skipped for stopped services, since stopping one that is not running
                    // throws.
                    if (service.Status != ServiceControllerStatus.Stopped) Stop(name);
                }
                Uninstall(name);
            }
        }

        public void RestoreAfterUpdate()
        {
            if (!IsRestorePending) return;
            foreach (var name in JsonConvert.DeserializeObject<List<string>>(File.ReadAllText(_restoreFilePath)))
            {
                Install(name);
                Start(name);
            }
            // Deleted only after every service came back; if one fails, the file stays and the
            // restore stays pending.
            File.Delete(_restoreFilePath);
        }

        // sc.exe creates and deletes services: it needs elevation.
        private static void _runServiceControl(string arguments)
        {
            // The runas verb asks for elevation and works only with UseShellExecute; refusing the
            // prompt makes Process.Start throw.
            using var process = Process.Start(new ProcessStartInfo("sc.exe", arguments)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            });
            process.WaitForExit();
            // A nonzero sc exit code becomes an InvalidOperationException that names the
            // arguments.
            if (process.ExitCode != 0) throw new InvalidOperationException($"sc.exe {arguments} exited with {process.ExitCode}");
        }
    }
}
