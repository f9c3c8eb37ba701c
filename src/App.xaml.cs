/*
 * Starts the WPF application and keeps it updated and relaunched. The constructor checks the
 * customer config fragments and hooks both unhandled-exception handlers. OnStartup shows a splash
 * and, on a worker thread, restores services if needed, starts the updater control and enforces
 * product activation, then opens the main window. Closing that first splash starts a timer that
 * runs the update process every few seconds; its callbacks uninstall services before an install
 * and restore them on error. The crash handlers build restart arguments from the update manager
 * and settings, and relaunch the executable.
 */
using ERP.Core.Components;
using ERP.Domain;
using ERP.Domain.Components;
using ERP.Domain.DatabaseContextManager;
using ERP.Domain.Helpers;
using ERP.Domain.Utilities;
using ERP.Domain.Windows;
using Microsoft.VisualBasic;
using System;
using System.Deployment.Application;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Threading.Tasks;
using System.Windows;
using ZetaLongPaths;
using Application = System.Windows.Application;

namespace PrileRen
{
	public partial class App : Application
	{
		//============================================================================= Static stuff
		internal static readonly WindowsServices Services = new WindowsServices
		(
			"PrileRen",
			new[]
			{
				"DynaDrTransferIn",
				"DynaDrTransferOut",
				"DynaSync",
				"DynaCrons",
				"DynaConnector",
				"WMSAutoDocs",
			}
		);

		//--------------------------------------------------------------------------------------------------
		//============================================================================= Instance stuff
		private System.Timers.Timer _updatesMonitoringTimer;
		/// <summary>
		/// True only after TryBeginInstall succeeded; the error callback uses it to decide whether
		/// EndInstall is owed, then clears it.
		/// </summary>
		private bool _manualInstallStarted;
		private readonly bool _customerAssetsAreMissing;

		//--------------------------------------------------------------------------------------------------
		private Splash _splash = new();

		public App()
		{
			// Checked before any window exists, but the warning waits until the main window is
			// visible.
			_customerAssetsAreMissing = !ConfigFragments.EnsureAllExist();
			// The dispatcher handler covers UI-thread exceptions, and the AppDomain handler covers
			// exceptions on other threads.
			DispatcherUnhandledException += _onDispatcherUnhandledException;
			AppDomain.CurrentDomain.UnhandledException += _onUnhandledException;
		}

		//--------------------------------------------------------------------------------------------------
		protected override async void OnStartup(StartupEventArgs e)
		{
			// Subscribed before Show so that the Close at the end of startup starts update
			// monitoring.
			_splash.Closed += _onSplashClosed;
			_splash.Dispatcher.Invoke(() => _splash.Description.Text = "Starting PrileRen..");
			_splash.Show();
			// The startup work runs on the thread pool, so every splash text change is marshalled
			// back through the splash dispatcher.
			await Task.Run(() =>
			{
				Process.GetCurrentProcess().KillSiblings();
				// A pending service restore runs before the updater control starts.
				if (Services.IsRestorePending)
				{
					_splash.Dispatcher.Invoke(() => _splash.Description.Text = "Reinstalling services..");
					Services.RestoreAfterUpdate();
					_splash.Dispatcher.Invoke(() => _splash.Description.Text = "Starting PrileRen..");
				}
				// The first callback copies the persisted license, and the second restarts the
				// process through WinForms.
				UpdaterControl.Start
				(
					"PrileRen",
					() => _carryLicenseAcross(),
					() => System.Windows.Forms.Application.Restart()
				);
				// This blocks the worker until a license is active, so the main window is created
				// only after activation.
				_requireProductActivation();
			});
			var window = new MainWindow();
			MainWindow = window;
			window.Show();
			// This raises Closed, and _onSplashClosed then starts monitoring every 5000 ms.
			_splash.Close();
			if(_customerAssetsAreMissing)
			{
				MessageBox.Show
				(
					"Gli asset del cliente non sono ancora stati scaricati: questa installazione non ha ancora" +
					" ne' stringhe di connessione ne' impostazioni." + Environment.NewLine + Environment.NewLine +
					"Scaricali da Setup Center -> Assets, poi riavvia PrileRen.",
					"Configurazione non ancora scaricata",
					MessageBoxButton.OK,
					MessageBoxImage.Exclamation
				);
			}
		}

