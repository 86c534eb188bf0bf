// Stand-in for the PELDEBEX.Utils.Common library (not available here): file system wrappers.
using System.IO;

namespace PELDEBEX.Utils.Common
{
    public interface IFile
    {
        bool Exists(string file);

        /// <summary>Copies over an existing target, creating the target's folder.</summary>
        void Copy(string source, string target);
    }

    public interface IDirectory
    {
        bool Exists(string folder);

        void SafeCreate(string folder);

        /// <summary>Copies the folder with all below it to into\&lt;its name&gt;.</summary>
        void Copy(string folder, string into);
    }

    public interface IFileIO
    {
        bool Exists(string file);
    }

    public class FileService : IFile, IFileIO
    {
        public bool Exists(string file)
        {
            return File.Exists(file);
        }

        public void Copy(string source, string target)
        {
            Disk.SafeCreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target)));
            File.Copy(source, target, true);
        }
    }

    public class DirectoryService : IDirectory
    {
        public bool Exists(string folder)
        {
            return Directory.Exists(folder);
        }

        public void SafeCreate(string folder)
        {
            Disk.SafeCreateDirectory(folder);
        }

        public void Copy(string folder, string into)
        {
            if (!Directory.Exists(folder))
            {
                return;
            }

            var source = new DirectoryInfo(folder);
            var target = Path.Combine(into, source.Name);
            Disk.SafeCreateDirectory(target);
            foreach (var file in source.GetFiles())
            {
                file.CopyTo(Path.Combine(target, file.Name), true);
            }

            foreach (var child in source.GetDirectories())
            {
                Copy(child.FullName, target);
            }
        }
    }
}
