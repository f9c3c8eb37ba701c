/*
 * Drives an administrative WPF main window: it polls six Windows services and starts, stops,
 * installs or removes them on request, downloads and republishes the Client, WMS and MT setup
 * packages, pulls or sends customer asset folders, and backs up or upgrades SQL Server databases.
 * Long work runs inside Task.Run, and progress comes back through two message and percentage
 * pairs, one for downloads and one for database work, each paired with a busy flag. The
 * constructor starts InitializeServer, which sets the connection string, loads the database list,
 * then reads module versions and posts them in the background. Database commands need
 * CurrentDatabase picked from AvailableDatabases, and download and asset commands act on
 * CurrentModule as it is when they run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Data;
using System.Data.Entity;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using PrileRen.Settings;
using ERP.Core.Components;
using ERP.Core.Interfaces;
using ERP.Core.UserControls.ApplicationFunctionalities;
using ERP.Core.UserControls.ApplicationFunctionalities.Templates.Windows;
using ERP.Core.ViewModels.Base;
using ERP.Database;
using ERP.Database.Authentication;
using ERP.Domain;
using ERP.Domain.Components;
using ERP.Domain.DynaSync;
using ERP.Domain.Helpers;
using ERP.Domain.Utilities.SystemIOExtensions;
using ERP.Domain.Utilities.ZetaLongPathsExtensions;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Newtonsoft.Json;
using ZetaLongPaths;
using System.Net.Http;
using System.Xml.Linq;
using Database = ERP.Database.Authentication.Database;

namespace PrileRen
{
    /// <summary>
    /// Holds all window state as notifying properties, and every background operation reports back
    /// by setting them. ValidatorTimer from the base class drives the periodic service status
    /// refresh through OnValidationTickElapsed.
    /// </summary>
    public class MainWindowViewModel : BaseViewModel
    {
		/// <summary>
		/// The displayed version text is a localized label prefix followed by the running build's
		/// version code from the updates manager.
		/// </summary>
		public string CurrentVersionCode => Properties.Resources.Entities_Default_Properties_Version_Label + ApplicationUpdatesManager.CurrentVersionCode;


        #region Properties

        /// <summary>
        /// Each service has a status and CanStart pair refreshed by CheckServicesStatus. A service
        /// that is not installed reads as Stopped with CanStart false, so only the CanStart flag
        /// tells a missing service from a stopped one.
        /// </summary>
        private ServiceControllerStatus _dynaDrTransferInStatus;
        public ServiceControllerStatus DynaDrTransferInStatus
        {
            get => _dynaDrTransferInStatus;
            set
            {
                _dynaDrTransferInStatus = value;
                // This setter is called from the thread-pool thread of the status check, so the
                // change notification goes through Dispatcher.CurrentDispatcher.Invoke rather than
                // being raised directly.
                Dispatcher.CurrentDispatcher.Invoke(() => NotifyPropertyChanged(nameof(DynaDrTransferInStatus)));
            }
        }

        private bool _canStartDynaDrTransferIn;
        public bool CanStartDynaDrTransferIn
        {
            get => _canStartDynaDrTransferIn;
            set
            {
                _canStartDynaDrTransferIn = value;
                Dispatcher.CurrentDispatcher.Invoke(() => NotifyPropertyChanged(nameof(CanStartDynaDrTransferIn)));
            }
        }

        private ServiceControllerStatus _dynaDrTransferOutStatus;
        public ServiceControllerStatus DynaDrTransferOutStatus
        {
            get => _dynaDrTransferOutStatus;
            set
            {
                _dynaDrTransferOutStatus = value;
                Dispatcher.CurrentDispatcher.Invoke(() => NotifyPropertyChanged(nameof(DynaDrTransferOutStatus)));
            }
        }

        private bool _canStartDynaDrTransferOut;
        public bool CanStartDynaDrTransferOut
        {
            get => _canStartDynaDrTransferOut;
            set
            {
                _canStartDynaDrTransferOut = value;
                Dispatcher.CurrentDispatcher.Invoke(() => NotifyPropertyChanged(nameof(CanStartDynaDrTransferOut)));
            }
        }

        private ServiceControllerStatus _dynaSyncStatus;
        public ServiceControllerStatus DynaSyncStatus
        {
            get => _dynaSyncStatus;
            set
            {
                _dynaSyncStatus = value;
                Dispatcher.CurrentDispatcher.Invoke(() => NotifyPropertyChanged(nameof(DynaSyncStatus)));
            }
        }

        private bool _canStartDynaSync;
        public bool CanStartDynaSync
        {
            get => _canStartDynaSync;
            set
            {
                _canStartDynaSync = value;
                Dispatcher.CurrentDispatcher.Invoke(() => NotifyPropertyChanged(nameof(CanStartDynaSync)));
            }
        }

        /// <summary>
        /// Reflects the DynaSync feature switch read from DynaSyncUtils, which is separate from
        /// whether its service is installed or running. A failed read counts as disabled.
        /// </summary>
        private bool _isDynaSyncEnabled;
        public bool IsDynaSyncEnabled
        {
            get => _isDynaSyncEnabled;
            set
            {
                _isDynaSyncEnabled = value;
                Dispatcher.CurrentDispatcher.Invoke(() => NotifyPropertyChanged(nameof(IsDynaSyncEnabled)));
            }
        }

        private ServiceControllerStatus _dynaCronsStatus;
        public ServiceControllerStatus DynaCronsStatus
        {
            get => _dynaCronsStatus;
            set
            {
                _dynaCronsStatus = value;
                Dispatcher.CurrentDispatcher.Invoke(() => NotifyPropertyChanged(nameof(DynaCronsStatus)));
            }
        }

        private bool _canStartDynaCrons;
        public bool CanStartDynaCrons
        {
            get => _canStartDynaCrons;
            set
            {
                _canStartDynaCrons = value;
                Dispatcher.CurrentDispatcher.Invoke(() => NotifyPropertyChanged(nameof(CanStartDynaCrons)));
            }
        }

        private ServiceControllerStatus _dynaConnectorStatus;
        public ServiceControllerStatus DynaConnectorStatus
        {
            get => _dynaConnectorStatus;
            set
            {
                _dynaConnectorStatus = value;
                Dispatcher.CurrentDispatcher.Invoke(() => NotifyPropertyChanged(nameof(DynaConnectorStatus)));
            }
        }

        private bool _canStartDynaConnector;
        public bool CanStartDynaConnector
        {
            get => _canStartDynaConnector;
            set
            {
                _canStartDynaConnector = value;
                Dispatcher.CurrentDispatcher.Invoke(() => NotifyPropertyChanged(nameof(CanStartDynaConnector)));
            }
        }

        private ServiceControllerStatus _WMSAutoDocsStatus;

        public ServiceControllerStatus WMSAutoDocsStatus
        {
            get => _WMSAutoDocsStatus;
            set
            {
                _WMSAutoDocsStatus = value;
                Dispatcher.CurrentDispatcher.Invoke(() => NotifyPropertyChanged(nameof(WMSAutoDocsStatus)));
            }
        }

        private bool _canStartWMSAutoDocs;
        public bool CanStartWMSAutoDocs
        {
            get => _canStartWMSAutoDocs;
            set
            {
                _canStartWMSAutoDocs = value;
                Dispatcher.CurrentDispatcher.Invoke(() => NotifyPropertyChanged(nameof(CanStartWMSAutoDocs)));
            }
        }

        /// <summary>
        /// Reflects the WMSAutoDocs.IsActive setting, independent of the service status. Any
        /// exception while reading it counts as inactive.
        /// </summary>
        private bool _isWMSAutoDocsEnabled;
        public bool IsWMSAutoDocsEnabled
        {
            get => _isWMSAutoDocsEnabled;
            set
            {
                _isWMSAutoDocsEnabled = value;
                Dispatcher.CurrentDispatcher.Invoke(() => NotifyPropertyChanged(nameof(IsWMSAutoDocsEnabled)));
            }
        }

        /// <summary>
        /// Busy flag shared by module downloads, asset downloads and asset sending. Unlike the
        /// service properties, these setters notify without a dispatcher call.
        /// </summary>
        private bool _isDownloading;
        public bool IsDownloading
        {
            get => _isDownloading;
            set
            {
                _isDownloading = value;
                NotifyPropertyChanged(nameof(IsDownloading));
            }
        }

        /// <summary>
        /// The download progress pair is written only through _updateProgress. The percentage is
        /// the WebClient ProgressPercentage from 0 to 100, and 0 for text-only steps.
        /// </summary>
        private decimal _downloadPercentage;
        public decimal DownloadPercentage 
        {
            get => _downloadPercentage;
            set
            {
                _downloadPercentage = value;
                NotifyPropertyChanged(nameof(DownloadPercentage));
            }
        }

        private string _downloadMessage;
        public string DownloadMessage
        {
            get => _downloadMessage;
            set
            {
                _downloadMessage = value;
                NotifyPropertyChanged(nameof(DownloadMessage));
            }
        }
        
        /// <summary>
        /// The module that the download, asset and send commands act on; the constructor sets it to
        /// Client before anything reads it.
        /// </summary>
        private Module _currentModule;
        public Module CurrentModule
        {
            get => _currentModule;
            set
            {
                _currentModule = value;
                NotifyPropertyChanged(nameof(CurrentModule));
            }
        }

        private Dictionary<Module, string> _currentModulesComboItems;
        /// <summary>
        /// Lazily built map from each module to the text shown for it in the module picker. Server
        /// appears too, although DownloadModule refuses it and DownloadAssets handles it on its own
        /// path.
        /// </summary>
        public Dictionary<Module, string> CurrentModulesComboItems => _currentModulesComboItems ??= new Dictionary<Module, string>
        {
            {Module.Client, "Jalvovik Client"},
            {Module.Server, "PrileRen"},
            {Module.WMS, "Jalvovik WMS"},
            {Module.MT, "Jalvovik MT"}
        };


        /// <summary>
        /// Busy flag for backup, SQL update and views and functions runs. Each of those sets it
        /// first, and the missing-database branch clears it after a five-second message.
        /// </summary>
        private bool _isUpdatingDb;
        public bool IsUpdatingDb
        {
            get => _isUpdatingDb;
            set
            {
                _isUpdatingDb = value;
                NotifyPropertyChanged(nameof(IsUpdatingDb));
            }
        }

        /// <summary>
        /// The database progress pair is written only through _updateDatabaseProgress, with 0 used
        /// for steps that have no percentage.
        /// </summary>
        private decimal _updatingDbPercentage;
        public decimal UpdatingDbPercentage
        {
            get => _updatingDbPercentage;
            set
            {
                _updatingDbPercentage = value;
                NotifyPropertyChanged(nameof(UpdatingDbPercentage));
            }
        }

        private string _updatingDbMessage;
        public string UpdatingDbMessage
        {
            get => _updatingDbMessage;
            set
            {
                _updatingDbMessage = value;
                NotifyPropertyChanged(nameof(UpdatingDbMessage));
            }
        }

        /// <summary>
        /// Databases from the authentication store that are not deleted and whose catalog passes
        /// DatabaseContextManager.IsCatalogAllowed. _getDatabases refills this collection in place
        /// rather than replacing it.
        /// </summary>
        private ObservableCollection<Database> _availableDatabases;
        public ObservableCollection<Database> AvailableDatabases
        {
            get => _availableDatabases ??= new ObservableCollection<Database>();
            set
            {
                _availableDatabases = value;
                NotifyPropertyChanged(nameof(AvailableDatabases));
            }
        }

        /// <summary>
        /// Target of backup, update and views and functions runs. When it is null, each of those
        /// shows a short message, waits five seconds and stops.
        /// </summary>
        private Database _currentDatabase;
        public Database CurrentDatabase
        {
            get => _currentDatabase;
            set
            {
                _currentDatabase = value;
                NotifyPropertyChanged(nameof(CurrentDatabase));
            }
        }

        #endregion

        #region Commands

        private DelegateCommand _updateDbCommand;
        /// <summary>
        /// Commands are created on first read and cached. Each handler starts its async method
        /// without awaiting it, so Execute returns at once and results arrive only through the
        /// progress properties.
        /// </summary>
        public DelegateCommand UpdateDbCommand => _updateDbCommand ??= new DelegateCommand(param =>
        {
            UpdateDb();
        });

        private DelegateCommand _backupDbCommand;
        public DelegateCommand BackupDbCommand => _backupDbCommand ??= new DelegateCommand(param =>
        {
            BackupDb();
        });

        private DelegateCommand _runViewsAndFunctionsCommand;
        public DelegateCommand RunViewsAndFunctionsCommand => _runViewsAndFunctionsCommand ??=
            new DelegateCommand(param =>
            {
                // The command parameter selects the mode: "Run" executes the scripts against the
                // database and "File" writes a script of include lines. Any other value downloads
                // the scripts and does nothing more.
                RunViewsAndFunctions((string) param);
            });
        
        private DelegateCommand _sendAssetsCommand;
        public DelegateCommand SendAssetsCommand => _sendAssetsCommand ??= new DelegateCommand(param => { SendAssets(); });
        /// <summary>
        /// These parameterless overloads bind to CurrentModule as it is when the command executes,
        /// not when the command was created.
        /// </summary>
        private Task SendAssets() => SendAssets(CurrentModule);

        private DelegateCommand _downloadAssetsCommand;
        public DelegateCommand DownloadAssetsCommand => _downloadAssetsCommand ??=
            new DelegateCommand(param => { DownloadAssets(); });
        private Task<bool> DownloadAssets() => DownloadAssets(CurrentModule);
        
        private DelegateCommand _downloadModuleCommand;
        public DelegateCommand DownloadModuleCommand => _downloadModuleCommand ??=
            new DelegateCommand(param => { DownloadModule(); });
        private Task<bool> DownloadModule() => DownloadModule(CurrentModule);

        private DelegateCommand _manageServiceCommand;
        public DelegateCommand ManageServiceCommand => _manageServiceCommand ??= new DelegateCommand(param =>
        {
            // The parameter is the Windows service name, the same names CheckServicesStatus polls.
            ManageService((string)param);
        });

        /// <summary>
        /// Toggles a service: Running means stop, and any other status (Stopped, Paused or a
        /// pending state) means start. The poll timer is stopped first so CheckServicesStatus does
        /// not run while the service changes, then the status is refreshed and the timer restarted
        /// even when the toggle throws.
        /// </summary>
        private async Task ManageService(string serviceName)
        {
            try
            {
                ValidatorTimer.Stop();
                await Task.Run(() =>
                {
                    using var sc = new ServiceController(serviceName);
                    if (sc.Status == ServiceControllerStatus.Running)
                    {
                        _stopService(serviceName);
                    }
                    else
                    {
                        _startService(serviceName);
                    }
                });
            }
            catch (Exception e)
            {
            }

            // This explicit refresh shows the new status at once instead of waiting for the next
            // timer tick.
            await CheckServicesStatus();
            ValidatorTimer.Start();
        }

        private DelegateCommand _setupServiceCommand;
        public DelegateCommand SetupServiceCommand => _setupServiceCommand ??= new DelegateCommand(param =>
        {
            SetupService((string)param);
        });

        /// <summary>
        /// Toggles installation the same way: an existing service is uninstalled and a missing one
        /// is installed, with the poll timer paused around the change.
        /// </summary>
        private async Task SetupService(string param)
        {
            try
            {
                ValidatorTimer.Stop();
                await Task.Run(() =>
                {
                    if (_doesServiceExist(param))
                    {
                        _uninstallService(param);
                    }
                    else
                    {
                        _installService(param);
                    }
                });
            }
            catch (Exception e)
            {
            }

            await CheckServicesStatus();
            ValidatorTimer.Start();
        }

        private DelegateCommand _openSettingsCommand;
        public DelegateCommand OpenSettingsCommand => _openSettingsCommand ??= new DelegateCommand(param =>
        {
            OpenSettings();
        });

        /// <summary>
        /// Opens the settings view in a fixed 800 by 900 child window, centered, with no minimize
        /// or maximize buttons. WindowsManager.OpenWindow receives the title.
        /// </summary>
        private void OpenSettings()
        {
            var settingsWindow = new Child(new Settings.Settings());
            settingsWindow.SetStaticDimensions(800, 900);
            settingsWindow.WindowState = WindowState.Normal;
            settingsWindow.ShowMaxRestoreButton = false;
            settingsWindow.ShowMinButton = false;
            settingsWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            WindowsManager.OpenWindow(settingsWindow, "SyncServer Settings");
        }
        #endregion

        #region Constructor
        /// <summary>
        /// The base constructor receives true, and CurrentModule is set before anything reads it.
        /// InitializeServer starts without being awaited, so the constructor returns before the
        /// connection string is set and the database list is loaded.
        /// </summary>
        public MainWindowViewModel() : base(true)
        {
            CurrentModule = Module.Client;
            InitializeServer();
            UpdateManagerSetup.Start();
        }

        /// <summary>
        /// Runs on each validation tick from the base class and reruns the full service status
        /// check.
        /// </summary>
        public override Task OnValidationTickElapsed()
        {
            return CheckServicesStatus();
        }

        /// <summary>
        /// Checks the six services one after another on a thread-pool thread. For each one,
        /// existence sets CanStart and the status comes from a ServiceController disposed right
        /// after. Because the properties are set one at a time, the UI can briefly show a mix of
        /// old and new values.
        /// </summary>
        public Task CheckServicesStatus()
        {
            return Task.Run(() =>
            {
                #region DynaDrTransferIn

                if (_doesServiceExist("DynaDrTransferIn"))
                {
                    using (var sc = new ServiceController("DynaDrTransferIn"))
                    {
                        // CanStart means only that the service is installed; it does not depend on
                        // the current status.
                        CanStartDynaDrTransferIn = true;
                        DynaDrTransferInStatus = sc.Status;
                    }
                }
                else
                {
                    CanStartDynaDrTransferIn = false;
                    DynaDrTransferInStatus = ServiceControllerStatus.Stopped;
                }

                #endregion

                #region DynaDrTransferOut

                if (_doesServiceExist("DynaDrTransferOut"))
                {
                    using (var sc = new ServiceController("DynaDrTransferOut"))
                    {
                        CanStartDynaDrTransferOut = true;
                        DynaDrTransferOutStatus = sc.Status;
                    }
                }
                else
                {
                    CanStartDynaDrTransferOut = false;
                    DynaDrTransferOutStatus = ServiceControllerStatus.Stopped;
                }

                #endregion
                
                #region DynaSync

                // DynaSyncUtils.IsEnabled can throw; any failure reports the switch as off and
                // lets the remaining checks continue.
                var isEnabled = false;
                try { isEnabled = DynaSyncUtils.IsEnabled; } catch { }
                IsDynaSyncEnabled = isEnabled;
                if (_doesServiceExist("DynaSync"))
                {
                    using (var sc = new ServiceController("DynaSync"))
                    {
                        CanStartDynaSync = true;
                        DynaSyncStatus = sc.Status;
                    }
                }
                else
                {
                    CanStartDynaSync = false;
                    DynaSyncStatus = ServiceControllerStatus.Stopped;
                }

                #endregion
                
                #region DynaCrons

                if (_doesServiceExist("DynaCrons"))
                {
                    using (var sc = new ServiceController("DynaCrons"))
                    {
                        CanStartDynaCrons = true;
                        DynaCronsStatus = sc.Status;
                    }
                }
                else
                {
                    CanStartDynaCrons = false;
                    DynaCronsStatus = ServiceControllerStatus.Stopped;
                }

                #endregion
                
                #region DynaConnector

                if (_doesServiceExist("DynaConnector"))
                {
                    using (var sc = new ServiceController("DynaConnector"))
                    {
                        CanStartDynaConnector = true;
                        DynaConnectorStatus = sc.Status;
                    }
                }
                else
                {
                    CanStartDynaConnector = false;
                    DynaConnectorStatus = ServiceControllerStatus.Stopped;
                }

                #endregion
                
                #region WMSAutoDocs

                var isWMSAutoDocsActive = false;
                // Any exception from AppSettings.GetValue for this key reads as inactive, so the
                // service check below still runs.
                try { isWMSAutoDocsActive = AppSettings.GetValue<bool>("WMSAutoDocs.IsActive"); } catch { }
                IsWMSAutoDocsEnabled = isWMSAutoDocsActive;
                if (_doesServiceExist("WMSAutoDocs"))
                {
                    using (var sc = new ServiceController("WMSAutoDocs"))
                    {
                        CanStartWMSAutoDocs = true;
                        WMSAutoDocsStatus = sc.Status;
                    }
                }
                else
                {
                    CanStartWMSAutoDocs = false;
                    WMSAutoDocsStatus = ServiceControllerStatus.Stopped;
                }

                #endregion
            });
            
        }


        /// <summary>
        /// Enumerates every installed service and compares names with string.Equals, which is
        /// ordinal and case-sensitive. The argument must therefore match the registered service
        /// name exactly; display names are not checked.
        /// </summary>
        private bool _doesServiceExist(string serviceName)
        {
            return ServiceController.GetServices().Any(serviceController => serviceController.ServiceName.Equals(serviceName));
        }

        /// <summary>
        /// Runs in order: it sets the sync-server connection string off the UI thread, reloads
        /// AvailableDatabases with it, then reads module versions. Only the version upload is left
        /// running in the background, and it catches its own exceptions.
        /// </summary>
        public async Task InitializeServer()
        {
            await Task.Run(() =>
            {
                DatabaseContextManager.SetSyncServerConnectionString();
            });
            await _getDatabases();
            await LoadCurrentModuleVersionsAsync();
            _ = Task.Run(async () => await SendCurrentModuleVersionsAsync());
        }

        /// <summary>
        /// Finds the module's setup folder from licence data. WMS and MT have their own keys, and
        /// Client or any other module uses the general key. In beta mode a Beta subfolder is
        /// appended and created, so a licence path of &lt;setup&gt; becomes &lt;setup&gt;\Beta.
        /// </summary>
        private string _setupPath(Module module)
        {
            var setupPathLicenseKey = module switch
            {
                Module.WMS => "Customer.WMSSetupPath",
                Module.MT => "Customer.MTSetupPath",
                _ => "Customer.SetupPath"
            };
            var setupPath = ProductActivator.GetActiveLicenseData<string>(setupPathLicenseKey);
            if (!ApplicationUpdatesStringsManager.IsBeta) return setupPath;
            setupPath = Path.Combine(setupPath, "Beta");
            Directory.CreateDirectory(setupPath);

            return setupPath;
        }

        /// <summary>
        /// Downloads the latest package for Client, WMS or MT, unpacks it over the setup folder and
        /// rewrites the deployment manifest; Server is refused with a message. It returns true on
        /// success. On any exception it shows the message for five seconds and returns false.
        /// </summary>
        private async Task<bool> DownloadModule(Module module)
        {
            try
            {
                IsDownloading = true;

                if (module == Module.Server)
                {
                    _updateProgress("What the actual fuck...", 0);
                    await Task.Delay(5000);
                    IsDownloading = false;
                    return false;
                }

                var setupDirectory = new DirectoryInfo(_setupPath(module));

                // The Client URL is the default, and WMS and MT replace it below.
                var client = new WebClient();

                var url = ApplicationUpdatesStringsManager.DownloadLatestVersion;
                if(module == Module.WMS) url = ApplicationUpdatesStringsManager.DownloadWMSLatestVersion;
                if (module == Module.MT) url = ApplicationUpdatesStringsManager.DownloadMTLatestVersion;

                var uri = new Uri(url);

                _updateProgress("Connecting..", 0);
                // Sizes are shown in whole megabytes by integer division, so 2,500,000 of
                // 10,000,000 bytes displays as 2/10Mb 25%.
                client.DownloadProgressChanged += (dSender, dE) => { _updateProgress($"Downloaded {dE.BytesReceived / 1000000}/{dE.TotalBytesToReceive / 1000000}Mb {dE.ProgressPercentage}%", dE.ProgressPercentage); };
                client.DownloadFileCompleted += (dSender, dE) => { _updateProgress($"Extracting..", 0); };

                // A new temp folder named after the process and the current file time keeps
                // repeated downloads apart, and the zip is saved inside its Data subfolder.
                var tmpDataDirectory = new DirectoryInfo(Path.Combine(Path.GetTempPath(), $"{Process.GetCurrentProcess().ProcessName}{DateTime.Now.ToFileTime()}", "Data"));
                tmpDataDirectory.Create();
                var zipFile = new FileInfo(Path.Combine(tmpDataDirectory.FullName, $"CustomerAssets.zip"));
                await client.DownloadFileTaskAsync(uri, zipFile.FullName);
                await Task.Run(() =>
                {
                    // The archive is extracted next to itself and then deleted, so only the
                    // unpacked content is copied into the setup folder; the temp tree is removed
                    // afterwards.
                    ZipFile.ExtractToDirectory(zipFile.FullName, tmpDataDirectory.FullName);
                    zipFile.Delete();
                    tmpDataDirectory.CopyAllTo(setupDirectory);
                    tmpDataDirectory.Delete(true);
                });

                // After the new files land, the matching manifest is pointed at them and signed
                // again. Modules not listed here skip this step.
                switch (module)
                {
                    case Module.Client:
                        await Task.Run(() => 
                            { 
                                _updateManifest(); 
                            });
                        break;
                    case Module.WMS:
                        await Task.Run(() => 
                            { 
                                _updateWMSManifest(); 
                            });
                        break;
                    case Module.MT:
                        await Task.Run(() => 
                        { 
                            _updateMTManifest(); 
                        });
                        break;
                }

                // Versions are read again from the updated manifests before the background upload,
                // so the upload carries the new numbers.
                await LoadCurrentModuleVersionsAsync();
                _ = Task.Run(async () => await SendCurrentModuleVersionsAsync());
                
                IsDownloading = false;
                return true;
            }
            catch (Exception e)
            {
                _updateProgress(e.Message, 0);
                await Task.Delay(5000);
                IsDownloading = false;
                return false;
            }
        }

        /// <summary>
        /// Republishes the Client deployment manifest with three mage calls in order. The first
        /// sets its provider URL to its own path in the setup folder, the second points it at the
        /// application manifest in the newest version folder, and the third signs it with the
        /// certificate file in the same folder. Signing comes last because each update edits the
        /// manifest XML, which would invalidate an earlier signature.
        /// </summary>
        private void _updateManifest()
        {
            var directory = _setupPath(Module.Client);
            var newVersion = _newestVersionFolderName(directory);
            var cmdPart1 = $@"-Update ""{directory}\JalvovikClient.application"" -ProviderURL ""{directory}\JalvovikClient.application""";
            var cmdPart2 = $@"-Update ""{directory}\JalvovikClient.application"" -AppManifest ""{directory}\Application Files\{newVersion}\JalvovikClient.exe.manifest""";
            var cmdPart3 = $@"-sign ""{directory}\JalvovikClient.application"" -CertFile ""{directory}\JalvovikPFX.pfx""";
            _runMage(cmdPart1);
            _runMage(cmdPart2);
            _runMage(cmdPart3);
        }
        /// <summary>
        /// Runs the same three-step manifest refresh as _updateManifest, using the WMS setup folder
        /// and file names.
        /// </summary>
        private void _updateWMSManifest()
        {
            var directory = _setupPath(Module.WMS);
            var newVersion = _newestVersionFolderName(directory);
            var cmdPart1 = $@"-Update ""{directory}\Jalvovik.WMS.application"" -ProviderURL ""{directory}\Jalvovik.WMS.application""";
            var cmdPart2 = $@"-Update ""{directory}\Jalvovik.WMS.application"" -AppManifest ""{directory}\Application Files\{newVersion}\Jalvovik.WMS.exe.manifest""";
            var cmdPart3 = $@"-sign ""{directory}\Jalvovik.WMS.application"" -CertFile ""{directory}\JalvovikPFX.pfx""";
            _runMage(cmdPart1);
            _runMage(cmdPart2);
            _runMage(cmdPart3);
        }
        /// <summary>
        /// Runs the same three-step manifest refresh as _updateManifest, using the MT setup folder
        /// and file names.
        /// </summary>
        private void _updateMTManifest()
        {
            var directory = _setupPath(Module.MT);
            var newVersion = _newestVersionFolderName(directory);
            var cmdPart1 = $@"-Update ""{directory}\Jalvovik.MT.application"" -ProviderURL ""{directory}\Jalvovik.MT.application""";
            var cmdPart2 = $@"-Update ""{directory}\Jalvovik.MT.application"" -AppManifest ""{directory}\Application Files\{newVersion}\Jalvovik.MT.exe.manifest""";
            var cmdPart3 = $@"-sign ""{directory}\Jalvovik.MT.application"" -CertFile ""{directory}\JalvovikPFX.pfx""";
            _runMage(cmdPart1);
            _runMage(cmdPart2);
            _runMage(cmdPart3);
        }

        // The version folders are named "{application}_1_0_0_10": they are ordered by that version, not as text.
        private static string _newestVersionFolderName(string directory) =>
            Directory.GetDirectories(Path.Combine(directory, "Application Files"))
                .Select(Path.GetFileName)
                .OrderByDescending(name => new Version(string.Join(".", name.Split('_').Skip(1))))
                .First();

        /// <summary>
        /// Starts mage by name without a shell and blocks until it exits. The exit code is not
        /// read, so a failing step does not stop the steps after it.
        /// </summary>
        private static void _runMage(string arguments)
        {
            using var process = Process.Start(new ProcessStartInfo("mage", arguments) { UseShellExecute = false });
            process?.WaitForExit();
        }

        /// <summary>
        /// Packs the current asset folders of Client, WMS or Server into a zip and mails it when a
        /// service mail sender is available; any other module is refused with a message. Client
        /// contributes its reports and templates, WMS its utilities folder, and Server whichever of
        /// the DRCorr, Import and Export folders exist beside the executable.
        /// </summary>
        private async Task SendAssets(Module module)
        {
            IsDownloading = true;
            if (new List<Module> { Module.Client, Module.Server, Module.WMS }.Contains(module) == false)
            {
                _updateProgress("Eh ades..", 0);
                IsDownloading = false;
                return;
            }

            try
            {
                // The temp folder name combines the company code and the file time, so each send
                // starts from an empty tree.
                var tmpDataDirectory = new DirectoryInfo(Path.Combine(Path.GetTempPath(), $"{CustomizedCode.CompanyCode}_{DateTime.Now.ToFileTime()}"));
                tmpDataDirectory.Create();

                _updateProgress("Cloning directories..", 0);

                await Task.Run(() =>
                {
                    if (module == Module.Client)
                    {
                        var clientReportsPath = DynaAssetsManager.GetClientReportsPath();
                        var clientTemplatesPath = DynaAssetsManager.GetClientTemplatesPath();
                    
                        _cloneDirectory(clientReportsPath, Path.Combine(tmpDataDirectory.FullName, $"{AssetType.Reports}"));
                        _cloneDirectory(clientTemplatesPath, Path.Combine(tmpDataDirectory.FullName, $"{AssetType.Templates}"));
                    }

                    if (module == Module.WMS)
                    {
                        var wmsUtilitiesPath = DynaAssetsManager.GetWMSUtilitiesPath();
                        _cloneDirectory(wmsUtilitiesPath, Path.Combine(tmpDataDirectory.FullName, $"{AssetType.WmsUtilities}"));
                    }

                    if (module == Module.Server)
                    {
                        var currentDirectory = AppDomain.CurrentDomain.BaseDirectory;
                        if (ZlpIOHelper.DirectoryExists(Path.Combine(currentDirectory, $"DRCorr")))
                        {
                            _cloneDirectory(Path.Combine(currentDirectory, $"DRCorr"), Path.Combine(tmpDataDirectory.FullName, $"DRCorr"));
                        }
                        if (ZlpIOHelper.DirectoryExists(Path.Combine(currentDirectory, $"Import")))
                        {
                            _cloneDirectory(Path.Combine(currentDirectory, $"Import"), Path.Combine(tmpDataDirectory.FullName, $"Import"));
                        }
                        if (ZlpIOHelper.DirectoryExists(Path.Combine(currentDirectory, $"Export")))
                        {
                            _cloneDirectory(Path.Combine(currentDirectory, $"Export"), Path.Combine(tmpDataDirectory.FullName, $"Export"));
                        }
                    }
                });

                _updateProgress("zipping all..", 0);

                // The archive path is fixed, so a leftover from an earlier send is deleted first,
                // because ZipFile.CreateFromDirectory throws if the destination already exists.
                var tmpUpdatedAssetsPath = ZlpPathHelper.Combine(Path.GetTempPath(), $"UpdatedAssets.zip");
                if (ZlpIOHelper.FileExists(tmpUpdatedAssetsPath))
                {
                    ZlpIOHelper.DeleteFile(tmpUpdatedAssetsPath);
                }

                await Task.Run(() =>
                {
                    ZipFile.CreateFromDirectory(tmpDataDirectory.FullName, tmpUpdatedAssetsPath);
                });
            

            
                _updateProgress($"trying to send email..", 0);
                // When no mail sender can be obtained, the zip is built and then deleted without
                // any error shown.
                if (ServiceMailHelper.TryGetServiceMailService(out var mailSender))
                {
                    var email = new Email();
                    email.Recipients.Add($"support@vendor.example");
                    email.Subject = $"{CustomizedCode.CompanyCode}: Aggiornati Assets {module}";
                    email.Body = $"Ciao collega umano, {Environment.NewLine}allego gli assets aggiornati del modulo {module} del cliente {CustomizedCode.CompanyCode}.{Environment.NewLine}{Environment.NewLine}Buon lavoro,{Environment.NewLine}PrileRen";
                    email.Attachments.Add(new Attachment(tmpUpdatedAssetsPath));
                    try
                    {
                        await mailSender.SendAsync(email);
                    }
                    finally
                    {
                        // The attachment keeps the zip open, and disposing it here releases the
                        // file so the deletion below can remove it.
                        email.Attachments.First().Dispose();
                    }
                }
                _updateProgress($"deleting files..", 0);
                // Cleanup failures are ignored here, so a mail that was sent is not reported as an
                // error.
                try
                {
                    ZlpIOHelper.DeleteDirectory(tmpDataDirectory.FullName, true);
                    ZlpIOHelper.DeleteFile(tmpUpdatedAssetsPath);
                }
                catch (Exception e)
                {
                }

                _updateProgress("", 0);
                IsDownloading = false;
            }
            catch (Exception e)
            {
                _updateProgress(e.Message, 0);
                IsDownloading = false;
            }
        }

        /// <summary>
        /// Copies a tree recursively, subfolders first and then the files at this level. File.Copy
        /// is called without overwrite, so a file already at the destination throws and ends the
        /// whole copy.
        /// </summary>
        private void _cloneDirectory(string root, string dest)
        {
            Directory.CreateDirectory(dest);
            foreach (var directory in Directory.GetDirectories(root))
            {
                string dirName = Path.GetFileName(directory);
                if (!Directory.Exists(Path.Combine(dest, dirName)))
                {
                    Directory.CreateDirectory(Path.Combine(dest, dirName));
                }

                _cloneDirectory(directory, Path.Combine(dest, dirName));
            }

            var files = Directory.GetFiles(root);
            foreach (var file in files)
            {
                File.Copy(file, Path.Combine(dest, Path.GetFileName(file)));
            }
        }

        /// <summary>
        /// Downloads the customer asset archive for the module and installs it. For Server it
        /// copies the archive's company-code subfolder over the application folder, reloads the
        /// appSettings and connectionStrings sections and reruns InitializeServer. For other
        /// modules it first archives the current assets to OldAssets.zip and then copies the new
        /// ones over them, and Client also receives the shared assets. On error it shows the
        /// message for five seconds and returns false.
        /// </summary>
        private async Task<bool> DownloadAssets(Module module)
        {
            try
            {
                IsDownloading = true;

                // The out value supplies the customer code for the download URL; the returned bool
                // is not checked.
                ProductActivator.HasActiveLicense(out var customerCode);
                var clientPath = $"Jalvovik{module}";
                // Builds the licence key suffix. For Client the module name is removed and the
                // suffix is just "Path"; other modules keep their name, so WMS gives "WMSPath" and
                // the key Customer.Assets.WMSPath.
                var setupPath = $"{module}Path".Replace(Module.Client.ToString(), string.Empty);
                string customerAssetsDirectoryPath;
                if (module == Module.Server)
                {
                    // Server assets go under CustomerAssets in the updates data directory instead
                    // of a licence-provided path.
                    customerAssetsDirectoryPath = Path.Combine(ApplicationUpdatesStringsManager.DataDirectory, "CustomerAssets");
                }
                else
                {
                    customerAssetsDirectoryPath = ProductActivator.GetActiveLicenseData<string>($"Customer.Assets.{setupPath}");
                }
                var customerAssetsDirectory = new DirectoryInfo(customerAssetsDirectoryPath);

                var url = ApplicationUpdatesStringsManager.GetCustomerAssets(customerCode, clientPath);
                var client = new WebClient();

                var uri = new Uri(url);

                _updateProgress("Connecting..", 0);
                client.DownloadProgressChanged += (dSender, dE) => { _updateProgress($"Downloaded {dE.BytesReceived / 1000000}/{dE.TotalBytesToReceive / 1000000}Mb {dE.ProgressPercentage}%", dE.ProgressPercentage); };
                client.DownloadFileCompleted += (dSender, dE) => { _updateProgress($"Extracting..", 0); };

                var tmpDataDirectory = new DirectoryInfo(Path.Combine(Path.GetTempPath(), $"{Process.GetCurrentProcess().ProcessName}{DateTime.Now.ToFileTime()}", "Data"));
                tmpDataDirectory.Create();
                var zipFile = new FileInfo(Path.Combine(tmpDataDirectory.FullName, $"CustomerAssets.zip"));
                await client.DownloadFileTaskAsync(uri, zipFile.FullName);

                var saveOldAssets = true;

                await Task.Run(() =>
                {
                    ZipFile.ExtractToDirectory(zipFile.FullName, tmpDataDirectory.FullName);
                    zipFile.Delete();

                    #region CWS Customer Assets

                    if (module == Module.Server)
                    {
                        var companyCode = ProductActivator.GetActiveLicenseData<string>("Customer.CompanyCode");
                        // Only the subfolder named after the licensed company code is used. When
                        // the archive has no such folder, nothing is copied, but the temp tree is
                        // still removed.
                        var backendCustomerAssetsDirectory = tmpDataDirectory.GetDirectories(companyCode).FirstOrDefault();

                        if (backendCustomerAssetsDirectory != null)
                        {
                            var backendDestinationPath = new ZlpDirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                            backendCustomerAssetsDirectory.CopyAllTo(backendDestinationPath);
                            // RefreshSection makes ConfigurationManager read these sections from
                            // disk again on the next access, so the copied configuration applies
                            // without a restart.
                            ConfigurationManager.RefreshSection("appSettings");
                            ConfigurationManager.RefreshSection("connectionStrings");
                        }

                        tmpDataDirectory.Delete(true);
                        // Returning here skips the old-assets archive and copy steps that apply to
                        // the other modules.
                        return;
                    }
                    

                    #endregion

                    if (saveOldAssets)
                    {
                        _updateProgress($"Saving Old Assets..", 0);

                        // Any earlier backup archive in the assets folder is replaced by this one.
                        var zipDestination = ZlpPathHelper.Combine(customerAssetsDirectory.FullName, "OldAssets.zip");
                        if (ZlpIOHelper.FileExists(zipDestination))
                        {
                            ZlpIOHelper.DeleteFile(zipDestination);
                        }

                        // The archive is built in the temp folder rather than in the folder being
                        // zipped, so it does not try to include itself; it is then moved into the
                        // assets folder.
                        var zipDestinationTmp = ZlpPathHelper.Combine(Path.GetTempPath(), "OldAssets.zip");
                        ZipFile.CreateFromDirectory(customerAssetsDirectory.FullName, zipDestinationTmp);
                        ZlpIOHelper.MoveFile(zipDestinationTmp, zipDestination, false);
                        ZlpIOHelper.DeleteFile(zipDestinationTmp);
                    }

                    _updateProgress($"Copying..", 0);
                    tmpDataDirectory.CopyAllTo(customerAssetsDirectory);
                    tmpDataDirectory.Delete(true);
                });

                // Server assets can change connection strings, so the database list and versions
                // are reloaded.
                if (module == Module.Server)
                {
                    await InitializeServer();
                }

                IsDownloading = false;

                // IsDownloading is cleared before the shared step, which sets it again for Client.
                return await DownloadSharedAssets(module);
            }
            catch (Exception e)
            {
                _updateProgress(e.Message, 0);
                await Task.Delay(5000);
                IsDownloading = false;
                return false;
            }
        }

        /// <summary>
        /// Only Client has shared assets, and every other module returns true at once. The shared
        /// archive is unpacked into the company code's BaseReports folder under the client assets
        /// directory.
        /// </summary>
        private async Task<bool> DownloadSharedAssets(Module module)
        {
            if (module != Module.Client) return true;

            try
            {
                IsDownloading = true;

                ProductActivator.HasActiveLicense(out var customerCode);
                var clientPath = $"Jalvovik{module}";
                var setupPath = $"{module}Path".Replace(Module.Client.ToString(), string.Empty);
                var customerAssetsDirectory = new DirectoryInfo(ProductActivator.GetActiveLicenseData<string>($"Customer.Assets.{setupPath}"));

                var url = ApplicationUpdatesStringsManager.GetCustomerSharedAssets(customerCode, clientPath);
                var client = new WebClient();

                var uri = new Uri(url);

                _updateProgress("Connecting..", 0);
                client.DownloadProgressChanged += (dSender, dE) => { _updateProgress($"Downloaded {dE.BytesReceived / 1000000}/{dE.TotalBytesToReceive / 1000000}Mb {dE.ProgressPercentage}%", dE.ProgressPercentage); };
                client.DownloadFileCompleted += (dSender, dE) => { _updateProgress($"Extracting..", 0); };

                var tmpDataDirectory = new DirectoryInfo(Path.Combine(Path.GetTempPath(), $"{Process.GetCurrentProcess().ProcessName}{DateTime.Now.ToFileTime()}", "Data"));
                tmpDataDirectory.Create();
                var zipFile = new FileInfo(Path.Combine(tmpDataDirectory.FullName, $"SharedCustomerAssets.zip"));
                await client.DownloadFileTaskAsync(uri, zipFile.FullName);

                await Task.Run(() =>
                {
                    ZipFile.ExtractToDirectory(zipFile.FullName, tmpDataDirectory.FullName);
                    zipFile.Delete();

                    tmpDataDirectory.CopyAllTo(Path.Combine(customerAssetsDirectory.FullName, CustomizedCode.CompanyCode, "BaseReports"));
                    tmpDataDirectory.Delete(true);
                });

                IsDownloading = false;

                return true;
            }
            catch (Exception e)
            {
                _updateProgress(e.Message, 0);
                await Task.Delay(5000);
                IsDownloading = false;
                return false;
            }
        }

        /// <summary>
        /// The only writer of DownloadMessage and DownloadPercentage, called both from WebClient
        /// progress events and from background steps.
        /// </summary>
        private void _updateProgress(string message, int percentage)
        {
            Dispatcher.CurrentDispatcher.Invoke(() =>
            {
                DownloadMessage = message;
                DownloadPercentage = percentage;
            });
        }

        /// <summary>
        /// Backs up CurrentDatabase through DatabaseOperations, reporting the percentage as it
        /// goes, then asks whether to upload the backup. Yes zips the backup and uploads it to
        /// Google Drive with progress. No opens Explorer on the backup's folder if the file exists.
        /// </summary>
        public async Task BackupDb()
        {
            IsUpdatingDb = true;
            if (CurrentDatabase == null)
            {
                _updateDatabaseProgress("Bro...", 0);
                await Task.Delay(5000);
                IsUpdatingDb = false;
                return;
            }

            // CatalogName is the SQL Server database name passed alongside the connection string.
            var database = CurrentDatabase.CatalogName;

            var backupPath = await DatabaseOperations.BackupDatabase(
                DatabaseContextManager.BuildSqlConnectionString(CurrentDatabase), 
                database, 
                progress => _updateDatabaseProgress($"Executing Backup... ({progress}%)", progress)
                );
        
            _updateDatabaseProgress("Backup completed!", 0);
            IsUpdatingDb = false;

            // Closing the dialog counts as No, which leads to the Explorer branch.
            var backupDialogOptions = new MetroDialogSettings
            {
                AffirmativeButtonText = "Yes",
                NegativeButtonText = "No",
                DialogResultOnCancel = MessageDialogResult.Negative,
            };
            var backupGoogleDialogResult = await DialogManager.ShowMessageAsync(CurrentWindow, "Upload Backup to GoogleDrive?", string.Empty, MessageDialogStyle.AffirmativeAndNegative, backupDialogOptions);
            if (backupGoogleDialogResult == MessageDialogResult.Affirmative)
            {
                IsUpdatingDb = true;
                _updateDatabaseProgress("", 0);
                try
                {
                    _updateDatabaseProgress("Zipping File..", 0);

                    string zipPath = String.Empty;

                    // zipPath is assigned inside the lambda, and the await ensures it is set
                    // before the upload reads it.
                    await Task.Run(() =>
                    {
                        zipPath = GoogleDriveOperations.ZipBackup(backupPath);
                    });

                    _updateDatabaseProgress("Zipping Completed!", 0);
                    await Task.Delay(1000);

                    _updateDatabaseProgress("Starting Upload..", 0);
                    // The third argument is null. The last two callbacks report upload percentage
                    // and completion through the database progress pair.
                    await Task.Run(() =>
                    {
                        GoogleDriveOperations.UploadFile(zipPath, "YOUR_BACKUP_FOLDER_ID", null,
                            progress => _updateDatabaseProgress($"Uploading backup... ({progress}%)", progress),
                            () => _updateDatabaseProgress("Upload Completed!", 0));
                    });
                    await Task.Delay(500);
                    IsUpdatingDb = false;
                }
                catch (Exception ex)
                {
                    _updateDatabaseProgress(ex.Message, 0);
                    await Task.Delay(5000);
                    IsUpdatingDb = false;
                }
            }
            else if (ZlpIOHelper.FileExists(backupPath))
            {
                // Explorer receives the backup's folder path as its argument and opens that
                // folder.
                Process.Start(new ProcessStartInfo() {
                    Arguments = ZlpPathHelper.GetDirectoryPathNameFromFilePath(backupPath),
                    FileName = "explorer.exe"
                });
            }
        }

        /// <summary>
        /// Applies every downloaded SQL update newer than the database's recorded version. Each
        /// version's scripts run and are committed, then the new version number is saved in the
        /// authentication store. A failure therefore stops at the last completed version, and a
        /// later run resumes from there.
        /// </summary>
        private async Task UpdateDb()
        {
            IsUpdatingDb = true;
            if (CurrentDatabase == null)
            {
                _updateDatabaseProgress("Bro...", 0);
                await Task.Delay(5000);
                IsUpdatingDb = false;
                return;
            }

            var sqlUpdates = await _downloadSqlUpdates();

            // A null or empty folder path means the download failed, and its message stays visible
            // during the final wait.
            if (!string.IsNullOrEmpty(sqlUpdates))
            {
                _updateDatabaseProgress("Starting update..", 0);

                // The id and connection string are captured on the calling thread before the work
                // moves into Task.Run.
                var databaseId = CurrentDatabase.Id;
                var connectionString = DatabaseContextManager.BuildSqlConnectionString(CurrentDatabase);

                await Task.Run(() =>
                {
                    var server = new Server(new ServerConnection(new SqlConnection(connectionString)
                    ));

                    try
                    {
                        // The database record is loaded again in a new context along with its
                        // DatabaseType, whose container and name select the script subfolders. Its
                        // stored Version is the starting point.
                        using var dbcontext = new AuthenticationDatabaseContainer();
                        var database = dbcontext.Databases
                            .Where(x => x.Id == databaseId)
                            .Include(nameof(Database.DatabaseType))
                            .FirstOrDefault();

                        _iterateSqlUpdatesVersionFolders(new Version(database.Version), null, sqlUpdates, 
                            database.DatabaseType.DatabaseContainer, database.DatabaseType.Name, (version, sql) =>
                        {
                            _updateDatabaseProgress($"updating to version {version}", 0);
                            // A header comment naming the version is placed before the batch.
                            var executionSql = $"-- updates to version {version}\n\n{sql}";
                            server.ConnectionContext.ExecuteNonQuery(executionSql);
                            server.ConnectionContext.CommitTransaction();

                            database.Version = version.ToString();
                            dbcontext.SaveChanges();
                            _updateDatabaseProgress($"updated to version {version}!!!!", 0);
                        });

                        _updateDatabaseProgress("updating completed!", 0);
                    }
                    catch (Exception e)
                    {
                        // On failure the message is shown and the transaction rolled back;
                        // versions committed earlier stay applied and recorded.
                        _updateDatabaseProgress(e.Message ?? "", 0);
                        server.ConnectionContext.RollBackTransaction();
                    }
                    finally
                    {
                        // The SMO connection is closed on both the success and the failure path.
                        server.ConnectionContext.Disconnect();
                    }
                });
            }

            // The final five-second wait runs on every path, so the last message can be read
            // before the busy flag clears.
            await Task.Delay(5000);
            IsUpdatingDb = false;
        }

        private async Task RunViewsAndFunctions(string mode)
        {
            IsUpdatingDb = true;
            if (CurrentDatabase == null)
            {
                _updateDatabaseProgress("Bro...", 0);
                await Task.Delay(5000);
                IsUpdatingDb = false;
                return;
            }

            // A failed download returns null, which skips both modes and goes straight to the
            // final wait.
            var viewsAndFunctions = await _downloadViewsAndFunctions();

            if (!string.IsNullOrEmpty(viewsAndFunctions))
            {
                if (mode == "Run")
                {
                    _updateDatabaseProgress("Starting run..", 0);

                    var databaseId = CurrentDatabase.Id;
                    var connectionString = DatabaseContextManager.BuildSqlConnectionString(CurrentDatabase);

                    await Task.Run(() =>
                    {
                        // Errors from the last pass are written to a timestamped temp .sql file
                        // and opened, so the user sees which scripts still fail.
                        StringBuilder errorLogFile = _tryRunViewsAndFunctions(connectionString, viewsAndFunctions);
                        if (errorLogFile.Length > 0)
                        {
                            Process.Start(_getFilePath(errorLogFile.ToString(), $"ViewsErrors_{DateTime.Now:ddMMyyyyHHmmss}.sql"));
                            _updateDatabaseProgress("Cry baby...", 0);
                        }
                        else
                        {
                            _updateDatabaseProgress("running completed!", 0);
                        }
                    });
                }
                else if(mode == "File")
                {
                    // File mode writes a script of :r include lines pointing at the downloaded
                    // files, for running in SQLCMD mode, and opens it.
                    var viewsAndFunctionsSql = _getSQLViewsAndFunctionsSqlCommand(viewsAndFunctions);
                    Process.Start(_getFilePath(viewsAndFunctionsSql, $"ViewsAndFunctions.sql"));
                }
            }

            await Task.Delay(5000);
            IsUpdatingDb = false;
        }

        /// <summary>
        /// Runs every script once per pass and commits each one separately. A failing script is
        /// rolled back and logged as a comment block with its file name and the chain of exception
        /// messages, followed by a :r include line and GO, so the log can itself be run in SQLCMD
        /// mode.
        /// </summary>
        private StringBuilder _tryRunViewsAndFunctions(string connectionString, string viewsAndFunctions, int retryCount = 0)
        {
            var server = new Server(new ServerConnection(new SqlConnection(connectionString)));
            var logFile = new StringBuilder();
            _iterateViewsAndFunctionsFolders(viewsAndFunctions, zlpFileInfo =>
            {
                try
                {
                    server.ConnectionContext.ExecuteNonQuery(_getSQLContent(zlpFileInfo, false));
                    server.ConnectionContext.CommitTransaction();
                }
                catch (Exception e)
                {
                    server.ConnectionContext.RollBackTransaction();
                    logFile.AppendLine("/*");
                    logFile.AppendLine(zlpFileInfo.Name ?? "");
                    logFile.AppendLine();
                    logFile.AppendLine("Errors:");
                    _navigateException(logFile, e);
                    logFile.AppendLine("*/");

                    logFile.AppendLine();
                    logFile.AppendLine(_getSQLContent(zlpFileInfo, true));
                    logFile.AppendLine("GO");
                    logFile.AppendLine();
                }
            });
            server.ConnectionContext.Disconnect();
            // Any failure repeats the whole pass, so a script that failed because an object it
            // references was created later in the pass can succeed once that object exists.
            // retryCount goes 0, 1, 2, 3, 4; after a failing fifth pass, 4 <= 3 is false, and only
            // that pass's log is returned.
            if (logFile.Length > 0 && retryCount <= 3)
            {
                logFile = _tryRunViewsAndFunctions(connectionString, viewsAndFunctions, ++retryCount);
            }

            return logFile;
        }

        /// <summary>
        /// Appends the message of the exception and then of each inner exception, outermost first,
        /// one per line.
        /// </summary>
        private void _navigateException(StringBuilder logFile, Exception ex)
        {
            logFile.AppendLine(ex.Message);
            if(ex.InnerException != null) _navigateException(logFile, ex.InnerException);
        }

        /// <summary>
        /// Visits the files in a fixed order (Functions, then Views, then DynaSearchs), so
        /// functions are created before views within a pass.
        /// </summary>
        private void _iterateViewsAndFunctionsFolders(string viewsAndFunctions, Action<ZlpFileInfo> action)
        {
            var functionsDirectory = new ZlpDirectoryInfo(ZlpPathHelper.Combine(viewsAndFunctions, "Functions"));
            foreach (var zlpFileInfo in functionsDirectory.GetFiles())
            {
                action.Invoke(zlpFileInfo);
            }

            var viewsDirectory = new ZlpDirectoryInfo(ZlpPathHelper.Combine(viewsAndFunctions, "Views"));
            foreach (var zlpFileInfo in viewsDirectory.GetFiles())
            {
                action.Invoke(zlpFileInfo);
            }

            var searchsDirectory = new ZlpDirectoryInfo(ZlpPathHelper.Combine(viewsAndFunctions, "DynaSearchs"));
            foreach (var zlpFileInfo in searchsDirectory.GetFiles())
            {
                action.Invoke(zlpFileInfo);
            }
        }

        /// <summary>
        /// Builds the File-mode script: one include line per file in folder order, each followed by
        /// GO and a blank line.
        /// </summary>
        private string _getSQLViewsAndFunctionsSqlCommand(string viewsAndFunctions)
        {
            var sqlCommand = new StringBuilder();
            sqlCommand.AppendLine("-- Functions");

            _iterateViewsAndFunctionsFolders(viewsAndFunctions, zlpFileInfo =>
            {
                sqlCommand.AppendLine(_getSQLContent(zlpFileInfo, true));
                sqlCommand.AppendLine("GO");
                sqlCommand.AppendLine("");
            });

            return sqlCommand.ToString();
        }

        /// <summary>
        /// With sqlCmd true it returns a SQLCMD include directive with the quoted full path. With
        /// sqlCmd false it returns the file's text followed by a newline.
        /// </summary>
        private string _getSQLContent(ZlpFileInfo zlpFileInfo, bool sqlCmd)
        {
            if (sqlCmd)
            {
                return $":r \"{zlpFileInfo.FullName}\"";
            }
            else
            {
                using FileStream fs = zlpFileInfo.OpenRead();
                using StreamReader reader = new StreamReader(fs);

                return reader.ReadToEnd() + Environment.NewLine;
            }
        }

        /// <summary>
        /// Writes content to a file of the given name in the temp folder, replacing any earlier
        /// one. The writer is disposed when the method returns, so the file is complete before the
        /// caller opens it.
        /// </summary>
        private string _getFilePath(string content, string name)
        {
            var filePath = Path.Combine(Path.GetTempPath(), name);
            
            using var sw = new StreamWriter(filePath);
            sw.WriteLine(content);
            return filePath;
        }

        /// <summary>
        /// Downloads the SQL updates archive, unpacks it into SqlUpdates under the updates data
        /// directory and returns that folder's path. On any failure it shows the message and
        /// returns null, which UpdateDb treats as nothing to apply.
        /// </summary>
        private async Task<string> _downloadSqlUpdates()
        {
            try
            {
                ProductActivator.HasActiveLicense(out var customerCode);
                var dataDirectory = new ZlpDirectoryInfo(ApplicationUpdatesStringsManager.DataDirectory);

                var url = ApplicationUpdatesStringsManager.DownloadSqlUpdates;
                var client = new WebClient();

                var uri = new Uri(url);

                _updateDatabaseProgress("Connecting..", 0);
                client.DownloadProgressChanged += (dSender, dE) => { _updateDatabaseProgress($"Downloaded {dE.BytesReceived / 1000000}/{dE.TotalBytesToReceive / 1000000}Mb {dE.ProgressPercentage}%", dE.ProgressPercentage); };
                client.DownloadFileCompleted += (dSender, dE) => { _updateDatabaseProgress($"Extracting..", 0); };

                var tmpDataDirectory = new ZlpDirectoryInfo(Path.Combine(Path.GetTempPath(), $"{Process.GetCurrentProcess().ProcessName}{DateTime.Now.ToFileTime()}", "Data"));
                tmpDataDirectory.Create();
                var zipFile = new ZlpFileInfo(Path.Combine(tmpDataDirectory.FullName, $"SqlUpdates.zip"));
                await client.DownloadFileTaskAsync(uri, zipFile.FullName);

                var sqlUpdatesFolderPath = await Task.Run(() =>
                {
                    ZipFile.ExtractToDirectory(zipFile.FullName, tmpDataDirectory.FullName);
                    zipFile.Delete();

                    var finalFolder = new ZlpDirectoryInfo(Path.Combine(dataDirectory.FullName, "SqlUpdates"));
                    tmpDataDirectory.CopyAllTo(finalFolder);
                    tmpDataDirectory.Delete(true);

                    return finalFolder.FullName;
                });

                return sqlUpdatesFolderPath;
            }
            catch (Exception e)
            {
                _updateDatabaseProgress(e.Message ?? "", 0);
            }

            return null;
        }
        
        /// <summary>
        /// Follows the same flow as _downloadSqlUpdates for the views and functions archive, which
        /// is copied into ViewsAndFunctions.
        /// </summary>
        private async Task<string> _downloadViewsAndFunctions()
        {
            try
            {
                ProductActivator.HasActiveLicense(out var customerCode);
                var dataDirectory = new ZlpDirectoryInfo(ApplicationUpdatesStringsManager.DataDirectory);

                var url = ApplicationUpdatesStringsManager.DownloadViewsAndFunctions;
                var client = new WebClient();

                var uri = new Uri(url);

                _updateDatabaseProgress("Connecting..", 0);
                client.DownloadProgressChanged += (dSender, dE) => { _updateDatabaseProgress($"Downloaded {dE.BytesReceived / 1000000}/{dE.TotalBytesToReceive / 1000000}Mb {dE.ProgressPercentage}%", dE.ProgressPercentage); };
                client.DownloadFileCompleted += (dSender, dE) => { _updateDatabaseProgress($"Extracting..", 0); };

                var tmpDataDirectory = new ZlpDirectoryInfo(Path.Combine(Path.GetTempPath(), $"{Process.GetCurrentProcess().ProcessName}{DateTime.Now.ToFileTime()}", "Data"));
                tmpDataDirectory.Create();
                var zipFile = new ZlpFileInfo(Path.Combine(tmpDataDirectory.FullName, $"ViewsAndFunctions.zip"));
                await client.DownloadFileTaskAsync(uri, zipFile.FullName);

                var viewsAndFunctionsFolderPath = await Task.Run(() =>
                {
                    ZipFile.ExtractToDirectory(zipFile.FullName, tmpDataDirectory.FullName);
                    zipFile.Delete();

                    var finalFolder = new ZlpDirectoryInfo(Path.Combine(dataDirectory.FullName, "ViewsAndFunctions"));
                    tmpDataDirectory.CopyAllTo(finalFolder);
                    tmpDataDirectory.Delete(true);

                    return finalFolder.FullName;
                });

                return viewsAndFunctionsFolderPath;
            }
            catch (Exception e)
            {
                _updateDatabaseProgress(e.Message ?? "", 0);
            }

            return null;
        }


        /// <summary>
        /// The only writer of the database progress pair; it also carries the download progress of
        /// the SQL archives.
        /// </summary>
        private void _updateDatabaseProgress(string message, int percentage)
        {
            Dispatcher.CurrentDispatcher.Invoke(() =>
            {
                UpdatingDbMessage = message;
                UpdatingDbPercentage = percentage;
            });
        }

        /// <summary>
        /// Reloads AvailableDatabases in place, so bindings keep the same collection. The
        /// connection string is the entry keyed by the container class name. First throws if that
        /// entry is missing, which is caught and shown as a database message and leaves the list
        /// empty.
        /// </summary>
        private async Task _getDatabases()
        {
            try
            {
                AvailableDatabases.Clear();

                var connectionString = DatabaseContextManager.ConnectionStringsManager.ConnectionStrings.First(x=>x.Key == nameof(AuthenticationDatabaseContainer)).Value;
                using (var dbContext = new AuthenticationDatabaseContainer(connectionString))
                {
                    var availableDatabases = await dbContext.Databases.Where(x => !x.isDeleted).ToListAsync();
                    foreach (var database in availableDatabases)
                    {
                        if (DatabaseContextManager.IsCatalogAllowed(database.CatalogName))
                        {
                            AvailableDatabases.Add(database);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _updateDatabaseProgress(e.Message, 0);
            }
        }

        /// <summary>
        /// For each version to apply, finds its folder by the four-part name and joins its update
        /// files, separated by blank lines, in the order GetVersionUpdateFiles gives. It then
        /// passes the version and the SQL to the callback. Folder names need all four parts: a
        /// Version parsed from 1.2.3 has Revision -1, so the rebuilt name 1.2.3.-1 matches nothing
        /// and First throws.
        /// </summary>
        private static void _iterateSqlUpdatesVersionFolders(Version oldVersion, Version newVersion, string dataUpdatesFolder, string dbStructure, string dbType,
            Action<Version, string> sqlUpdatesVersionCallback)
        {
            foreach (var version in GetVersionsToApply(oldVersion, newVersion, dataUpdatesFolder))
            {
                var sql = new StringBuilder();
                foreach (var versionUpdateFile in GetVersionUpdateFiles(
                    new DirectoryInfo(dataUpdatesFolder).GetDirectories($"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}").First(), dbStructure, dbType))
                {
                    using var fs = versionUpdateFile.OpenRead();
                    using var reader = new StreamReader(fs);
                    sql.Append(reader.ReadToEnd() + "\n\n");
                }

                sqlUpdatesVersionCallback.Invoke(version, sql.ToString());
            }
        }

        public static IEnumerable<Version> GetVersionsToApply(Version fromVersion, Version toVersion, string dataUpdatesFolder)
        {
            if (toVersion == null)
            {
                return new DirectoryInfo(dataUpdatesFolder).GetDirectories()
                    .Where(x => !x.Name.Contains("x"))
                    .Select(directory => new Version(directory.Name))
                    .OrderBy(version => version.Major)
                    .ThenBy(version => version.Minor)
                    .ThenBy(version => version.Build)
                    .ThenBy(version => version.Revision)
                    .Where(version => version.CompareTo(fromVersion) > 0);
            }
            else
            {
                return new DirectoryInfo(dataUpdatesFolder).GetDirectories()
                    .Where(x => !x.Name.Contains("x"))
                    .Select(directory => new Version(directory.Name))
                    .OrderBy(version => version.Major)
                    .ThenBy(version => version.Minor)
                    .ThenBy(version => version.Build)
                    .ThenBy(version => version.Revision)
                    .Where(version => version.CompareTo(fromVersion) > 0 && version.CompareTo(toVersion) <= 0);
            }
        }

        /// <summary>
        /// Yields a version's scripts in execution order: the files in the container's Procedures
        /// folder, then StructureUpdates.sql, then the files in Constraints, then DataUpdates.sql
        /// from the database-type subfolder. Procedures, StructureUpdates and Constraints are
        /// optional. The container folder, the type folder and DataUpdates.sql are required, and
        /// First throws when one is missing; as an iterator, these checks run only once enumeration
        /// starts.
        /// </summary>
        public static IEnumerable<FileInfo> GetVersionUpdateFiles(DirectoryInfo versionDirectory, string dbStructure, string dbType)
        {
            DirectoryInfo databaseContainerDirectory = versionDirectory.GetDirectories(dbStructure ?? String.Empty).First();
            DirectoryInfo databaseTypeDirectory = databaseContainerDirectory.GetDirectories(dbType ?? String.Empty).First();

            var procedures = databaseContainerDirectory.GetDirectories("Procedures").FirstOrDefault();
            if (procedures != null)
                foreach (FileInfo fileInfo in procedures.GetFiles())
                {
                    yield return fileInfo;
                }


            var structureUpdatesFile = databaseContainerDirectory.GetFiles("StructureUpdates.sql").FirstOrDefault();
            if (structureUpdatesFile?.Exists == true)
                yield return structureUpdatesFile;

            var constraints = databaseContainerDirectory.GetDirectories("Constraints").FirstOrDefault();
            if (constraints != null)
                foreach (FileInfo fileInfo in constraints.GetFiles())
                {
                    yield return fileInfo;
                }

            var dataUpdatesFile = databaseTypeDirectory.GetFiles("DataUpdates.sql").First();
            yield return dataUpdatesFile;
        }
        
        /// <summary>
        /// Install, uninstall, stop and start all delegate to App.Services through _manageService.
        /// </summary>
        private void _installService(string name)
        {
            _manageService(() => App.Services.Install(name));
        }

        private void _uninstallService(string name)
        {
            _manageService(() => App.Services.Uninstall(name));
        }
        
        private void _stopService(string name)
        {
            _manageService(() => App.Services.Stop(name));
        }

        private void _startService(string name)
        {
            _manageService(() => App.Services.Start(name));
        }

        /// <summary>
        /// Errors from the action are shown in a message box and not rethrown. The callers' catch
        /// blocks therefore do not see them, and the status refresh still runs.
        /// </summary>
        private void _manageService(Action action)
        {
            try
            {
                action.Invoke();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }

        
        #endregion

        /// <summary>
        /// Holds one row per module with a readable version; LoadCurrentModuleVersionsAsync fills
        /// it and SendCurrentModuleVersionsAsync posts it.
        /// </summary>
        private ObservableCollection<JalvovikVersionDto> _currentModuleVersions;
        public ObservableCollection<JalvovikVersionDto> CurrentModuleVersions
        {
            get => _currentModuleVersions ??= new ObservableCollection<JalvovikVersionDto>();
            set
            {
                _currentModuleVersions = value;
                NotifyPropertyChanged(nameof(CurrentModuleVersions));
            }
        }

        /// <summary>
        /// Reads the versions off the UI thread, then clears and refills the same collection
        /// through Application.Current.Dispatcher, because a bound ObservableCollection has to
        /// change on the UI thread.
        /// </summary>
        private async Task LoadCurrentModuleVersionsAsync()
        {
            var versions = await Task.Run(() => GetCurrentModuleVersions());

            Application.Current.Dispatcher.Invoke(() =>
            {
                CurrentModuleVersions.Clear();
                foreach (var v in versions)
                    CurrentModuleVersions.Add(v);
            });
        }

        /// <summary>
        /// Builds rows for client, mt, server and wms that share one UTC timestamp, then keeps only
        /// rows that have both a company code and a version. If CustomizedCode.CompanyCode throws,
        /// every row is dropped and nothing is posted. A module whose manifest is missing drops
        /// only its own row.
        /// </summary>
        private List<JalvovikVersionDto> GetCurrentModuleVersions()
        {
            string companyCode;
            try { companyCode = CustomizedCode.CompanyCode; } catch { companyCode = null; }
            var now = DateTime.UtcNow;

            var rows = new List<JalvovikVersionDto>
            {
                new JalvovikVersionDto
                {
                    Type = "client",
                    Version = GetClickOnceApplicationVersionSafe("Customer.SetupPath", "JalvovikClient.application"),
                    CompanyCode = companyCode,
                    Date = now
                },
                new JalvovikVersionDto
                {
                    Type = "mt",
                    Version = GetClickOnceApplicationVersionSafe("Customer.MTSetupPath", "Jalvovik.MT.application"),
                    CompanyCode = companyCode,
                    Date = now
                },
                new JalvovikVersionDto
                {
                    Type = "server",
                    Version = GetServerVersion(),
                    CompanyCode = companyCode,
                    Date = now
                },
                new JalvovikVersionDto
                {
                    Type = "wms",
                    Version = GetClickOnceApplicationVersionSafe("Customer.WMSSetupPath", "Jalvovik.WMS.application"),
                    CompanyCode = companyCode,
                    Date = now
                }
            }.Where(x => !string.IsNullOrWhiteSpace(x.Type));

            var valid = rows
                .Where(x => !string.IsNullOrWhiteSpace(x.CompanyCode))
                .Where(x => !string.IsNullOrWhiteSpace(x.Version))
                .ToList();

            return valid;
        }

        /// <summary>
        /// Uses the updates manager's version if it has one, and otherwise the executing assembly's
        /// version. Any exception yields null, which removes the server row.
        /// </summary>
        private string GetServerVersion()
        {
            try
            {
                if (ApplicationUpdatesManager.CurrentVersion != null)
                    return ApplicationUpdatesManager.CurrentVersion.ToString();

                var v = Assembly.GetExecutingAssembly().GetName().Version;
                return v?.ToString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Also wraps the licence lookup, so a missing licence key gives null instead of an
        /// exception.
        /// </summary>
        private string GetClickOnceApplicationVersionSafe(string setupPathLicenseKey, string applicationFileName)
        {
            try
            {
                var setupPath = ProductActivator.GetActiveLicenseData<string>(setupPathLicenseKey);
                return GetClickOnceApplicationVersion(setupPath, applicationFileName);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Loads the deployment manifest as XML and returns the version attribute of its first
        /// assemblyIdentity in the asm.v1 namespace. A blank path, a missing file, a missing
        /// element or attribute, or unreadable XML all give null.
        /// </summary>
        private string GetClickOnceApplicationVersion(string setupPath, string applicationFileName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(setupPath))
                    return null;

                var appManifestPath = Path.Combine(setupPath, applicationFileName);
                if (!File.Exists(appManifestPath))
                    return null;

                var xDoc = XDocument.Load(appManifestPath);
                var asmv1 = (XNamespace)"urn:schemas-microsoft-com:asm.v1";

                var identity = xDoc
                    .Descendants(asmv1 + "assemblyIdentity")
                    .FirstOrDefault();

                if (identity == null)
                    return null;

                var versionAttr = identity.Attribute("version");
                if (versionAttr == null || string.IsNullOrWhiteSpace(versionAttr.Value))
                    return null;

                return versionAttr.Value;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Posts the rows as indented JSON with a 15-second timeout, and sends nothing when there
        /// are no rows. A non-success status makes EnsureSuccessStatusCode throw; that and every
        /// other exception are caught here, so callers never see a failure.
        /// </summary>
        private async Task SendCurrentModuleVersionsAsync()
        {
            try
            {
                // ToList takes a copy of the rows first, because this runs on a background task
                // while the UI thread may be refilling the collection.
                var payload = CurrentModuleVersions.ToList();
                if (payload.Count == 0)
                    return;

                const string url = "https://api.vendor.example/v1/module-version";
                var jsonPayload = JsonConvert.SerializeObject(payload, Formatting.Indented);

                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(15);

                var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
                var response = await client.PostAsync(url, content);

                response.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// One payload row; the JsonProperty attributes give the posted JSON the camelCase names
        /// type, version, companyCode and date.
        /// </summary>
        public class JalvovikVersionDto
        {
            [JsonProperty("type")]
            public string Type { get; set; }

            [JsonProperty("version")]
            public string Version { get; set; }

            [JsonProperty("companyCode")]
            public string CompanyCode { get; set; }

            [JsonProperty("date")]
            public DateTime Date { get; set; }
        }
    }
}