		//--------------------------------------------------------------------------------------------------
		private void _requireProductActivation()
		{
			// An active license skips the prompt; otherwise the input box repeats while activation
			// returns Failed, and any other status shows the success message.
			if(ProductActivator.HasActiveLicense()) return;
			while(ProductActivator.ActivateLicense(Interaction.InputBox("Inserisci il codice licenza", "Attivazione prodotto")) == ProductActivationStatus.Failed)
			{
				MessageBox.Show("Attivazione fallita");
			}
			MessageBox.Show("Attivato con successo!");
		}

		//--------------------------------------------------------------------------------------------------
		private void _onSplashClosed(object sender, EventArgs e)
		{
			// Detached so monitoring starts only once, even though later update splashes also
			// close.
			_splash.Closed -= _onSplashClosed;
			_startUpdatesMonitoring(5000);
		}

		//--------------------------------------------------------------------------------------------------
		private void _onSplashUpdateClosed(object sender, EventArgs e)
		{
			// Only detaches itself, leaving the update splash with no further close behaviour.
			_splash.Closed -= _onSplashUpdateClosed;
		}

		private void _startUpdatesMonitoring(int interval)
		{
			// With interval 5000, Elapsed fires on a thread-pool thread about every five seconds.
			_updatesMonitoringTimer = new System.Timers.Timer(interval);
			_updatesMonitoringTimer.Elapsed += _onUpdatesMonitoringElapsed;
			_updatesMonitoringTimer.Start();
		}

		private void _onUpdatesMonitoringElapsed(object sender, System.Timers.ElapsedEventArgs eventArgs)
		{
			// Stopped while StartUpdateProcess runs so ticks cannot overlap, and restarted once it
			// returns.
			_updatesMonitoringTimer.Stop();
			ApplicationUpdatesManager.StartUpdateProcess
			(
				_onUpdateWillInstall,
				UpdateDialog.Show,
				_onUpdateCompleted,
				_onUpdateError
			);
			_updatesMonitoringTimer.Start();
		}

		//--------------------------------------------------------------------------------------------------
		private void _onUpdateWillInstall(ApplicationDeployment applicationDeployment, UpdateCheckInfo updateCheckInfo)
		{
			// The persisted license is copied next to the active license file before anything is
			// uninstalled.
			_carryLicenseAcross();
			// Called from the timer thread, so the splash is built on the UI thread and replaces
			// the field that _onUpdateProcessEnded later closes.
			Current.Dispatcher.Invoke(() => _splash = new Splash());
			_splash.Closed += _onSplashUpdateClosed;
			_splash.Dispatcher.Invoke(() => _splash.Description.Text = "Uninstalling services..");
			_splash.Dispatcher.Invoke(() => { _splash.Show(); });
			// The install goes ahead only if the updater control grants it; otherwise this
			// callback throws.
			if(!UpdaterControl.TryBeginInstall())
			{
				throw new InvalidOperationException("the Update Manager is updating PrileRen");
			}
			// Set before the services are uninstalled so that an error afterwards still ends the
			// install.
			_manualInstallStarted = true;
			Services.UninstallBeforeUpdate();
			_splash.Dispatcher.Invoke(() => _splash.Description.Text = "Updating Jalvovik..");
		}
		/// <summary>
		/// Copies the license and product code files kept in the data directory into the folder of the active
		/// license file, when both exist.
		/// </summary>
		private static string _carryLicenseAcross()
		{
			var persistent = new ZlpFileInfo(Path.Combine(ApplicationUpdatesManager.DataDirectory, "ProductActivation", "Jalvovik.license"));
			var persistentProductCode = new ZlpFileInfo(Path.Combine(ApplicationUpdatesManager.DataDirectory, "ProductActivation", "Jalvovik.json"));
			// Returns null unless both files exist under DataDirectory\ProductActivation;
			// otherwise it returns the target folder.
			if(!persistentProductCode.Exists || !persistent.Exists) return null;
			// The target is the folder of LicenseFilePath, created if absent, and CopyTo
			// overwrites existing copies.
			var discardable = new ZlpDirectoryInfo(new ZlpFileInfo(ProductActivator.LicenseFilePath).DirectoryName!);
			Directory.CreateDirectory(discardable.FullName);
			persistent.CopyTo(Path.Combine(discardable.FullName, persistent.Name), true);
			persistentProductCode.CopyTo(Path.Combine(discardable.FullName, persistentProductCode.Name), true);
			return discardable.FullName;
		}
		/// <summary>
		/// A successful update only closes the update splash.
		/// </summary>
		private void _onUpdateCompleted(ApplicationDeployment applicationDeployment, UpdateCheckInfo updateCheckInfo)
		{
			_onUpdateProcessEnded();
		}

