// Part of the SQL Server stand-in: the statements and stored procedures that the backup service
// sends. Databases are the files <name>.mdf in the data folder, or where a restore moved them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using PELDEBEX.Utils.Common;

namespace StandIn.SqlServer
{
    public class SqlEngine
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private const string Value = @"(@\w+|'(?:[^']|'')*'|\[[^\]]+\]|\w+)";
        private const string Database = "(?<db>" + Value + ")";
        private readonly string _dataFolder;
        private readonly string _depotFolder;
        private readonly bool _hasDefaultDataPath;
        private readonly Dictionary<string, string> _movedFiles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _singleUser = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <param name="hasDefaultDataPath">false: serverproperty('instancedefaultdatapath') is NULL, as before SQL Server 2012.</param>
        public SqlEngine(string dataFolder, string depotFolder, bool hasDefaultDataPath)
        {
            _dataFolder = Path.GetFullPath(dataFolder);
            _depotFolder = Path.GetFullPath(depotFolder);
            _hasDefaultDataPath = hasDefaultDataPath;
            Directory.CreateDirectory(_dataFolder);
        }

        public SqlResult Execute(string text, IDictionary<string, object> parameters)
        {
            lock (this)
            {
                try
                {
                    return Run(Regex.Replace(text.Trim(), @"^use\s+master\s*", "", Options), parameters);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    return new SqlResult {Error = e.Message};
                }
            }
        }

