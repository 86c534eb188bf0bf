// The SQL Server stand-in: SQL Server is not on this platform, so this program answers the backup
// service's TDS requests on 127.0.0.1 (SqlEngine says which), and stands in for the product service
// on the SQL Server's machine by publishing the backup agent and the file transfer endpoint on the
// InfoWebServiceIPCchannel channel.
// Usage: SqlServerStandIn.exe <port> <data folder> <product Depot folder> [--no-default-data-path]
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Threading;
using PELDEBEX.ServerCluster.BinaryFile.Delegate;
using PELDEBEX.ServerCluster.Personal.Backup;
using PELDEBEX.Utils.Common;
using StandIn.Remoting;

namespace StandIn.SqlServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var engine = new SqlEngine(args[1], args[2], args.Length < 4 || args[3] != "--no-default-data-path");
            ChannelServices.RegisterChannel(new InfoWebServiceChannel(true), false);
            RemotingServices.Marshal(new BackupAgentEndpoint(), "BackupAgentService");
            RemotingServices.Marshal(new FileTransferServer(), "FileTransferService");

            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + args[0]);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() =>
                {
                    using (client)
                    {
                        try
                        {
                            new TdsSession(client, engine).Run();
                        }
                        catch (IOException)
                        {
                        }
                    }
                }) {IsBackground = true}.Start();
            }
        }
    }

    /// <summary>The backup agent of the product service, handing on to the project's BackupAgentService.</summary>
    public class BackupAgentEndpoint : MarshalByRefObject, IBackupAgentService
    {
        private readonly BackupAgentService _service = new BackupAgentService();

        public string GetBackupPath() => _service.GetBackupPath();

        public void Delete(string filename) => _service.Delete(filename);

        public override object InitializeLifetimeService() => null;
    }

    /// <summary>The file end of the transfer on the SQL Server's machine.</summary>
    public class FileTransferServer : MarshalByRefObject, IFileTransferServer
    {
        public byte[] ReadFile(string filename) => File.ReadAllBytes(filename);

        public void DeleteFile(string filename) => Disk.SafeDelete(filename);

        public string WriteTempFile(string name, byte[] content)
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "-" + name);
            File.WriteAllBytes(file, content);
            return file;
        }

        public override object InitializeLifetimeService() => null;
    }
}