		private void _onUpdateError(Exception ex, System.ComponentModel.HandledEventArgs args)
		{
			// Marks the error handled, then restores services, ends the install only if one began,
			// closes the splash and resumes monitoring.
			args.Handled = true;
			Services.RestoreAfterUpdate();
			if(_manualInstallStarted)
			{
				_manualInstallStarted = false;
				UpdaterControl.EndInstall();
			}
			_onUpdateProcessEnded();
			_updatesMonitoringTimer.Start();
		}

		private void _onUpdateProcessEnded()
		{
			// Marshalled to the splash's own dispatcher because the update callbacks can arrive on
			// other threads.
			_splash.Dispatcher.Invoke(() => _splash.Close());
		}

		protected override void OnExit(ExitEventArgs e)
		{
			base.OnExit(e);
		}

		//--------------------------------------------------------------------------------------------------
		private void Application_Exit(object sender, ExitEventArgs e)
		{
			// The closing notice is sent only when a connection string has been selected and a
			// mail service is available.
			if(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString != null)
			{
				if(ServiceMailHelper.TryGetServiceMailService(out var mailService))
				{
					var email = new Email("servizi@service-mail.example", $"PRILEREN HAS BEEN CLOSED - {CustomizedCode.CompanyCode}", "");
					mailService.Send(email);
				}
			}
		}

		private void _onUnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			// Restart arguments are the data directory, the current version and the update
			// location, each quoted and followed by a space, plus revive flags taken from settings.
			// A null version or location adds an empty entry.
			var args = string.Empty;
			args += $"\"{ApplicationUpdatesManager.DataDirectory}\" ";
			args += $"\"{ApplicationUpdatesManager.CurrentVersion?.ToString()}\" ";
			args += $"\"{ApplicationUpdatesManager.UpdateLocation?.ToString()}\" ";
			// Revive flags and the relaunch depend on a selected connection string; for example,
			// DynaSync and CronJobs set to true append "ReviveDynaSync ReviveCronJobs ".
			if(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString != null)
			{
				if(AppSettings.GetValue<bool>("PrileRen.ReviveDynaSync"))
				{
					args += "ReviveDynaSync ";
				}
				if(AppSettings.GetValue<bool>("PrileRen.ReviveCronJobs"))
				{
					args += "ReviveCronJobs ";
				}
				if(AppSettings.GetValue<bool>("PrileRen.ReviveSyncServer"))
				{
					args += "ReviveSyncServer ";
				}
				// A non-terminating exception builds the arguments but neither mails nor
				// relaunches.
				if(e.IsTerminating)
				{
					if(ServiceMailHelper.TryGetServiceMailService(out var mailService))
					{
						var email = new Email("servizi@service-mail.example", $"PRILEREN CRASHED - {CustomizedCode.CompanyCode}", "");
						mailService.Send(email);
					}
					Process.Start(System.Windows.Forms.Application.ExecutablePath, args);
				}
			}
		}

		private void _onDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
		{
			// Builds the same quoted arguments as _onUnhandledException, but mails and relaunches
			// without any terminating check.
			var args = string.Empty;
			args += $"\"{ApplicationUpdatesManager.DataDirectory}\" ";
			args += $"\"{ApplicationUpdatesManager.CurrentVersion?.ToString()}\" ";
			args += $"\"{ApplicationUpdatesManager.UpdateLocation?.ToString()}\" ";
			if(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString != null)
			{
				if(AppSettings.GetValue<bool>("PrileRen.ReviveDynaSync"))
				{
					args += "ReviveDynaSync ";
				}
				if(AppSettings.GetValue<bool>("PrileRen.ReviveCronJobs"))
				{
					args += "ReviveCronJobs ";
				}
				if(AppSettings.GetValue<bool>("PrileRen.ReviveSyncServer"))
				{
					args += "ReviveSyncServer ";
				}
				if(ServiceMailHelper.TryGetServiceMailService(out var mailService))
				{
					var email = new Email("servizi@service-mail.example", $"PRILEREN CRASHED - {CustomizedCode.CompanyCode}", "");
					mailService.Send(email);
				}
				Process.Start(System.Windows.Forms.Application.ExecutablePath, args);
			}
			// Handled stops the default crash, and Shutdown(-1) ends this process with exit code
			// -1 whether or not a new instance was started.
			e.Handled = true;
			Current.Shutdown(-1);
		}
	}
}
