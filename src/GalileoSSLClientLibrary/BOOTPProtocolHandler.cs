using System;
using System.Net;

namespace GalileoSSLClientLibrary
{
    /// <summary>
    /// Answers a LAN device's BOOTREQUEST with the device IP of its "00" entry (RFC 951).
    /// </summary>
    public class BOOTPProtocolHandler : ProtocolHandler
    {
        /// <summary>
        /// An RFC 951 message: the fixed fields, sname, file and vend.
        /// </summary>
        const int BootpLength = 300;

        public override byte[] HandleDatagram(byte[] request)
        {
            if (request.Length < BootpLength || request[0] != 1)   // op 1: BOOTREQUEST
                return null;

            // chaddr starts at byte 28; hlen (byte 2) gives how much of it is used.
            String hardwareAddress = BitConverter.ToString(request, 28, request[2]).Replace("-", "");
            String[] device = IPCProtocolHandler.FindDevice((key, fields) => String.Equals(key, hardwareAddress, StringComparison.OrdinalIgnoreCase));
            if (device == null)
                return null;

            byte[] reply = new byte[BootpLength];
            reply[0] = 2;                                                           // op: BOOTREPLY
            reply[1] = request[1];                                                  // htype
            reply[2] = request[2];                                                  // hlen
            Array.Copy(request, 4, reply, 4, 4);                                    // xid
            Array.Copy(request, 10, reply, 10, 2);                                  // flags
            IPAddress.Parse(device[0].Trim()).GetAddressBytes().CopyTo(reply, 16);  // yiaddr
            Array.Copy(request, 28, reply, 28, 16);                                 // chaddr
            return reply;
        }
    }
}
