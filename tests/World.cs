/*
 * Builds the environment for whole-job tests: a Product folder with seven product files and a
 * database file, a config whose SqlServer connection points at a SqlServerStandIn.exe process on a
 * free loopback port, and a Program over the work folder. Run and Backup start a job and poll
 * BackupBiz.GetState, gathering progress entries, and Entries lists an archive's entries in
 * ordinal order for comparison. Dispose stops the process if it is still running and then deletes
 * the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting.Channels;
using System.Threading;
using StandIn.Remoting;

namespace PELDEBEX.ServerCluster.Personal.Backup.Tests
{
    /// <summary>
    /// A product folder whose config names a SQL Server at the stand-in, the stand-in program, and the
    /// service's classes built by the start over a work folder.
    /// </summary>
    public sealed class World : IDisposable
    {
        /// <summary>
        /// Each file is written as "v1 " plus its own path, the content the restore tests compare
        /// against.
        /// </summary>
        public static readonly string[] ProductFiles =
            {"Database/runtime.dat", "Depot/a/one.bin", "Depot/b/c/two.bin", "Vsign/DB/index.db", "Vsign/Otgo/manifest.vos", "Vsign/GLOBAL/global-manifest.vos", "Attach_Files/clip.mp4"};

        private Process _standIn;

        public World()
        {
            // The channel is registered only once per process, because registering a channel of
            // the same name again throws.
            if (ChannelServices.GetChannel(InfoWebServiceChannel.Scheme) == null)
            {
                ChannelServices.RegisterChannel(new InfoWebServiceChannel(false), false);
            }

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Port 0 lets the system pick a free port; the listener stops at once so the
            // SqlServerStandIn process can bind that port.
            Port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            // The Product property initializer has already run before this body, so the folder and
            // the install variable exist here.
            foreach (var file in ProductFiles)
            {
                Product.File(file, "v1 " + file);
            }

            Product.File("sql/data/" + Constants.BACKUP_DATABASE_NAME + ".mdf", "database v1");
            Product.Connection("SqlServer", ConnectionString);
            Directory.CreateDirectory(Product.File("work"));
            Program = new Program(Product.File("work"));
            Program.BackupBiz.GetState();
            StartStandIn();
        }

        public Product Product { get; } = new Product();

        public int Port { get; }

        public string ConnectionString => "Data Source=localhost," + Port + ";Initial Catalog=" + Constants.BACKUP_DATABASE_NAME + ";User ID=shop;Password=secret";

        public Program Program { get; }

        public string Target => Product.File("backups");

        public string DatabaseFile => Product.File("sql/data/" + Constants.BACKUP_DATABASE_NAME + ".mdf");

        public void StartStandIn(string options = "")
        {
            // The process gets the port, the database data folder, the Depot folder and any extra
            // options, and runs with the sql folder as its working directory.
            _standIn = StartMono("SqlServerStandIn.exe", $"{Port} \"{Product.File("sql/data")}\" \"{Product.File("Depot")}\" {options}", Product.File("sql"), "SQL Server stand-in");
        }

        /// <summary>Runs a program of the build under Mono, with this process's environment, until it prints readyLine.</summary>
        public static Process StartMono(string exe, string arguments, string workingDirectory, string readyLine)
        {
            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe)}\" {arguments}")
                {UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = workingDirectory};
            // MONO_IOMAP=all makes Mono resolve file paths case-insensitively and accept
            // backslashes.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            var process = Process.Start(start);
            // When the output ends, ReadLine gives null, the comparison null == false is false,
            // and the loop stops as well, so the process is returned even if it never printed
            // readyLine.
            while (process.StandardOutput.ReadLine()?.StartsWith(readyLine) == false) { }
            return process;
        }

        public void StopStandIn()
        {
            _standIn.Kill();
            // Waiting for exit lets the process release its port and files before StartStandIn is
            // called again.
            _standIn.WaitForExit();
        }

        /// <summary>Starts a job and collects the state's entries until it is Ready after a completion or an error.</summary>
        public List<BackupProgress> Run(Action start)
        {
            start();
            var progress = new List<BackupProgress>();
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed < TimeSpan.FromMinutes(2))
            {
                var state = Program.BackupBiz.GetState();
                progress.AddRange(state.Progresses);
                // Polling ends once the state is Ready and a completion or error has been
                // collected, or after two minutes.
                if (state.Status == BackupStatus.Ready && progress.Any(p => p.IsComplete || p.IsError))
                {
                    break;
                }

                Thread.Sleep(100);
            }

            // The last pause and read pick up entries posted just after the state became Ready.
            Thread.Sleep(500);
            progress.AddRange(Program.BackupBiz.GetState().Progresses);
            return progress;
        }

        public List<BackupProgress> Backup(bool full, int maximumDifferential = 6)
        {
            // Unless a test passes a limit, six differentials are allowed after a full backup.
            return Run(() => Program.BackupBiz.BackupAsync(new BackupConfiguration {ForceFullBackup = full, MaximumDifferential = maximumDifferential, TargetDir = Target}));
        }

        public static List<string> Entries(string archive)
        {
            using (var zip = ZipFile.OpenRead(archive))
            {
                // The ordinal sort matches the order of the expected lists in the tests.
                return zip.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal).ToList();
            }
        }

        public void Dispose()
        {
            // A test may already have stopped the process, and Kill on an exited process would
            // throw.
            if (!_standIn.HasExited)
            {
                StopStandIn();
            }

            Product.Dispose();
        }
    }
}
