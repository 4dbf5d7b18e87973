using System;
using System.Configuration;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;

namespace GalileoSSLClientLibrary
{
    public static class Utilities
    {
        /// <summary>
        /// The desktop's settings, in the service's own folder: "ClientID=..." and the
        /// "GidsQueueName=..." that the GIDS setup writes.
        /// </summary>
        const String IniFileName = "SSLClient.ini";

        /// <summary>
        /// The client ID from the ini file, or null when the file or the entry is missing.
        /// </summary>
        public static String FindDesktopClientID()
        {
            return ReadIniEntry("ClientID");
        }

        /// <summary>
        /// The GIDS queue name from the ini file, or null when the file or the entry is missing.
        /// </summary>
        public static String FindGidsQueueName()
        {
            return ReadIniEntry("GidsQueueName");
        }

        /// <summary>
        /// Writes the printer name as one line to this machine's GVM handler, which tunnels it to
        /// the GVM server.
        /// </summary>
        public static void GeneratePrinterWakeup(String printerName)
        {
            String portStr = ConfigurationManager.AppSettings["GVM Port"];
            if (portStr == null || portStr.Length == 0)
                portStr = "5025";   // fall back, as OnStart does

            using (TcpClient gvm = new TcpClient("127.0.0.1", Convert.ToUInt16(portStr)))
            {
                byte[] line = Encoding.ASCII.GetBytes(printerName + "\r\n");
                gvm.GetStream().Write(line, 0, line.Length);
            }
        }

        private static String ReadIniEntry(String name)
        {
            String iniPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), IniFileName);
            if (!File.Exists(iniPath))
                return null;

            foreach (String line in File.ReadAllLines(iniPath))
            {
                int equals = line.IndexOf('=');
                if (equals > 0 && String.Equals(line.Substring(0, equals).Trim(), name, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(equals + 1).Trim();
            }
            return null;
        }
    }
}
