using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace GalileoSSLClientLibrary
{
    /// <summary>
    /// Listens on a local port and serves each accepted connection with a new T on a background
    /// thread.
    /// </summary>
    public class TCPHandler<T> where T : ProtocolHandler, new()
    {
        TraceSource traceSource;
        TcpListener listener;
        String serverAddress;
        int serverPort;
        String clientID;

        /// <summary>
        /// Starts listening at once, and throws when the port can't be had. listenOnAllInterfaces
        /// is for LAN devices and other desktops; otherwise only the desktop's own programs reach
        /// the loopback listener.
        /// </summary>
        public TCPHandler(TraceSource traceSource, int listenPort, String serverAddress, int serverPort, String clientID, bool listenOnAllInterfaces)
        {
            this.traceSource = traceSource;
            this.serverAddress = serverAddress;
            this.serverPort = serverPort;
            this.clientID = clientID;

            listener = new TcpListener(listenOnAllInterfaces ? IPAddress.Any : IPAddress.Loopback, listenPort);
            listener.Start();

            Thread acceptThread = new Thread(AcceptConnections);
            acceptThread.IsBackground = true;
            acceptThread.Start();
        }

        /// <summary>
        /// Stops listening.
        /// </summary>
        public void Close()
        {
            listener.Stop();
        }

        private void AcceptConnections()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    // Close() stopped the listener.
                    return;
                }

                Thread connectionThread = new Thread(() => Serve(client));
                connectionThread.IsBackground = true;
                connectionThread.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                new T().HandleConnection(client, serverAddress, serverPort, clientID);
            }
            catch (Exception ex)
            {
                traceSource.TraceEvent(TraceEventType.Error, (int)LogEvent.EVT_GENERAL_ERROR, "Connection on " + listener.LocalEndpoint + " failed: " + ex.Message);
            }
            finally
            {
                client.Close();
            }
        }
    }
}
