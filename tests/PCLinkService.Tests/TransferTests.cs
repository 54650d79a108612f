using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using PCLinkService.FileTransfer;
using Xunit;

namespace PCLinkService.Tests
{
    /// <summary>TransferProc's writes to the phone, read back through a loopback socket.</summary>
    public class TransferTests
    {
        [Fact]
        public void FramesGoOutAsTypeByteBigEndianLengthAndPayload()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (TcpClient pc = new TcpClient())
            {
                pc.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                using (TcpClient phone = listener.AcceptTcpClient())
                {
                    TransferProc.resetTransferProc();
                    TransferProc.mNetworkStream = pc.GetStream();

                    TransferProc.WriteStringToNetworkStream(DataType.TYPE_FILE, "/Docs/\u00e9.txt");
                    TransferProc.WriteLongToNetworkStream(DataType.START_TRANSFER, 0x0102030405L);
                    // Only the count read into the chunk buffer goes out.
                    TransferProc.WriteByteArrayToNetworkStream(DataType.RAW_DATA, 2, new byte[] { 0xAA, 0xBB, 0xCC });
                    TransferProc.WriteMessageToNetworkStream(DataType.FINISH_SEND);
                    pc.Client.Shutdown(SocketShutdown.Send);

                    MemoryStream received = new MemoryStream();
                    phone.GetStream().CopyTo(received);
                    Assert.Equal(new byte[] {
                        0, 0, 0, 0, 12, (byte)'/', (byte)'D', (byte)'o', (byte)'c', (byte)'s', (byte)'/', 0xC3, 0xA9, (byte)'.', (byte)'t', (byte)'x', (byte)'t',
                        2, 0, 0, 0, 8, 0, 0, 0, 0x01, 0x02, 0x03, 0x04, 0x05,
                        3, 0, 0, 0, 2, 0xAA, 0xBB,
                        4 }, received.ToArray());
                }
            }
            listener.Stop();
        }

        /// <summary>
        /// SendFileProc tells the user the connection closed only when the write throws, and a new
        /// session must not write to the last one's stream.
        /// </summary>
        [Fact]
        public void WritesThrowAfterResetAndOnAClosedStream()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (TcpClient pc = new TcpClient())
            {
                pc.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                listener.AcceptTcpClient().Close();
                TransferProc.mNetworkStream = pc.GetStream();

                TransferProc.resetTransferProc();
                Assert.ThrowsAny<Exception>(() => TransferProc.WriteMessageToNetworkStream(DataType.MSG_BROWSE));

                TransferProc.mNetworkStream = pc.GetStream();
                pc.Close();
                Assert.ThrowsAny<Exception>(() => TransferProc.WriteMessageToNetworkStream(DataType.MSG_BROWSE));
            }
            listener.Stop();
        }
    }
}
