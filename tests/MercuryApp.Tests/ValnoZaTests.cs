/*
 * Unit tests for the ValnoZa byte fifo, message dispatcher, image hit map, plural helper and TCP
 * client connection. The TCP tests use a loopback listener on a free port as the remote end and a
 * connection subclass that records its callbacks into fields. Those callbacks run off the test
 * thread, so checks on them go through WaitFor polling and not direct asserts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ValnoZa.Communication;
using ValnoZa.General;
using Xunit;

namespace MercuryApp.Tests
{
    public class ValnoZaTests
    {
        [Fact]
        public void DataFifoAppendsGrowsAndRemovesFromTheFront()
        {
            // The fifo is built with 2 and then takes 5 bytes, so the test expects it to hold more
            // than that starting figure.
            DataFifo fifo = new DataFifo(2);
            fifo.AppendData(new byte[] { 1, 2 });
            fifo.AppendData(new byte[] { 3, 4, 5 });
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, fifo.GetData());

            fifo.RemoveData(2);
            Assert.Equal(new byte[] { 3, 4, 5 }, fifo.GetData());

            // Only 3 bytes remain, so asking to remove 4 is expected to leave the contents
            // untouched rather than empty the fifo or throw.
            fifo.RemoveData(4);
            Assert.Equal(new byte[] { 3, 4, 5 }, fifo.GetData());
        }

        [Fact]
        public void MessageDispatcherRunsQueuedCallsInOrderOneAtATime()
        {
            MessageDispatcher dispatcher = new MessageDispatcher("test");
            List<string> calls = new List<string>();
            int running = 0;
            int overlaps = 0;
            // Twenty signals are expected, one per queued call, so Wait only returns true once
            // every call has run.
            CountdownEvent done = new CountdownEvent(20);
            dispatcher.Start();
            for (int i = 0; i < 20; i++)
            {
                dispatcher.QueueDeferredFunctionCall((p1, p2) =>
                {
                    // If the dispatcher ran two calls at once, the second would see running at 2
                    // and count an overlap; the 1 ms sleep widens that window.
                    if (Interlocked.Increment(ref running) > 1)
                    {
                        overlaps++;
                    }
                    Thread.Sleep(1);
                    calls.Add(p1 + ":" + p2);
                    Interlocked.Decrement(ref running);
                    done.Signal();
                }, i, "x" + i);
            }
            Assert.True(done.Wait(5000));
            dispatcher.Stop();
            Assert.Equal(0, overlaps);
            // The expected order is the order of queuing, with each call getting its own i and "x"
            // + i, for example "3:x3".
            Assert.Equal(Enumerable.Range(0, 20).Select(i => i + ":x" + i), calls);
        }

        [Fact]
        public void MessageDispatcherDropsAQueuedObjectThatIsNotACallAndRunsTheNext()
        {
            MessageDispatcher dispatcher = new MessageDispatcher("test");
            ManualResetEventSlim done = new ManualResetEventSlim();
            dispatcher.Start();
            // A plain string is queued ahead of a real call; the test only passes if the
            // dispatcher discards it and still reaches the next call within 5 seconds.
            dispatcher.QueueMessage("not a call");
            dispatcher.QueueDeferredFunctionCall((p1, p2) => done.Set());
            Assert.True(done.Wait(5000));
            dispatcher.Stop();
        }

        [Fact]
        public void ImageMapHasInclusiveEdgesAndTheFirstRegionWins()
        {
            ImageMap map = new ImageMap();
            map.AddImage(1, 0, 0, 10, 10);
            map.AddImage(2, 5, 5, 20, 20);
            // Region 1 spans 0 to 10 and region 2 spans 5 to 20, both edges included, so (10,10)
            // and (20,20) are hits.
            Assert.Equal(1, map.GetImageId(0, 0));
            Assert.Equal(1, map.GetImageId(10, 10));
            // (7,7) lies in both regions and returns 1, the one added first.
            Assert.Equal(1, map.GetImageId(7, 7));
            // (11,5) is outside region 1 on x and inside region 2, so it returns 2; points outside
            // both give -1.
            Assert.Equal(2, map.GetImageId(11, 5));
            Assert.Equal(2, map.GetImageId(20, 20));
            Assert.Equal(-1, map.GetImageId(21, 5));
            Assert.Equal(-1, map.GetImageId(-1, 0));
        }

        [Fact]
        public void PluraliseNumStringAddsSExceptForOne()
        {
            Assert.Equal("1 Zone", Utility.PluraliseNumString("1 Zone{0}", 1));
            Assert.Equal("0 Zones", Utility.PluraliseNumString("0 Zone{0}", 0));
            Assert.Equal("2 Zones", Utility.PluraliseNumString("2 Zone{0}", 2));
        }

        /// <summary>
        /// Records what the connection hands to its handlers.
        /// </summary>
        private class RecordingConnection : TcpClientConnection
        {
            /// <summary>
            /// Filled by the connection's own threads, so it is locked on add and counters are
            /// changed with Interlocked.
            /// </summary>
            public List<byte[]> Received = new List<byte[]>();
            public int RemoteCloses;
            public int Connects;

            public RecordingConnection(IPEndPoint endPoint) : base(endPoint)
            {
            }

            protected override void HandleOutgoingConnectCompletion(bool connected)
            {
                if (connected)
                {
                    Interlocked.Increment(ref Connects);
                }
            }

            protected override void HandleSendCompletion(int bytesSent)
            {
            }

            protected override void HandleIncomingData(byte[] data)
            {
                lock (Received)
                {
                    Received.Add(data);
                }
            }

            protected override void HandleRemoteClose()
            {
                Interlocked.Increment(ref RemoteCloses);
            }
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls every 10 ms for up to 5 seconds, then asserts once more so a timeout fails the
            // test.
            DateTime end = DateTime.Now.AddSeconds(5);
            while (!condition() && DateTime.Now < end)
            {
                Thread.Sleep(10);
            }
            Assert.True(condition());
        }

        private static byte[] ReadExactly(NetworkStream stream, int count)
        {
            byte[] data = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(data, read, count - read);
                // A zero read means the peer closed before count bytes arrived.
                Assert.True(n > 0);
                read += n;
            }
            return data;
        }

        [Fact]
        public void TcpClientConnectionSendsInOrderReceivesAndReconnectsAfterRemoteClose()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            RecordingConnection connection = new RecordingConnection((IPEndPoint)listener.LocalEndpoint);
            // This send is made before the listener accepts, so the test expects it to be held and
            // written ahead of the later { 3 }.
            connection.Send(new byte[] { 1, 2 });
            using (TcpClient server = listener.AcceptTcpClient())
            {
                NetworkStream stream = server.GetStream();
                WaitFor(() => connection.IsConnected());
                connection.Send(new byte[] { 3 });
                Assert.Equal(new byte[] { 1, 2, 3 }, ReadExactly(stream, 3));

                stream.Write(new byte[] { 9, 8, 7 }, 0, 3);
                WaitFor(() => connection.Received.Sum(r => r.Length) == 3);
                Assert.Equal(new byte[] { 9, 8, 7 }, connection.Received.SelectMany(r => r).ToArray());
            }
            // Leaving the using block closes the server socket, which the connection should report
            // as one remote close.
            WaitFor(() => connection.RemoteCloses == 1);
            // Waits up to 5 seconds (5000000 microseconds) for the connection's reconnect attempt
            // to reach the listener.
            Assert.True(listener.Pending() || listener.Server.Poll(5000000, SelectMode.SelectRead));
            using (TcpClient server = listener.AcceptTcpClient())
            {
                WaitFor(() => connection.Connects == 2);
            }

            // Disposed while the reconnect after the second close is pending: none is made.
            WaitFor(() => connection.RemoteCloses == 2);
            connection.Dispose();
            // Gives a reconnect that should not happen time to arrive before checking that nothing
            // is pending.
            Thread.Sleep(1500);
            Assert.False(listener.Pending());
            listener.Stop();
        }

        [Fact]
        public void TcpClientConnectionWithTpktFramesSendsAndReassemblesPayloads()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            RecordingConnection connection = new RecordingConnection((IPEndPoint)listener.LocalEndpoint);
            using (TcpClient server = listener.AcceptTcpClient())
            {
                NetworkStream stream = server.GetStream();
                WaitFor(() => connection.IsConnected());
                connection.UseTpkt(true);
                connection.Send(new byte[] { 0xAA, 0xBB });
                // TPKT framing: version 3, a reserved 0, then a big-endian length of 6 that counts
                // the 4-byte header plus the 2 payload bytes.
                Assert.Equal(new byte[] { 3, 0, 0, 6, 0xAA, 0xBB }, ReadExactly(stream, 6));

                // One packet split across two reads, then two packets joined in one read.
                stream.Write(new byte[] { 3, 0, 0, 7, 1 }, 0, 5);
                // The pause makes the two writes likely to arrive as separate reads; the first
                // carries a length-7 header but only 1 of its 3 payload bytes.
                Thread.Sleep(100);
                // 2,3 completes { 1, 2, 3 }, then 3,0,0,5 frames { 4 } and 3,0,0,6 frames { 5, 6 }
                // in the same read.
                stream.Write(new byte[] { 2, 3, 3, 0, 0, 5, 4, 3, 0, 0, 6, 5, 6 }, 0, 13);
                WaitFor(() => connection.Received.Count == 3);
                Assert.Equal(new byte[] { 1, 2, 3 }, connection.Received[0]);
                Assert.Equal(new byte[] { 4 }, connection.Received[1]);
                Assert.Equal(new byte[] { 5, 6 }, connection.Received[2]);

                // A bad header drops what was buffered; the next good packet still comes through.
                stream.Write(new byte[] { 9, 9, 0, 5, 7 }, 0, 5);
                Thread.Sleep(100);
                // The earlier 9,9 header is not version 3, so those bytes are discarded and this
                // length-5 packet yields { 8 } as the fourth payload.
                stream.Write(new byte[] { 3, 0, 0, 5, 8 }, 0, 5);
                WaitFor(() => connection.Received.Count == 4);
                Assert.Equal(new byte[] { 8 }, connection.Received[3]);
            }
            connection.Dispose();
            listener.Stop();
        }
    }
}
