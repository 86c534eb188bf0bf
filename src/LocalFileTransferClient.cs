/*
 * File transfer client for files already on the local disk. UploadTempFile and DownloadFile by
 * name return the path they were given unchanged, and every other operation throws
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;
using PELDEBEX.ServerCluster.BinaryFile.Delegate;

namespace PELDEBEX.ServerCluster.Personal.Backup
{
    public class LocalFileTransferClient : IFileTransferClient
    {
        /// <summary>
        /// Declared to satisfy the interface but never raised here, so progress handlers attached
        /// to it are not called.
        /// </summary>
        public event FileTransferEventHandler FileTransferProgress;

        /// <summary>
        /// No transfer here runs in the background, yet calling this still throws rather than doing
        /// nothing.
        /// </summary>
        public void CancelTransfer()
        {
             throw new NotSupportedException();
        }
        public string GetPath(Guid binaryFileId)
        {
             throw new NotSupportedException();
        }

        public IList<string> GetPath(IList<Guid> binaryFileIds)
        {
             throw new NotSupportedException();
        }

        public Guid UploadFile(TransferFileInfo transferFileInfo)
        {
             throw new NotSupportedException();
        }

        public Guid UploadFile(string filename)
        {
             throw new NotSupportedException();
        }

        public string UploadTempFile(string filename)
        {
            // Local file just return original filename, no upload
            return filename ;
        }

        public void UploadSyncFile(string archiveFile)
        {
             throw new NotSupportedException();
        }

        public string DownloadFile(Guid binaryFileId)
        {
             throw new NotSupportedException();
        }

        public string DownloadFile(string filename, bool bDelete)
        {
            // Local file just return original filename, no download and no delete
            return filename;
        }

        public string DownloadSyncFile(string[] filenames)
        {
             throw new NotSupportedException();
        }

        public Guid Duplicate(Guid binaryFileId)
        {
             throw new NotSupportedException();
        }


    }
}
