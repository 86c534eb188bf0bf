// Stand-in for the PELDEBEX.Utils.Common library (not available here): disk helpers.
using System.IO;
using System.Linq;

namespace PELDEBEX.Utils.Common
{
    public static class Disk
    {
        /// <summary>Deletes a file; a null or missing file is fine.</summary>
        public static void SafeDelete(string file)
        {
            if (!string.IsNullOrEmpty(file) && File.Exists(file))
            {
                File.Delete(file);
            }
        }

        public static void SafeCreateDirectory(string folder)
        {
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
        }

        /// <summary>Free bytes on the drive of the folder; -1 when it cannot tell.</summary>
        public static long GetAvailableFreeSpace(string folder)
        {
            try
            {
                return new DriveInfo(Path.GetFullPath(folder)).AvailableFreeSpace;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>Bytes of all files below the folder; 0 for a missing folder.</summary>
        public static long GetDirectorySize(string folder)
        {
            return Directory.Exists(folder)
                ? new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length)
                : 0;
        }

        /// <summary>Deletes every file below the folder, and the folder itself when asked.</summary>
        public static void DeleteAllFiles(string folder, bool deleteFolder)
        {
            if (!Directory.Exists(folder))
            {
                return;
            }

            if (deleteFolder)
            {
                Directory.Delete(folder, true);
                return;
            }

            foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).ToList())
            {
                File.Delete(file);
            }
        }

        /// <summary>A file name in the folder of file, made from name, that is not taken yet.</summary>
        public static string AutoFilename(string file, string name)
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(file));
            var stem = Path.GetFileNameWithoutExtension(name);
            var extension = Path.GetExtension(name);
            var candidate = Path.Combine(folder, name);
            for (var i = 1; File.Exists(candidate) || Directory.Exists(candidate); i++)
            {
                candidate = Path.Combine(folder, stem + " (" + i + ")" + extension);
            }

            return candidate;
        }
    }
}
