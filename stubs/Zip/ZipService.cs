// Stand-in for the PELDEBEX.Utils.Zip library (not available here): zip archives through
// System.IO.Compression, with a progress report per file.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace PELDEBEX.Utils.Zip
{
    public class ZipEntry
    {
        public ZipEntry(string absolutePath, string relativePath)
        {
            AbsolutePath = absolutePath;
            RelativePath = relativePath;
        }

        public string AbsolutePath { get; }

        /// <summary>The entry's name in the archive.</summary>
        public string RelativePath { get; }
    }

    public static class ZipEntryExtensions
    {
        /// <summary>
        /// A folder gives all files below it, a file gives itself, named relative to baseFolder; a
        /// path outside baseFolder enters by its file name; a missing path gives nothing.
        /// </summary>
        public static IList<ZipEntry> ToZipEntries(this IEnumerable<string> paths, string baseFolder)
        {
            var root = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var entries = new List<ZipEntry>();
            foreach (var path in paths.Select(Path.GetFullPath))
            {
                var files = Directory.Exists(path) ? Directory.GetFiles(path, "*", SearchOption.AllDirectories)
                    : File.Exists(path) ? new[] {path} : new string[0];
                foreach (var file in files)
                {
                    var name = file.StartsWith(root, StringComparison.Ordinal) ? file.Substring(root.Length) : Path.GetFileName(file);
                    entries.Add(new ZipEntry(file, name));
                }
            }

            return entries;
        }
    }

    public enum AsyncRequestStatus
    {
        Running,
        Completed,
        Faulted
    }

    public class AsyncRequestProgress
    {
        public AsyncRequestStatus Status { get; set; }

        public int Current { get; set; }

        public int Total { get; set; }
    }

    public class InProgressAsyncRequestProgress : AsyncRequestProgress
    {
        public string FileName { get; set; }

        public long FileSize { get; set; }
    }

    public interface IZipService
    {
        void ArchiveFiles(IList<ZipEntry> entries, string zipFile, IProgress<AsyncRequestProgress> progress);

        void ExtractToDirectory(string zipFile, string folder, IProgress<AsyncRequestProgress> progress);
    }

    public class ZipService : IZipService
    {
        public void ArchiveFiles(IList<ZipEntry> entries, string zipFile, IProgress<AsyncRequestProgress> progress)
        {
            Run(entries.Count, progress, () =>
            {
                using (var archive = ZipFile.Open(zipFile, ZipArchiveMode.Create))
                {
                    for (var i = 0; i < entries.Count; i++)
                    {
                        var entry = entries[i];
                        archive.CreateEntryFromFile(entry.AbsolutePath, entry.RelativePath.Replace('\\', '/'));
                        Report(progress, i + 1, entries.Count, entry.RelativePath, new FileInfo(entry.AbsolutePath).Length);
                    }
                }
            });
        }

        public void ExtractToDirectory(string zipFile, string folder, IProgress<AsyncRequestProgress> progress)
        {
            using (var archive = ZipFile.OpenRead(zipFile))
            {
                var files = archive.Entries.Where(e => !e.FullName.EndsWith("/")).ToList();
                Run(files.Count, progress, () =>
                {
                    for (var i = 0; i < files.Count; i++)
                    {
                        var target = Path.Combine(folder, files[i].FullName.Replace('/', Path.DirectorySeparatorChar));
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        files[i].ExtractToFile(target, true);
                        Report(progress, i + 1, files.Count, files[i].FullName, files[i].Length);
                    }
                });
            }
        }

        private static void Report(IProgress<AsyncRequestProgress> progress, int current, int total, string fileName, long fileSize)
        {
            progress?.Report(new InProgressAsyncRequestProgress
                {Status = AsyncRequestStatus.Running, Current = current, Total = total, FileName = fileName, FileSize = fileSize});
        }

        private static void Run(int total, IProgress<AsyncRequestProgress> progress, Action work)
        {
            try
            {
                work();
            }
            catch
            {
                progress?.Report(new AsyncRequestProgress {Status = AsyncRequestStatus.Faulted, Total = total});
                throw;
            }

            progress?.Report(new AsyncRequestProgress {Status = AsyncRequestStatus.Completed, Current = total, Total = total});
        }
    }
}
