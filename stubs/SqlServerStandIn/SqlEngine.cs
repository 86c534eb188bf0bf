// Part of the SQL Server stand-in: the statements and stored procedures that the backup service
// sends. Databases are the files <name>.mdf in the data folder.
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
        private readonly string _dataFolder;
        private readonly string _depotFolder;

        public SqlEngine(string dataFolder, string depotFolder)
        {
            _dataFolder = Path.GetFullPath(dataFolder);
            _depotFolder = Path.GetFullPath(depotFolder);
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
                return new SqlResult {Column = "", Rows = new List<object> {path}};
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

                foreach (Match move in Regex.Matches(match.Groups[3].Value, @"move\s+" + Value + @"\s+to\s+" + Value, Options))
                {
                    var target = Resolve(move.Groups[2].Value);
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target)));
                    if (target.EndsWith(".mdf", StringComparison.OrdinalIgnoreCase))
                    {
                        File.Copy(backup, target, true);
                    }
                    else
                    {
                        File.WriteAllBytes(target, new byte[0]);
                    }
                }

                return new SqlResult();
            }

            if (Regex.IsMatch(text, @"^exec\s+sp_change_users_login\s+'UPDATE_ONE'", Options))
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
            return Path.Combine(_dataFolder, database + ".mdf");
        }
    }
}
