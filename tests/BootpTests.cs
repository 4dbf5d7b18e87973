/*
 * Tests the BOOTP answer both over a real UDP port and by calling the handler directly.
 * BootRequest builds the datagram that the handler parses, and Ask plays the LAN device that sends
 * it and waits for the reply.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using GalileoSSLClientLibrary;
using Xunit;

namespace SSLClientService.Tests
{
    public class BootpTests
    {
        /// <summary>
        /// The request is zero-filled and 6 bytes of hardware address go into chaddr, so
        /// "001122334455" puts 00, 11, 22, 33, 44, 55 at bytes 28 to 33.
        /// </summary>
        internal static byte[] BootRequest(string hardwareAddress, int length)
        {
            byte[] request = new byte[length];
            request[0] = 1;   // BOOTREQUEST
            request[1] = 1;   // Ethernet
            request[2] = 6;
            // A nonzero xid, so the test can see the reply copy it.
            new byte[] { 0xDE, 0xAD, 0xBE, 0xEF }.CopyTo(request, 4);
            for (int i = 0; i < 6; i++)
                request[28 + i] = Convert.ToByte(hardwareAddress.Substring(2 * i, 2), 16);
            return request;
        }

        /// <summary>
        /// Sends a datagram to a local UDP port; the reply, or null when none comes.
        /// </summary>
        internal static byte[] Ask(int port, byte[] request, int timeout)
        {
            using (UdpClient device = new UdpClient("127.0.0.1", port))
            {
                // Without a timeout, Receive would block forever when the handler sends no reply.
                device.Client.ReceiveTimeout = timeout;
                device.Send(request, request.Length);
                IPEndPoint from = null;
                try
                {
                    return device.Receive(ref from);
                }
                catch (SocketException)
                {
                    // A timeout surfaces as SocketException, which the callers read as no reply.
                    return null;
                }
            }
        }

        [Fact]
        public void ReplyCarriesTheEntrysDeviceIP()
        {
            // Port 15068 gives this test its own handler, apart from the service's BOOTP port.
            UDPHandler<BOOTPProtocolHandler> handler = new UDPHandler<BOOTPProtocolHandler>(new TraceSource("BootpTests"), 15068);
            try
            {
                byte[] request = BootRequest("001122334455", 300);
                byte[] reply = Ask(15068, request, 5000);

                Assert.Equal(2, reply[0]);   // BOOTREPLY
                Assert.Equal(request.Skip(4).Take(4), reply.Skip(4).Take(4));     // xid
                Assert.Equal("192.168.1.50", new IPAddress(reply.Skip(16).Take(4).ToArray()).ToString());
                Assert.Equal(request.Skip(28).Take(16), reply.Skip(28).Take(16)); // chaddr
            }
            finally
            {
                handler.Close();
            }
        }

        [Theory]
        [InlineData("00AABBCCDDEE", 300)]   // no "00" entry for it
        [InlineData("001122334455", 240)]   // too short for BOOTP
        public void NoReplyWithoutEntryOrForShortDatagram(string hardwareAddress, int length)
        {
            // A 240-byte request fails the 300-byte check before any lookup; 00AABBCCDDEE passes
            // that check, but FindDevice returns null.
            Assert.Null(new BOOTPProtocolHandler().HandleDatagram(BootRequest(hardwareAddress, length)));
        }
    }
}
