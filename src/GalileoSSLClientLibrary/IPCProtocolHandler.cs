using System;
using System.Configuration;
using System.Net;
using System.Net.Sockets;

namespace GalileoSSLClientLibrary
{
    /// <summary>
    /// Tunnels a LAN device's connection to the server of the "00" entry whose listen port
    /// accepted it. Each "00" entry's key is the device's hardware address and its value is
    /// "deviceIP,serverAddress,serverPort,listenPort".
    /// </summary>
    public class IPCProtocolHandler : RawTCPProtocolHandler
    {
        public override void HandleConnection(TcpClient client, String serverAddress, int serverPort, String clientID)
        {
            String listenPort = ((IPEndPoint)client.Client.LocalEndPoint).Port.ToString();
            String[] device = FindDevice((key, fields) => fields[3].Trim() == listenPort);
            if (device == null)
                throw new InvalidOperationException("No \"00\" entry listens on port " + listenPort);

            base.HandleConnection(client, device[1].Trim(), Convert.ToInt32(device[2]), clientID);
        }

        /// <summary>
        /// The fields of the first "00" entry that match accepts, or null.
        /// </summary>
        internal static String[] FindDevice(Func<String, String[], bool> match)
        {
            foreach (String key in ConfigurationManager.AppSettings.AllKeys)
            {
                if (key.StartsWith("00"))
                {
                    String[] fields = ConfigurationManager.AppSettings[key].Split(',');
                    if (fields.Length == 4 && match(key, fields))
                        return fields;
                }
            }
            return null;
        }
    }
}
