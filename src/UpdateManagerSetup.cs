/*
 * Installs the update manager Windows service in the background through RunOnce, so a failed
 * attempt is recorded and retried on the next Start. The step counts as done when the service is
 * already running. Otherwise it needs an active license, downloads a zip for the product key into
 * a unique temporary folder, extracts it and copies it into PackageFolder. It then runs the
 * install script there elevated with the key, and polls until the service runs. Every failure is
 * thrown and lands in the marker's last error.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using ERP.Domain;
using ERP.Domain.Utilities.SystemIOExtensions;

namespace PrileRen
{
    /// <summary>
    /// The launcher of a server is also the installer of its update manager.
    /// </summary>
    static class UpdateManagerSetup
    {
        /// <summary>
        /// Names both the RunOnce marker file and the prefix of the temporary download folder.
        /// </summary>
        public const string Gesture = "install-update-manager";

        public const string ServiceName = "DynaUpdateManager";
        public const string InstallScriptName = "installa-servizio.ps1";

        /// <summary>
        /// The download limit is the HttpClient timeout for the request; the install limit bounds
        /// the wait for the script; the service limit bounds the polling after it.
        /// </summary>
        static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(5);
        static readonly TimeSpan InstallTimeout = TimeSpan.FromMinutes(10);
        static readonly TimeSpan ServiceTimeout = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Kept after installation, unlike the temporary folder; the install script runs from here.
        /// </summary>
        public static string PackageFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Jalvovik", "PrileRen", "update-manager");

        /// <summary>
        /// Runs in the background: the launcher never waits for the transfer.
        /// </summary>
        public static void Start()
        {
            Task.Run(async () =>
            {
                try
                {
                    await RunOnce.ExecuteAsync(Gesture, _installAsync).ConfigureAwait(false);
                }
                catch (Exception) { } // already persisted; must not end the launcher
            });
        }

        async static Task _installAsync(Action<string> report)
        {
            // Returning normally here lets RunOnce mark the step succeeded without any download.
            if (_isServiceRunning())
            {
                report($"{ServiceName} was already running");
                return;
            }

            // Checked in front of the download: without a license there is
            // nothing to enrol the update manager with.
            string productKey = null;
            // Throwing records a failed attempt, and the step is tried again on a later Start.
            if (!ProductActivator.HasActiveLicense(out productKey))
            {
                throw new InvalidOperationException(
                    "no active license yet: nothing to enrol the update manager with");
            }

            string url = ApplicationUpdatesStringsManager.DownloadUMLatestVersion(productKey);
            report($"downloading from {ApplicationUpdatesStringsManager.Domain} ({ApplicationUpdatesStringsManager.Ring})");

            // A new GUID per attempt (32 hex digits with the N format) keeps leftovers of an
            // earlier attempt from colliding with this extraction.
            string folder = Path.Combine(Path.GetTempPath(), $"{Gesture}-{Guid.NewGuid():N}");
            Directory.CreateDirectory(folder);
            // The finally below deletes the temporary folder whether or not the install succeeds,
            // ignoring errors; PackageFolder stays.
            try
            {
                string archive = Path.Combine(folder, "update-manager.zip");
                await _downloadAsync(url, archive).ConfigureAwait(false);

                string extracted = Path.Combine(folder, "extracted");
                ZipFile.ExtractToDirectory(archive, extracted);
                report("extracted");

                Directory.CreateDirectory(PackageFolder);
                new DirectoryInfo(extracted).CopyAllTo(new DirectoryInfo(PackageFolder));
                report($"package in {PackageFolder}");

                string script = Path.Combine(PackageFolder, InstallScriptName);
                if (!File.Exists(script))
                {
                    // The script may sit in a subfolder of the package.
                    script = Directory.EnumerateFiles(PackageFolder, InstallScriptName, SearchOption.AllDirectories)
                                      .FirstOrDefault();
                }
                // When several copies sit below PackageFolder, the first one enumerated is used;
                // none at all fails the attempt.
                if (script == null)
                    throw new FileNotFoundException($"{InstallScriptName} is not in the package served by the control panel");

                // Both the script path and the product key go through _quoteArgument, so spaces or
                // quotes in them stay inside one argument each.
                _runElevated(
                    "powershell.exe",
                    $"-NoProfile -ExecutionPolicy Bypass -File {_quoteArgument(script)} -ProductKey {_quoteArgument(productKey)}",
                    InstallTimeout,
                    report);
                // An exit code of 0 alone does not prove the service was
                // installed: its running state is the completion proof.
                if (!_waitForService(ServiceTimeout))
                {
                    throw new InvalidOperationException(
                        $"{InstallScriptName} returned 0 but {ServiceName} is not running");
                }
                report($"{ServiceName} is running");
            }
            finally { try { Directory.Delete(folder, recursive: true); } catch { } }
        }

        async static Task _downloadAsync(string url, string destination)
        {
            using (HttpClient client = new HttpClient { Timeout = DownloadTimeout })
            using (HttpResponseMessage response = await client.GetAsync(url).ConfigureAwait(false))
            {
                // A non-success status code throws here, before the destination file is created.
                response.EnsureSuccessStatusCode();
                using (Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (FileStream file = File.Create(destination))
                    await source.CopyToAsync(file).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Quotes a value as a single command-line argument, escaping embedded
        /// quotes and the backslashes in front of them.
        /// </summary>
        static string _quoteArgument(string value)
        {
            // Backslashes are counted rather than copied, because how they are escaped depends on
            // what follows them. Example: a"b gives "a\"b"; C:\dir\ gives "C:\dir\\", with the
            // trailing backslash doubled so it does not escape the closing quote; a null value
            // gives "".
            StringBuilder quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value ?? string.Empty)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                    quoted.Append('\\', backslashes * 2 + 1);
                else
                    quoted.Append('\\', backslashes);
                quoted.Append(c);
                backslashes = 0;
            }
            quoted.Append('\\', backslashes * 2);
            quoted.Append('"');
            return quoted.ToString();
        }

        /// <summary>
        /// The script creates a service: it needs elevation.
        /// </summary>
        static void _runElevated(string fileName, string arguments, TimeSpan timeout, Action<string> report)
        {
            // UseShellExecute must be true for the runas verb to apply. Windows then asks for
            // elevation, and output cannot be redirected, so only the exit code is reported. A
            // refused prompt makes Process.Start throw, which fails the attempt.
            using (Process process = new Process())
            {
                process.StartInfo = new ProcessStartInfo
                {
                    FileName = fileName,
                    Arguments = arguments,
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                process.Start();
                if (!process.WaitForExit((int)timeout.TotalMilliseconds))
                    throw new System.TimeoutException($"{InstallScriptName} is still running after {timeout.TotalMinutes} minutes");
                report($"{InstallScriptName} exited with {process.ExitCode}");
                if (process.ExitCode != 0)
                    throw new InvalidOperationException($"{InstallScriptName} exited with {process.ExitCode}");
            }
        }

        static bool _isServiceRunning()
        {
            try
            {
                // The name match ignores case; a missing service gives a null status, which is not
                // Running, so the result is false.
                return ServiceController.GetServices()
                           .FirstOrDefault(candidate => candidate.ServiceName.Equals(ServiceName, StringComparison.OrdinalIgnoreCase))?.Status
                       == ServiceControllerStatus.Running;
            }
            catch { return false; } // SCM access denied: cannot prove anything
        }

        /// <summary>
        /// Checks every two seconds until the deadline, so the two-minute ServiceTimeout allows
        /// about 60 checks; the calling thread is blocked meanwhile.
        /// </summary>
        static bool _waitForService(TimeSpan timeout)
        {
            DateTime deadline = DateTime.UtcNow + timeout;
            while (DateTime.UtcNow < deadline)
            {
                if (_isServiceRunning())
                    return true;
                Thread.Sleep(TimeSpan.FromSeconds(2));
            }
            return false;
        }
    }
}
