// Stands in for ZetaLongPaths, which the package registry here does not serve.
using System.IO;
using System.Linq;

namespace ZetaLongPaths
{
    public class ZlpDirectoryInfo
    {
        private readonly DirectoryInfo _directory;

        public ZlpDirectoryInfo(string path)
        {
            _directory = new DirectoryInfo(path);
        }

        public string FullName => _directory.FullName;

        public void Create() => _directory.Create();
        public void Delete(bool recursive) => _directory.Delete(recursive);
        public ZlpFileInfo[] GetFiles() => _directory.GetFiles().Select(file => new ZlpFileInfo(file.FullName)).ToArray();
    }
}
