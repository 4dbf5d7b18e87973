using System;
using System.Net.Sockets;

namespace GalileoSSLClientLibrary
{
    /// <summary>
    /// The base of the protocol handlers. TCPHandler creates a new one for each accepted
    /// connection and UDPHandler a new one for each datagram; a handler overrides the call it serves.
    /// </summary>
    public abstract class ProtocolHandler
    {
        /// <summary>
        /// Serves one connection accepted by a TCPHandler, with that handler's server and client ID.
        /// </summary>
        public virtual void HandleConnection(TcpClient client, String serverAddress, int serverPort, String clientID)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Answers one datagram received by a UDPHandler; null sends no reply.
        /// </summary>
        public virtual byte[] HandleDatagram(byte[] request)
        {
            throw new NotSupportedException();
        }
    }
}
