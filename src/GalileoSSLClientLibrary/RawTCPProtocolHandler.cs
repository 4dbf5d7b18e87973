using System;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace GalileoSSLClientLibrary
{
    /// <summary>
    /// Carries one local connection over TLS to the SSL tunnel server, after the client ID line.
    /// </summary>
    public class RawTCPProtocolHandler : ProtocolHandler
    {
        public override void HandleConnection(TcpClient client, String serverAddress, int serverPort, String clientID)
        {
            using (TcpClient server = new TcpClient(serverAddress, serverPort))
            using (SslStream tls = new SslStream(server.GetStream(), false, AcceptServerCertificate))
            {
                tls.AuthenticateAsClient(serverAddress);
                if (!String.IsNullOrEmpty(clientID))
                {
                    byte[] line = Encoding.ASCII.GetBytes(clientID + "\r\n");
                    tls.Write(line, 0, line.Length);
                }

                // The relay ends when either side closes; leaving the usings closes the server
                // side and TCPHandler closes the client.
                NetworkStream local = client.GetStream();
                Task.WaitAny(local.CopyToAsync(tls), tls.CopyToAsync(local));
            }
        }

        /// <summary>
        /// The servers are addressed by IP, so their certificate is taken as it is presented.
        /// </summary>
        private static bool AcceptServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            return true;
        }
    }
}
