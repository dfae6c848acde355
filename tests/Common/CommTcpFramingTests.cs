using System.Net;
using System.Net.Sockets;
using GarvoNia.Common.Communication;
using Xunit;

namespace PeldeLia.Tests.Common
{
    public class CommTcpFramingTests
    {
        /// <summary>
        /// A data byte 0xFF comes doubled on the wire. Once unframed it waits in the queue for the
        /// reader, and the chunks that arrive after it (a reply longer than one 256-byte receive,
        /// such as an nVision run header) must not frame it again.
        /// </summary>
        [Fact]
        public void A0xFFByteSurvivesTheChunksThatFollowIt()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Task<Socket> accepted = listener.AcceptSocketAsync();
            CommBase comm = new CommTCP(IPAddress.Loopback, port);
            try
            {
                Assert.True(comm.Open());
                using (Socket server = accepted.Result)
                {
                    byte[] reply = new byte[600];
                    reply[0] = 0x41;
                    reply[1] = 0xFF;
                    reply[2] = 0xFF;
                    reply[3] = 0xC7;
                    server.Send(reply);
                    Thread.Sleep(300);

                    Assert.Equal(new byte[] { 0x41, 0xFF, 0xC7 }, new[] { comm.ReadByteEx(), comm.ReadByteEx(), comm.ReadByteEx() });
                }
            }
            finally
            {
                comm.Close();
                listener.Stop();
            }
        }
    }
}
