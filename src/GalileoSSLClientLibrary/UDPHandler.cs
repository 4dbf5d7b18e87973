using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace GalileoSSLClientLibrary
{
    /// <summary>
    /// Receives datagrams on a UDP port of every interface and answers each with a new T on a
    /// background thread.
    /// </summary>
    public class UDPHandler<T> where T : ProtocolHandler, new()
    {
        TraceSource traceSource;
        UdpClient udpClient;

        /// <summary>
        /// Binds the port at once, and throws when it can't be had.
        /// </summary>
        public UDPHandler(TraceSource traceSource, int port)
        {
            this.traceSource = traceSource;
            udpClient = new UdpClient(port);

            Thread receiveThread = new Thread(ReceiveDatagrams);
            receiveThread.IsBackground = true;
            receiveThread.Start();
        }

        /// <summary>
        /// Stops receiving and frees the port.
        /// </summary>
        public void Close()
        {
            udpClient.Close();
        }

        private void ReceiveDatagrams()
        {
            while (true)
            {
                IPEndPoint sender = null;
                byte[] request;
                try
                {
                    request = udpClient.Receive(ref sender);
                }
                catch (Exception)
                {
                    // Close() closed the socket.
                    return;
                }

                Thread answerThread = new Thread(() => Answer(request, sender));
                answerThread.IsBackground = true;
                answerThread.Start();
            }
        }

        private void Answer(byte[] request, IPEndPoint sender)
        {
            try
            {
                byte[] reply = new T().HandleDatagram(request);
                if (reply != null)
                    udpClient.Send(reply, reply.Length, sender);
            }
            catch (Exception ex)
            {
                traceSource.TraceEvent(TraceEventType.Error, (int)LogEvent.EVT_GENERAL_ERROR, "Datagram from " + sender + " failed: " + ex.Message);
            }
        }
    }
}
