// Stands in for ZetaLongPaths, which the package registry here does not serve.
using System.IO;

namespace ZetaLongPaths
{
    public static class ZlpIOHelper
    {
        public static bool DirectoryExists(string path) => Directory.Exists(path);
        public static bool FileExists(string path) => File.Exists(path);
        public static void DeleteFile(string path) => File.Delete(path);
        public static void DeleteDirectory(string path, bool recursive) => Directory.Delete(path, recursive);

        public static void MoveFile(string source, string destination, bool overwrite)
        {
            if (overwrite) File.Delete(destination);
            File.Move(source, destination);
        }
    }

    public static class ZlpPathHelper
    {
        public static string Combine(string path1, string path2) => Path.Combine(path1, path2);
        public static string GetDirectoryPathNameFromFilePath(string filePath) => Path.GetDirectoryName(filePath);
    }
}
