/*
 * Tests a TCP client and server connection over loopback by exchanging lines and raw bytes in both
 * directions and reading after the client has closed. Also tests that an unmanaged buffer can be
 * written, read back and disposed twice.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace Dallatix.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void ClientAndServerExchangeBytesAndLines()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint for
            // the client.
            TcpListener Listener = new TcpListener(IPAddress.Loopback, 0);
            Listener.Start();
            try
            {
                TcpClientConnection Client = new TcpClientConnection("127.0.0.1", ((IPEndPoint)Listener.LocalEndpoint).Port);
                // The client opens before AcceptTcpClient is called; the pending connection waits
                // in the listener's queue, so the accept below returns at once.
                Client.Open();
                TcpServerConnection Server = new TcpServerConnection(Listener.AcceptTcpClient());
                Server.Open();
                Client.NewLine = "\r\n";
                Server.NewLine = "\r\n";
                Server.ReadTimeout = 5000;
                Client.WriteTimeout = 5000;
                Assert.Equal(5000, Server.ReadTimeout);
                Assert.Equal(5000, Client.WriteTimeout);
                Assert.True(Client.IsOpen);
                // Nothing has been written yet, so no byte can be waiting.
                Assert.False(Server.TestByte());

                Client.WriteLine("hello\rworld");
                Client.WriteLine("a\r");
                Client.WriteByte(0x42);
                Client.WriteBytes(new byte[] { 1, 2, 3 });
                // Waits up to five seconds for the first bytes to reach the server, so the reads
                // below do not race the network.
                Assert.True(SpinWait.SpinUntil(Server.TestByte, 5000));
                // A half-matched newline stays in the line, and a repeated first byte starts the match again.
                Assert.Equal("hello\rworld", Server.ReadLine());
                Assert.Equal("a\r", Server.ReadLine());
                Assert.Equal(0x42, Server.ReadByte());
                byte[] Bytes = new byte[3];
                Server.ReadBytes(Bytes);
                Assert.Equal(new byte[] { 1, 2, 3 }, Bytes);

                Server.WriteLine("back");
                Assert.Equal("back", Client.ReadLine());

                Client.Close();
                // A second Close must not throw.
                Client.Close();
                // After the peer has closed, both single-byte and array reads report it as an
                // ApplicationException.
                ApplicationException e = Assert.Throws<ApplicationException>(() => Server.ReadByte());
                Assert.Equal("Connection was closed by remote host", e.Message);
                Assert.Throws<ApplicationException>(() => Server.ReadBytes(Bytes));
                Server.Close();
            }
            finally
            {
                Listener.Stop();
            }
        }

        [Fact]
        public void GlobalBufferHoldsBytesUntilDisposed()
        {
            // The buffer holds 64 bytes, so offset 63 is its last byte; the second Dispose must
            // not throw.
            GlobalBuffer Buffer = new GlobalBuffer(64);
            Marshal.WriteByte(Buffer.Handle, 63, 0x5A);
            Assert.Equal(0x5A, Marshal.ReadByte(Buffer.Handle, 63));
            Buffer.Dispose();
            Buffer.Dispose();
        }
    }
}
