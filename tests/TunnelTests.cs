/*
 * Drives TCPHandler with RawTCPProtocolHandler directly, on ports of its own. The tests check
 * three things: a relayed exchange behind the client ID, a failed connect to the remote that is
 * traced while the listener goes on, and a refused second listener on a taken port.
 * RecordingListener, attached to the trace source, receives the traced errors.
 */
using System.Diagnostics;
using System.Net.Sockets;
using GalileoSSLClientLibrary;
using Xunit;

namespace SSLClientService.Tests
{
    public class TunnelTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own recorder and trace
        /// source.
        /// </summary>
        readonly RecordingListener recorder = new RecordingListener();
        /// <summary>
        /// SourceLevels.All lets the Error events through to the recorder.
        /// </summary>
        readonly TraceSource traceSource = new TraceSource("TunnelTests", SourceLevels.All);

        public TunnelTests()
        {
            traceSource.Listeners.Add(recorder);
        }

        [Fact]
        public void LineReachesServerAfterClientIDAndReplyComesBack()
        {
            using (TlsServer server = new TlsServer(15301))
            {
                // The last argument false binds the listener to loopback only.
                TCPHandler<RawTCPProtocolHandler> handler = new TCPHandler<RawTCPProtocolHandler>(traceSource, 15300, "127.0.0.2", 15301, "DESK42", false);
                try
                {
                    // The echo of the client ID and of "hello" comes back in that order.
                    Assert.Equal(new[] { "DESK42", "hello" }, LocalClient.Exchange(15300, "hello", 2));
                    Assert.Equal("DESK42", server.NextLine());
                    Assert.Equal("hello", server.NextLine());
                    // Only the desktop's own programs reach it.
                    Assert.Throws<SocketException>(() => new TcpClient("127.0.0.3", 15300));
                }
                finally
                {
                    handler.Close();
                }
            }
        }

        [Fact]
        public void RefusedRemoteIsLoggedAndListenerGoesOn()
        {
            // No server listens on 15303, so each connection's TcpClient to the remote throws and
            // Serve traces EVT_GENERAL_ERROR.
            TCPHandler<RawTCPProtocolHandler> handler = new TCPHandler<RawTCPProtocolHandler>(traceSource, 15302, "127.0.0.2", 15303, "DESK42", false);
            try
            {
                // Two rounds show that the accept thread keeps serving after a failed connection.
                for (int connection = 0; connection < 2; connection++)
                {
                    // The client closes at once; the error comes from the remote side, not from
                    // the client.
                    new TcpClient("127.0.0.1", 15302).Close();
                    LogEvent logged;
                    Assert.True(recorder.Events.TryTake(out logged, 5000), "connection " + connection + " was not served");
                    Assert.Equal(LogEvent.EVT_GENERAL_ERROR, logged);
                }
            }
            finally
            {
                handler.Close();
            }
        }

        [Fact]
        public void SecondHandlerOnPortInUseThrows()
        {
            // A null client ID means no ID line is sent.
            TCPHandler<RawTCPProtocolHandler> first = new TCPHandler<RawTCPProtocolHandler>(traceSource, 15304, "127.0.0.2", 15305, null, false);
            try
            {
                // listener.Start in the constructor throws because the port is taken; ThrowsAny
                // also accepts subclasses of SocketException.
                Assert.ThrowsAny<SocketException>(() => new TCPHandler<RawTCPProtocolHandler>(traceSource, 15304, "127.0.0.2", 15305, null, false));
            }
            finally
            {
                first.Close();
            }
        }
    }
}
