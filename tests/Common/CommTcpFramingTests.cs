using System.Net;
using System.Net.Sockets;
using GarvoNia.Common.Communication;
using Xunit;

namespace PeldeLia.Tests.Common
{
    public class CommTcpFramingTests
    {
        /// <summary>
        /// A started listener on a free loopback port, and a CommTCP (not yet open) pointed at it.
        /// </summary>
        private static CommTCP Listen(out TcpListener listener)
        {
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            return new CommTCP(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        }

        /// <summary>
        /// A data byte 0xFF comes doubled on the wire. Once unframed it waits in the queue for the
        /// reader, and the chunks that arrive after it (a reply longer than one 256-byte receive,
        /// such as an nVision run header) must not frame it again.
        /// </summary>
        [Fact]
        public void A0xFFByteSurvivesTheChunksThatFollowIt()
        {
            CommBase comm = Listen(out TcpListener listener);
            Task<Socket> accepted = listener.AcceptSocketAsync();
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

                    // With telnet masking off the doubled 0xFF is still one data byte.
                    comm.Flush();
                    ((CommTCP)comm).MaskTelnet = false;
                    server.Send(new byte[] { 0x42, 0xFF, 0xFF, 0x43 });
                    Thread.Sleep(300);

                    Assert.Equal(new byte[] { 0x42, 0xFF, 0x43 }, new[] { comm.ReadByteEx(), comm.ReadByteEx(), comm.ReadByteEx() });
                }
            }
            finally
            {
                comm.Close();
                listener.Stop();
            }
        }

        /// <summary>
        /// Open called again after the link dropped must go on watching the link, so a second drop
        /// is reconnected as the first would have been.
        /// </summary>
        [Fact]
        public async Task ALinkOpenedAgainIsStillReconnected()
        {
            CommTCP comm = Listen(out TcpListener listener);
            try
            {
                Task<Socket> accepted = listener.AcceptSocketAsync();
                Assert.True(comm.Open());
                comm.Reconnect = false;
                (await accepted).Close();
                SpinWait.SpinUntil(() => !comm.IsOpen, 3000);

                accepted = listener.AcceptSocketAsync();
                Assert.True(comm.Open());
                comm.ReconnectDelay = TimeSpan.Zero;
                (await accepted).Close();

                (await listener.AcceptSocketAsync().WaitAsync(TimeSpan.FromSeconds(3))).Close();
            }
            finally
            {
                comm.Close();
                listener.Stop();
            }
        }

        /// <summary>
        /// Reconnect attempts to a link that stays down are spaced ReconnectDelay apart.
        /// </summary>
        [Fact]
        public async Task ReconnectAttemptsWaitReconnectDelayEachTime()
        {
            CommTCP comm = Listen(out TcpListener listener);
            try
            {
                Task<Socket> accepted = listener.AcceptSocketAsync();
                Assert.True(comm.Open());
                comm.ReconnectDelay = TimeSpan.FromSeconds(1.5);
                Socket server = await accepted;
                listener.Stop();
                server.Close();
                Thread.Sleep(4000);

                Assert.InRange(comm.ReconnectTries - comm.RetriesLeft, 1, 2);
            }
            finally
            {
                comm.Close();
            }
        }
    }
}
