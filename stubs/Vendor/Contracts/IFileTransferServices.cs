// Stand-in for the vendor's file transfer service contract (absent assembly): streamed upload and download of files.
namespace NationalInstruments.VeriStand.Contracts
{
    using System.ServiceModel;

    /// <summary>
    /// File transfer service (streamed binding, no callbacks): files go up to and come down from
    /// the server with an MD5 checksum. The message types are in FileTransfer.cs.
    /// </summary>
    [ServiceContract]
    public interface IFileTransferServices
    {
        /// <summary>Stores an uploaded file after checking its checksum.</summary>
        [OperationContract]
        FileReceivedInfo UploadFile(FileTransferMessage message);

        /// <summary>Sends a file of the server with its name and checksum.</summary>
        [OperationContract]
        FileTransferMessage DownloadFile(FileSendInfo request);
    }
}
