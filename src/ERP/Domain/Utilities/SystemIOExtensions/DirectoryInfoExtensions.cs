/*
 * Copies a folder tree into another folder; every overload, the ZetaLongPaths ones included, ends
 * in CopyAll, which works through System.IO by full path.
 */
using System.IO;

namespace ERP.Domain.Utilities.SystemIOExtensions
{
    public static class DirectoryInfoExtensions
    {
        public static void CopyAllTo(this DirectoryInfo source, DirectoryInfo destination) => CopyAll(source.FullName, destination.FullName);

        public static void CopyAllTo(this DirectoryInfo source, string destination) => CopyAll(source.FullName, destination);

        /// <summary>
        /// Copies a folder's files and subfolders into another, creating folders and overwriting files.
        /// </summary>
        internal static void CopyAll(string source, string destination)
        {
            Directory.CreateDirectory(destination);
            foreach (var file in Directory.GetFiles(source))
            {
                // Existing files are overwritten; files found only in the destination stay.
                File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), true);
            }
            foreach (var directory in Directory.GetDirectories(source))
            {
                // Each subfolder recurses into the same-named folder under destination, which
                // CopyAll creates first.
                CopyAll(directory, Path.Combine(destination, Path.GetFileName(directory)));
            }
        }
    }
}
