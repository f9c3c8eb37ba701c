/*
 * Wraps ClickOnce deployment: it reports where data lives and which version runs, falling back to
 * local paths and the entry assembly when not network deployed. It also drives one check, confirm,
 * install and restart pass whose steps the caller hooks through callbacks.
 */
using System;
using System.ComponentModel;
using System.Deployment.Application;
using System.IO;
using System.Reflection;

namespace ERP.Domain
{
    public static class ApplicationUpdatesManager
    {
        /// <summary>
        /// Outside ClickOnce, data goes under the local application data folder, in a subfolder
        /// named after the entry assembly.
        /// </summary>
        public static string DataDirectory => ApplicationDeployment.IsNetworkDeployed
            ? ApplicationDeployment.CurrentDeployment.DataDirectory
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Jalvovik", Assembly.GetEntryAssembly().GetName().Name);

        public static Version CurrentVersion => ApplicationDeployment.IsNetworkDeployed ? ApplicationDeployment.CurrentDeployment.CurrentVersion : null;

        public static Uri UpdateLocation => ApplicationDeployment.IsNetworkDeployed ? ApplicationDeployment.CurrentDeployment.UpdateLocation : null;

        /// <summary>
        /// Falls back to the entry assembly's version, so it has a value even where CurrentVersion
        /// is null.
        /// </summary>
        public static string CurrentVersionCode => (CurrentVersion ?? Assembly.GetEntryAssembly().GetName().Version).ToString();

        public static void StartUpdateProcess(
            Action<ApplicationDeployment, UpdateCheckInfo> onUpdateWillInstall,
            Func<UpdateCheckInfo, bool> confirmUpdate,
            Action<ApplicationDeployment, UpdateCheckInfo> onUpdateCompleted,
            Action<Exception, HandledEventArgs> onUpdateError)
        {
            try
            {
                if (!ApplicationDeployment.IsNetworkDeployed) return;
                var deployment = ApplicationDeployment.CurrentDeployment;
                var info = deployment.CheckForDetailedUpdate();
                if (!info.UpdateAvailable) return;
                // A required update skips the confirmation; an optional one needs confirmUpdate to
                // return true.
                if (!info.IsUpdateRequired && !confirmUpdate(info)) return;

                // Runs before Update so the caller can prepare; onUpdateCompleted runs only after
                // Update returned without throwing.
                onUpdateWillInstall(deployment, info);
                deployment.Update();
                onUpdateCompleted(deployment, info);
                // The new copy stops this one at its start and restores the services.
                System.Windows.Forms.Application.Restart();
            }
            catch (Exception exception)
            {
                var args = new HandledEventArgs();
                onUpdateError(exception, args);
                // Any failure, including one from the callbacks, goes to onUpdateError; it is
                // rethrown with its stack unless the handler sets Handled.
                if (!args.Handled) throw;
            }
        }
    }
}