        private SqlResult Run(string text, IDictionary<string, object> parameters)
        {
            string Resolve(string token) =>
                token.StartsWith("@") ? Convert.ToString(parameters[token.Substring(1)])
                : token.StartsWith("'") ? token.Substring(1, token.Length - 2).Replace("''", "'")
                : token.Trim('[', ']');

            Match match;
            if ((match = Regex.Match(text, @"^select\s+cast\s*\(\s*serverproperty\s*\(\s*'instancedefaultdatapath'\s*\)\s*as\s+nvarchar\s*\(\s*\d+\s*\)\s*\)(?:\s*\+\s*" + Value + @")?\s*$", Options)).Success)
            {
                var path = _dataFolder + Path.DirectorySeparatorChar + (match.Groups[1].Success ? Resolve(match.Groups[1].Value) : "");
                return new SqlResult {Column = "", Rows = new List<object> {_hasDefaultDataPath ? path : null}};
            }

            if ((match = Regex.Match(text, @"^backup\s+database\s+" + Value + @"\s+to\s+disk\s*=\s*" + Value, Options)).Success)
            {
                var database = DatabaseFile(Resolve(match.Groups[1].Value));
                if (!File.Exists(database))
                {
                    return new SqlResult {Error = "Database '" + Resolve(match.Groups[1].Value) + "' does not exist."};
                }

                var target = Path.GetFullPath(Resolve(match.Groups[2].Value));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // A backup here is a byte-for-byte copy of the database's .mdf file, unlike SQL
                // Server, which writes a backup set in its own media format to the device.
                File.Copy(database, target, true);
                return new SqlResult();
            }

            if ((match = Regex.Match(text, @"^if\s+exists\s*\(.*\)\s*drop\s+database\s+" + Value + @"\s*$", Options)).Success)
            {
                Disk.SafeDelete(DatabaseFile(Resolve(match.Groups[1].Value)));
                return new SqlResult();
            }

            if ((match = Regex.Match(text, @"^restore\s+database\s+" + Value + @"\s+from\s+disk\s*=\s*" + Value + @"\s+with\s+(.*)$", Options)).Success)
            {
                var backup = Resolve(match.Groups[2].Value);
                if (!File.Exists(backup))
                {
                    return new SqlResult {Error = "Cannot open backup device '" + backup + "'."};
                }

                // Only the MOVE clauses act, and other WITH options are ignored. The backup is
                // copied to a target ending in .mdf and every other target gets an empty file,
                // unlike SQL Server, which restores data and log files from the backup's content.
                foreach (Match move in Regex.Matches(match.Groups[3].Value, @"move\s+" + Value + @"\s+to\s+" + Value, Options))
                {
                    var target = Resolve(move.Groups[2].Value);
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target)));
                    if (target.EndsWith(".mdf", StringComparison.OrdinalIgnoreCase))
                    {
                        File.Copy(backup, target, true);
                        _movedFiles[Resolve(match.Groups[1].Value)] = Path.GetFullPath(target);
                    }
                    else
                    {
                        File.WriteAllBytes(target, new byte[0]);
                    }
                }

                return new SqlResult();
            }

            // A batch of these statements runs in order, from master, until one fails.
            var current = "master";
            var rest = text;
            while (rest.Length > 0)
            {
                Match Statement(string pattern) => Regex.Match(rest, @"^\s*(?:" + pattern + @")\s*", Options);
                if ((match = Statement(@"use\s+" + Database)).Success)
                {
                    current = Resolve(match.Groups["db"].Value);
                }
                else if ((match = Statement(@"exec\s+sp_change_users_login\s+'UPDATE_ONE'\s*,\s*(?<user>" + Value + @")\s*,\s*" + Value)).Success)
                {
                    // The product's users are in its database; master holds none of them.
                    if (current.Equals("master", StringComparison.OrdinalIgnoreCase))
                    {
                        return new SqlResult {Error = "Terminating this procedure. The User name '" + Resolve(match.Groups["user"].Value) + "' is absent or invalid."};
                    }
                }
                else if ((match = Statement(@"alter\s+database\s+" + Database + @"\s+set\s+(?<mode>single_user|multi_user)(?:\s+with\s+rollback\s+immediate)?")).Success)
                {
                    if (match.Groups["mode"].Value.Equals("single_user", StringComparison.OrdinalIgnoreCase))
                    {
                        _singleUser.Add(Resolve(match.Groups["db"].Value));
                    }
                    else
                    {
                        _singleUser.Remove(Resolve(match.Groups["db"].Value));
                    }
                }
                else if (!(match = Statement(@"dbcc\s+checkdb\s*\(\s*" + Database + @"\s*(?<repair>,\s*repair_\w+\s*)?\)")).Success
                         && !(match = Statement(@"dbcc\s+cleantable\s*\(\s*" + Database + @"\s*,\s*" + Value + @"\s*,\s*\d+\s*\)")).Success
                         && !(match = Statement(@"alter\s+login\s+" + Value + @"\s+with\s+password\s*=\s*" + Value)).Success)
                {
                    break;
                }

                var named = match.Groups["db"].Success ? Resolve(match.Groups["db"].Value) : "master";
                if (!named.Equals("master", StringComparison.OrdinalIgnoreCase) && !File.Exists(DatabaseFile(named)))
                {
                    return new SqlResult {Error = "Database '" + named + "' does not exist."};
                }

                if (match.Groups["repair"].Success && !_singleUser.Contains(named))
                {
                    return new SqlResult {Error = "Repair statement not processed. Database needs to be in single user mode."};
                }

                rest = rest.Substring(match.Length);
            }

            if (rest.Length == 0)
            {
                return new SqlResult();
            }

            return new SqlResult {Error = "Statement not supported by the SQL Server stand-in: " + text};
        }

        public SqlResult Call(string procedure, IDictionary<string, object> arguments)
        {
            lock (this)
            {
                var since = arguments.TryGetValue("Date", out var date) || arguments.TryGetValue("StartTime", out date) ? (DateTime) date : DateTime.MinValue;
                var files = Directory.Exists(_depotFolder)
                    ? new DirectoryInfo(_depotFolder).GetFiles("*", SearchOption.AllDirectories).Where(f => f.LastWriteTimeUtc > since).ToList()
                    : new List<FileInfo>();
                switch (procedure.ToLowerInvariant())
                {
                    case "usp_backupgetdepotfile":
                        return new SqlResult {Column = "FilePath", Rows = files.Select(f => (object) f.FullName.Substring(_depotFolder.Length).Replace('/', '\\')).ToList()};
                    case "usp_backupgetdepotsize":
                        return new SqlResult {Column = "Size", IsBigInt = true, Rows = new List<object> {files.Sum(f => f.Length)}};
                    default:
                        return new SqlResult {Error = "Could not find stored procedure '" + procedure + "'."};
                }
            }
        }

        private string DatabaseFile(string database)
        {
            return _movedFiles.TryGetValue(database, out var file) ? file : Path.Combine(_dataFolder, database + ".mdf");
        }
    }
}
