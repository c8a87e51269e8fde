// Stand-in for the vendor's file transfer messages (absent assembly): streamed upload and download of files.
namespace NationalInstruments.VeriStand.Contracts
{
    using System;
    using System.IO;
    using System.Runtime.Serialization;
    using System.ServiceModel;

    /// <summary>
    /// A file in transit: its info in a header, its bytes as the streamed body.
    /// </summary>
    [MessageContract]
    public class FileTransferMessage : IDisposable
    {
        /// <summary>Gets or sets the file's name and checksum.</summary>
        [MessageHeader(MustUnderstand = true)]
        public FileTransferInfo FileInfo { get; set; }

        /// <summary>Gets or sets the file's bytes.</summary>
        [MessageBodyMember(Order = 1)]
        public Stream FileData { get; set; }

        /// <summary>
        /// Closes the data stream.
        /// </summary>
        public void Dispose()
        {
            FileData?.Dispose();
            FileData = null;
        }
    }

    /// <summary>
    /// Name and MD5 checksum of a transferred file.
    /// </summary>
    [DataContract]
    public class FileTransferInfo
    {
        /// <summary>Gets or sets the file's name.</summary>
        [DataMember]
        public string FileName { get; set; }

        /// <summary>Gets or sets the MD5 hash of the file's bytes.</summary>
        [DataMember]
        public byte[] Checksum { get; set; }
    }

    /// <summary>
    /// Outcome of an upload.
    /// </summary>
    [MessageContract]
    public class FileReceivedInfo
    {
        /// <summary>Gets or sets the uploaded file's name.</summary>
        [MessageBodyMember(Order = 1)]
        public string FileName { get; set; }

        /// <summary>Gets or sets whether the file was stored with a matching checksum.</summary>
        [MessageBodyMember(Order = 2)]
        public bool UploadSucceeded { get; set; }

        /// <summary>Gets or sets the error, if any.</summary>
        [MessageBodyMember(Order = 3)]
        public Error Error { get; set; }
    }

    /// <summary>
    /// A download request.
    /// </summary>
    [MessageContract]
    public class FileSendInfo
    {
        /// <summary>Gets or sets the path of the file on the server.</summary>
        [MessageBodyMember(Order = 1)]
        public string FilePath { get; set; }
    }
}
