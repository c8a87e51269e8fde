/*
 * Exercises the streamed file transfer service over its net.tcp endpoint. A random payload is
 * uploaded with its MD5 checksum, downloaded back from the folder where the test expects the
 * service to store it, and compared byte for byte together with its name and checksum. A second
 * test checks the error codes for a checksum that does not match and for an empty file name, and
 * that downloading a path that was never uploaded throws. Each call builds its own channel through
 * Client, so tests share no channel.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceModel;
using NationalInstruments.VeriStand;
using NationalInstruments.VeriStand.Contracts;
using Xunit;

namespace ServerAPI.Tests
{
    /// <summary>
    /// The streamed file transfer service: uploads checked by their checksum, downloads.
    /// </summary>
    public class FileTransferServiceTests
    {
        /// <summary>
        /// A streamed client; Mono carries one call per streamed channel, so each call takes a new one.
        /// </summary>
        private static IFileTransferServices Client()
        {
            // Starts from the shared gateway binding and switches it to streamed transfer, so the
            // file body travels as a stream rather than a buffered message.
            NetTcpBinding binding = TestGateway.Binding();
            binding.TransferMode = TransferMode.Streamed;
            // Both reader quotas are raised to their maximum so that long strings and arrays in a
            // message are not cut off by the default limits.
            binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
            // The factory is neither cached nor closed, so every call gets a fresh channel.
            return new ChannelFactory<IFileTransferServices>(binding, new EndpointAddress(TestGateway.Address("IFileTransferServer"))).CreateChannel();
        }

        private static FileReceivedInfo Upload(string name, byte[] bytes, byte[] checksum)
        {
            // The using block disposes the message only after UploadFile has returned its answer.
            using (var message = new FileTransferMessage { FileInfo = new FileTransferInfo { FileName = name, Checksum = checksum }, FileData = new MemoryStream(bytes) })
            {
                return Client().UploadFile(message);
            }
        }

        /// <summary>
        /// Gives the path where an upload is expected to land: for "transfer.bin" it is the temp
        /// folder, then ELNELIO, IFileTransfers, a folder "transfer" named after the file without
        /// its extension, and finally "transfer.bin".
        /// </summary>
        private static string Stored(string name) => Path.Combine(Path.GetTempPath(), "ELNELIO", "IFileTransfers", Path.GetFileNameWithoutExtension(name), name);

        [Fact]
        public void AnUploadedFileDownloadsUnchanged()
        {
            var bytes = new byte[300000];
            // The fixed seed 7 makes the payload the same on every run, so a failure can be
            // repeated.
            new Random(7).NextBytes(bytes);
            // The 16-byte MD5 hash goes up with the upload and must come back unchanged in the
            // download's FileInfo.
            byte[] md5 = MD5.Create().ComputeHash(bytes);

            FileReceivedInfo received = Upload("transfer.bin", bytes, md5);
            Assert.True(received.UploadSucceeded, received.Error?.ToString());

            // Downloads by the expected server-side path rather than by name, so the test also
            // checks where the upload was stored.
            FileTransferMessage download = Client().DownloadFile(new FileSendInfo { FilePath = Stored("transfer.bin") });
            using (var copy = new MemoryStream())
            {
                // Copies the streamed body into memory so it can be compared with the original as
                // one array.
                download.FileData.CopyTo(copy);
                Assert.Equal(bytes, copy.ToArray());
            }
            Assert.Equal("transfer.bin", download.FileInfo.FileName);
            Assert.Equal(md5, download.FileInfo.Checksum);
        }

        [Fact]
        public void AWrongChecksumOrNoNameIsRefused()
        {
            var bytes = new byte[] { 1, 2, 3 };

            // The bytes are valid, but the checksum does not match their MD5, so the upload is
            // refused with the checksum error code.
            FileReceivedInfo received = Upload("refused.bin", bytes, new byte[16]);
            Assert.False(received.UploadSucceeded);
            Assert.Equal(new Error((int)VeriStandServicesErrorCode.ModelError_inOutArgument_checksum), received.Error);

            // The checksum is right this time, so the refusal comes from the empty name and
            // carries its own error code.
            received = Upload(string.Empty, bytes, MD5.Create().ComputeHash(bytes));
            Assert.False(received.UploadSucceeded);
            Assert.Equal(new Error((int)VeriStandServicesErrorCode.ModelError_inArgument_fileName), received.Error);

            // A missing file surfaces as a FaultException, or a subclass of it, instead of an
            // Error value.
            Assert.ThrowsAny<FaultException>(() => Client().DownloadFile(new FileSendInfo { FilePath = Stored("never-uploaded.bin") }));
        }
    }
}
