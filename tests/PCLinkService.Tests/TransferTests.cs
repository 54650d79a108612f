using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using PCLinkService.FileTransfer;
using Xunit;

namespace PCLinkService.Tests
{
    /// <summary>File transfer with the phone, over a loopback socket.</summary>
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

        /// <summary>A phone that closes the connection in the middle of a length ends the receive, not a spinning read.</summary>
        [Fact]
        public void ReceiveEndsWhenThePhoneClosesInsideALength()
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
                    // Its constructor shows the progress text through WPF, which Mono lacks.
                    ReceiveFileProc proc = (ReceiveFileProc)FormatterServices.GetUninitializedObject(typeof(ReceiveFileProc));

                    // A file-list entry whose 4-byte length stops after two bytes.
                    phone.GetStream().Write(new byte[] { 0, 0, 0 }, 0, 3);
                    phone.Client.Shutdown(SocketShutdown.Send);
                    Task receive = Task.Run(() => proc.StartCommunicateWithMTPDevice(null));

                    Assert.True(Task.WaitAny(new Task[] { receive }, 5000) == 0, "the receive still reads a closed stream");
                    Assert.IsType<EndOfStreamException>(receive.Exception.InnerException);
                }
            }
            listener.Stop();
        }

        /// <summary>Stop closes the connection the receive thread is blocked on, so a later Start does not run beside it.</summary>
        [Fact]
        public void StopClosesTheConnectionOfABlockedReceive()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            FileTransferThread thread = new FileTransferThread("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            thread.Start();
            using (TcpClient phone = listener.AcceptTcpClient())
            {
                Thread.Sleep(500); // the receive thread is now waiting for the phone's first byte
                thread.Stop();

                phone.ReceiveTimeout = 5000;
                Assert.Equal(0, phone.GetStream().Read(new byte[1], 0, 1));
            }
            listener.Stop();
        }
    }
}
