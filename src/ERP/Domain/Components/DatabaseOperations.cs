/*
 * Runs a full SQL Server backup through SMO on a thread-pool thread, reporting progress and
 * returning the backup file path.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;

namespace ERP.Domain.Components
{
    public static class DatabaseOperations
    {
        public static Task<string> BackupDatabase(string connectionString, string databaseName, Action<int> progress)
        {
            return Task.Run(() =>
            {
                var server = new Server(new ServerConnection(new SqlConnection(connectionString)));
                // BackupDirectory is the server's default backup folder, so the returned path is
                // on the server machine; the stamp makes the names sort by time.
                var backupPath = Path.Combine(server.BackupDirectory, $"{databaseName}_{DateTime.Now:yyyyMMddHHmmss}.bak");
                var backup = new Backup
                {
                    Action = BackupActionType.Database,
                    Database = databaseName,
                    PercentCompleteNotification = 5
                };
                backup.Devices.AddDevice(backupPath, DeviceType.File);
                // With a notice every 5 percent, progress is called near 5, 10 and so on up to
                // 100, on the backup's thread and not the UI thread.
                backup.PercentComplete += (sender, args) => progress(args.Percent);
                backup.SqlBackup(server);
                return backupPath;
            });
        }
    }
}
