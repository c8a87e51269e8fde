using NationalInstruments.VeriStand.Contracts;
using NationalInstruments.VeriStand.Internal;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace NationalInstruments.VeriStand.ServerAPI
{
    /// <summary>
    /// Server Services for IFileTransferServices WCF interface
    /// </summary>
    internal class ServerIFileTransferServices : ServerStreamWCF<IFileTransferServices>, IFileTransferServices, IFileTransferServiceCallbacks
    {
        #region Private Static Fields

        /// <summary>
        /// All uploads share this root under the temp folder, with one subdirectory per file base
        /// name.
        /// </summary>
        private static string _fileStore = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ELNELIO", "IFileTransfers");
        #endregion //Private Static Fields

        #region Private Constructors

        /// <summary>
        /// Creates the ServerIFileTransferServices instance.
        /// </summary>
        internal ServerIFileTransferServices() { }
        #endregion

        #region Public Members

        #region Instance Properties
        /// <summary>
        /// One instance of ServerIFileTransferServices
        /// </summary>
        public static ServerIFileTransferServices TheInstance
        {
            get
            {
                return SingletonCreator.TheInstance;
            }
        }

        /// <summary>
        /// Directory in which uploaded files are stored.
        /// </summary>
        internal static string FileStore
        {
            get
            {
                return _fileStore;
            }
        }
        #endregion //Instance Properties

        #region IFileTransferServices Implementation

        #region Instance Methods

        /// <summary>
        /// Starts the file transfer service.
        /// </summary>
        /// <returns>Error.NoError</returns>
        public Error StartService()
        {
            return RegisterService("IFileTransferServer", Contracts.ServerServiceLocation.ServerLocal);
        }

        /// <summary>
        /// Stops the file transfer service.
        /// </summary>
        /// <returns>Error.NoError</returns>
        public Error StopService()
        {
            return UnRegisterService();
        }

        /// <summary>
        /// Receives a file and stores it in the file store, verifying its checksum.
        /// </summary>
        /// <param name="message">FileTransferMessage containing File Info.</param>
        public FileReceivedInfo UploadFile(FileTransferMessage message)
        {
            try
            {
                if (string.IsNullOrEmpty(message.FileInfo.FileName))
                {
                    return new FileReceivedInfo()
                    {
                        FileName = message.FileInfo.FileName,
                        UploadSucceeded = false,
                        Error = new Error((int)VeriStandServicesErrorCode.ModelError_inArgument_fileName, "The filename can't be empty or null")
                    };
                }

                //The subdirectory name is only used when the file will be used directly from that location
                //Otherwise, the subdirectory name doesn't matter; only the filename
                string subdirectoryName = Path.GetFileNameWithoutExtension(message.FileInfo.FileName);
                // The subdirectory is the base name, so "model.dll" goes to
                // <store>\model\model.dll. Files with the same base name but different extensions
                // share one folder. GetFileName drops any directory part sent by the client.
                string subdirectoryPath = Path.Combine(FileStore, subdirectoryName);
                string newFilePath = Path.Combine(subdirectoryPath, Path.GetFileName(message.FileInfo.FileName));

                if (!Directory.Exists(subdirectoryPath))
                {
                    Directory.CreateDirectory(subdirectoryPath);
                }

                // An existing file is replaced. The ReadOnly flag is cleared first because
                // File.Delete fails on a read-only file.
                if (File.Exists(newFilePath))
                {
                    FileAttributes fileAttributes = File.GetAttributes(newFilePath);
                    if ((fileAttributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    {
                        File.SetAttributes(newFilePath, FileAttributes.Normal);
                    }

                    File.Delete(newFilePath);
                }

                using (MD5 md5 = MD5.Create())
                {
                    using (FileStream fileToSave = new FileStream(newFilePath, FileMode.Create, FileAccess.Write))
                    {
                        byte[] buffer = new byte[83968];
                        int filereadcount;
                        //Read the client stream and write it to the file
                        while ((filereadcount = message.FileData.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            //Calculate hash value
                            md5.TransformBlock(buffer, 0, filereadcount, null, 0);
                            // The hash and the file receive the same bytes in the same order, so
                            // the checksum covers exactly what is on disk. Each read may return
                            // fewer bytes than the buffer holds.
                            fileToSave.Write(buffer, 0, filereadcount);
                        }

                        // A zero-length final block completes the hash; md5.Hash is unavailable
                        // before this.
                        md5.TransformFinalBlock(buffer, 0, 0);

                        //checksum is invalid
                        if (!message.FileInfo.Checksum.SequenceEqual(md5.Hash))
                        {
                            // The corrupted file is not left in the store.
                            fileToSave.Dispose();
                            // The stream is disposed first because deleting a file that is still
                            // open for writing fails.
                            File.Delete(newFilePath);
                            return new FileReceivedInfo()
                            {
                                FileName = message.FileInfo.FileName,
                                UploadSucceeded = false,
                                Error = new Error((int)VeriStandServicesErrorCode.ModelError_inOutArgument_checksum, "File checksum does not match")
                            };
                        }
                    }
                }

                // Success is reported only after the checksum matched.
                return new FileReceivedInfo() { FileName = message.FileInfo.FileName, UploadSucceeded = true, Error = Error.NoError };
            }
            catch(Exception ex)
            {
                // Any exception is reported with the checksum error code and the exception message
                // instead of being thrown.
                return new FileReceivedInfo()
                {
                    FileName = message.FileInfo.FileName,
                    UploadSucceeded = false,
                    Error = new Error((int)VeriStandServicesErrorCode.ModelError_inOutArgument_checksum, ex.Message)
                };
            }
        }

        /// <summary>
        /// Method to transfer local files up from the Remote VeriStand system.
        /// </summary>
        /// <param name="request">FileSendInfo containing Path.</param>>
        /// <returns>FileTransferMessage containing File Data and FileInfo such as Filename and Checksum.</returns>
        public FileTransferMessage DownloadFile(FileSendInfo request)
        {
            // A null, empty or missing path throws rather than returning an error.
            if (!string.IsNullOrEmpty(request.FilePath) && File.Exists(request.FilePath))
            {
                using (MD5 md5 = MD5.Create())
                {
                    FileTransferMessage result = new FileTransferMessage();
                    // The stream is returned open; disposing the MD5 object does not close it, so
                    // the receiver owns it.
                    result.FileData = new FileStream(request.FilePath, FileMode.Open, FileAccess.Read);
                    // ComputeHash reads to the end, so the rewind is needed or the receiver would
                    // get no data.
                    md5.ComputeHash(result.FileData);
                    result.FileData.Seek(0, SeekOrigin.Begin);

                    result.FileInfo = new FileTransferInfo { FileName = Path.GetFileName(request.FilePath), Checksum = md5.Hash };

                    return result;
                }
            }
            else
            {
                throw new Exception($"Specified file is invalid or does not exist: {request.FilePath}");
            }

        }
        #endregion //Instance Methods

        #endregion //IFileTransferServices Implementation

        #endregion //Public Members
        #region Private Class SingletonCreator
        private class SingletonCreator
        {
            static SingletonCreator() { }

            internal static readonly ServerIFileTransferServices TheInstance = new ServerIFileTransferServices();
        }
        #endregion //Private class SingletonCreator
    }
}
