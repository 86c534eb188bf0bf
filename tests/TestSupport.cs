/*
 * Provides Product, a throwaway install folder into which the tests write product files and
 * configs, and turns off xUnit's parallel runs because the tests share a process-wide environment
 * variable, static request lists and static paths from Constants.
 */
using System;
using System.IO;
using PELDEBEX.Utils.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PELDEBEX.ServerCluster.Personal.Backup.Tests
{
    /// <summary>
    /// A temporary product install folder, named by the installer stand-in's variable while the
    /// test runs, and deleted at its end.
    /// </summary>
    public sealed class Product : IDisposable
    {
        public Product()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "pbt-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
            // The variable points WindowsInstaller at this folder for the whole process until
            // Dispose clears it.
            Environment.SetEnvironmentVariable(WindowsInstaller.InstallLocationVariable, Path);
        }

        public string Path { get; }

        public string ConfigFile => File("VserverService.exe.config");

        /// <summary>
        /// With content null this only builds the path; otherwise it creates the parent folders and
        /// overwrites the file with the text.
        /// </summary>
        public string File(string name, string content = null)
        {
            var path = System.IO.Path.Combine(Path, name);
            if (content != null)
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                System.IO.File.WriteAllText(path, content);
            }

            return path;
        }

        /// <summary>Writes the product service's config with this connection.</summary>
        public void Connection(string type, string connectionString)
        {
            // Each call rewrites the whole config, so only the latest connection remains.
            File("VserverService.exe.config", "<configuration><appSettings connectionType=\"" + type + "\" connectionString=\""
                                              + connectionString + "\" /><localDbConfig ExecutablePath=\"sqllocaldb.exe\" /></configuration>");
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(WindowsInstaller.InstallLocationVariable, null);
            // An IOException from a file still in use is ignored, so cleanup never fails a test.
            try { Directory.Delete(Path, true); } catch (IOException) { }
        }
    }
}
