/*
 * Drives TcpLink against an in-process Station and checks connection state, the exact request
 * fields sent, UTF-8 round trips and replies split across reads. Each test gets a fresh class
 * instance under xUnit, so it gets its own Station on an OS-chosen port and its own reply queue.
 * Connected subscribes the queue to ProcessEvent, and Reply takes one entry from it, failing after
 * five seconds.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using StationServer;
using valraDex;
using Xunit;

namespace valraDex.Tests
{
    public class TcpLinkTests
    {
        /// <summary>
        /// Port 0 keeps parallel test classes from clashing over a fixed port.
        /// </summary>
        private readonly Station station = new Station(0);
        private readonly BlockingCollection<string> replies = new BlockingCollection<string>();

        private TcpLink Connected(int port)
        {
            TcpLink link = new TcpLink("127.0.0.1", port);
            // Fails the test if the link has not reported itself connected within five seconds.
            Assert.True(SpinWait.SpinUntil(() => link.tcpState, 5000));
            link.ProcessEvent += replies.Add;
            return link;
        }

        private string Reply()
        {
            Assert.True(replies.TryTake(out string reply, 5000));
            return reply;
        }

        /// <summary>
        /// Binds and then releases a port, so a connection to it should find no listener.
        /// </summary>
        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void ConnectSetsTcpStateOnlyWhenTheStationAnswers()
        {
            for (int i = 0; i < 100; i++)
                Connected(station.Port).Disconnect();

            TcpLink link = Connected(station.Port);
            // A last octet of 300 is out of range, so this address cannot be reached, and the link
            // must drop its connected state.
            link.Connect("127.0.0.300", station.Port);
            Assert.False(link.tcpState);
            link = new TcpLink("127.0.0.1", FreePort());
            Thread.Sleep(500);
            Assert.False(link.tcpState);
        }

        [Fact]
        public void ReadDataAsksForOneType()
        {
            Connected(station.Port).ReadData((int)Data_Type.RealData);
            // Station answers a Read with the request's fields after "Get /Read&", so the reply
            // shows exactly what ReadData sent.
            Assert.Equal("type=2", Reply());
        }

        [Fact]
        public void ReadDataAsksForOneStationsHistory()
        {
            Connected(station.Port).ReadData((int)Data_Type.HistoryData, 1, "2026-12-01 00:00", "2026-12-02 00:00");
            Assert.Equal("type=6&station=1&starttime=2026-12-01 00:00&stoptime=2026-12-02 00:00", Reply());
        }

        [Fact]
        public void WrittenValueIsReadBackIntact()
        {
            TcpLink link = Connected(station.Port);
            // Non-ASCII names and values check that UTF-8 survives both directions.
            link.WriteData("名称", "一号站A");
            Assert.Equal("OK", Reply());
            link.ReadData((int)Data_Type.StationData);
            Assert.Equal("type=4&名称=一号站A", Reply());
        }

        [Fact]
        public void WithoutSubscriberMsgTellsOfTheReply()
        {
            TcpLink link = new TcpLink("127.0.0.1", station.Port);
            Assert.True(SpinWait.SpinUntil(() => link.tcpState, 5000));
            link.ReadData((int)Data_Type.StationInfo);
            // No handler is subscribed here, so the reply can only be observed through msg.
            Assert.True(SpinWait.SpinUntil(() => link.msg == "Received OK", 5000));
        }

        [Fact]
        public void RequestsAfterDisconnectAreSkipped()
        {
            TcpLink link = Connected(station.Port);
            link.Disconnect();
            Assert.Null(link.tcpSocket);
            link.WriteData("late", "1");
            Thread.Sleep(200);
            Connected(station.Port).ReadData((int)Data_Type.RealData);
            // Station appends every written pair to a Read reply, so a bare "type=2" proves that
            // "late=1" never reached it.
            Assert.Equal("type=2", Reply());
        }

        [Fact]
        public void ReplyBeforeThePeerClosesStillArrives()
        {
            TcpListener peer = new TcpListener(IPAddress.Loopback, 0);
            peer.Start();
            // A bare listener is used instead of Station so the test controls how the reply is
            // split and when the connection closes.
            TcpLink link = Connected(((IPEndPoint)peer.LocalEndpoint).Port);
            link.ReadData((int)Data_Type.StationAlert);
            string head = new string('x', StateObject.BufferSize);
            using (Socket socket = peer.AcceptSocket())
            {
                // Consumes the first request before replying, so the reply follows a request as it
                // would with Station.
                socket.Receive(new byte[1024]);
                // A reply longer than one read, with another request sent between its parts.
                socket.Send(Encoding.UTF8.GetBytes(head));
                Thread.Sleep(200);
                link.ReadData((int)Data_Type.StationAlert);
                socket.Receive(new byte[1024]);
                socket.Send(Encoding.UTF8.GetBytes("closing"));
            }
            StringBuilder got = new StringBuilder();
            // One reply may arrive as several ProcessEvent calls, so parts are gathered until the
            // full length is reached.
            while (got.Length < head.Length + "closing".Length)
                got.Append(Reply());
            Assert.Equal(head + "closing", got.ToString());
            // A receive loop that goes on after the peer closes overflows the stack within about two seconds.
            Thread.Sleep(3000);
        }
    }
}
