/*
 * Lets ZetaLongPaths folders use the same copy: they pass their full paths to CopyAll, so the copy
 * itself runs through System.IO.
 */
using System.IO;
using ERP.Domain.Utilities.SystemIOExtensions;
using ZetaLongPaths;

namespace ERP.Domain.Utilities.ZetaLongPathsExtensions
{
    public static class ZlpDirectoryInfoExtensions
    {
        public static void CopyAllTo(this ZlpDirectoryInfo source, ZlpDirectoryInfo destination) => DirectoryInfoExtensions.CopyAll(source.FullName, destination.FullName);

        public static void CopyAllTo(this DirectoryInfo source, ZlpDirectoryInfo destination) => DirectoryInfoExtensions.CopyAll(source.FullName, destination.FullName);
    }
}
