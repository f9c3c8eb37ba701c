// Stands in for ZetaLongPaths, which the package registry here does not serve.
using System.IO;

namespace ZetaLongPaths
{
    public class ZlpFileInfo
    {
        private readonly FileInfo _file;

        public ZlpFileInfo(string path)
        {
            _file = new FileInfo(path);
        }

        public bool Exists => File.Exists(_file.FullName);
        public string Name => _file.Name;
        public string FullName => _file.FullName;
        public string DirectoryName => _file.DirectoryName;

        public void CopyTo(string destination, bool overwrite) => _file.CopyTo(destination, overwrite);
        public void Delete() => _file.Delete();
        public FileStream OpenRead() => _file.OpenRead();
    }
}
