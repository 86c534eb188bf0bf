// Stand-in for the PELDEBEX.ServerCluster.BinaryFile.Delegate library (not available here): files
// moved between this machine and the SQL Server's machine through an IFileTransferServer there.
using System;
using System.IO;

namespace PELDEBEX.ServerCluster.BinaryFile.Delegate
{
    public delegate void FileTransferEventHandler(object sender, EventArgs e);

    public class TransferFileInfo
    {
        public string FileName { get; set; }
    }

    public interface IFileTransferClient
    {
        string UploadTempFile(string filename);

        string DownloadFile(string filename, bool bDelete);
    }

    /// <summary>The file end on the server's machine.</summary>
    public interface IFileTransferServer
    {
        byte[] ReadFile(string filename);

        void DeleteFile(string filename);

        /// <summary>Stores the content in the server's temp folder and returns its path there.</summary>
        string WriteTempFile(string name, byte[] content);
    }

    public class FileTransferClient : IFileTransferClient
    {
        private readonly IFileTransferServer _server;
        private readonly string _workFolder;

        public FileTransferClient(IFileTransferServer server, string workFolder)
        {
            _server = server;
            _workFolder = workFolder;
        }

        public string UploadTempFile(string filename)
        {
            return _server.WriteTempFile(Path.GetFileName(filename), File.ReadAllBytes(filename));
        }

        /// <summary>Brings the server's file into the work folder under a new name.</summary>
        public string DownloadFile(string filename, bool bDelete)
        {
            Directory.CreateDirectory(_workFolder);
            var localFile = Path.Combine(_workFolder, Guid.NewGuid().ToString("N") + Path.GetExtension(filename));
            File.WriteAllBytes(localFile, _server.ReadFile(filename));
            if (bDelete)
            {
                _server.DeleteFile(filename);
            }

            return localFile;
        }
    }
}
