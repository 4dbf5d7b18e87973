using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using GalileoSSLClientLibrary;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SSLClientService.Tests
{
    /// <summary>
    /// A TLS server on 127.0.0.2 in place of a remote SSL tunnel server: it keeps each line that
    /// arrives and echoes it back.
    /// </summary>
    sealed class TlsServer : IDisposable
    {
        /// <summary>
        /// Lazy makes the certificate once per run and shares it among all servers, so openssl runs
        /// only once.
        /// </summary>
        static readonly Lazy<X509Certificate2> certificate = new Lazy<X509Certificate2>(MakeCertificate);
        readonly TcpListener listener;
        /// <summary>
        /// Filled by the serve thread and drained by NextLine, which can wait for a line to arrive.
        /// </summary>
        readonly BlockingCollection<string> lines = new BlockingCollection<string>();

        public TlsServer(int port)
        {
            listener = new TcpListener(IPAddress.Parse("127.0.0.2"), port);
            listener.Start();
            // A background thread, so a serve loop blocked in accept does not keep the test
            // process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string NextLine()
        {
            string line;
            // Waits up to 5000 ms, then fails with the message instead of hanging.
            Assert.True(lines.TryTake(out line, 5000), "no line reached the server");
            return line;
        }

        public void Dispose()
        {
            // Stopping the listener makes the pending AcceptTcpClient throw, which ends Serve
            // through its catch.
            listener.Stop();
        }

        void Serve()
        {
            try
            {
                while (true)
                {
                    // Connections are served one at a time; the next is accepted only after
                    // ReadLine returns null when the current client closes.
                    using (TcpClient client = listener.AcceptTcpClient())
                    using (SslStream tls = new SslStream(client.GetStream()))
                    {
                        tls.AuthenticateAsServer(certificate.Value);
                        StreamReader reader = new StreamReader(tls);
                        // AutoFlush sends each echo at once; without it the line would sit in the
                        // writer's buffer and the client's read would time out.
                        StreamWriter writer = new StreamWriter(tls) { AutoFlush = true };
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            // Queued before it is echoed, so once the client has read the echo,
                            // NextLine finds the line already waiting.
                            lines.Add(line);
                            writer.WriteLine(line);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Dispose stopped the listener.
            }
        }

        /// <summary>
        /// Mono can't make a certificate, so openssl makes a throwaway one, in a PKCS#12 that
        /// Mono can load.
        /// </summary>
        static X509Certificate2 MakeCertificate()
        {
            // A random temp folder keeps the key files apart, and it is deleted once the PFX is
            // loaded.
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            OpenSsl(dir, "req -x509 -newkey rsa:2048 -nodes -keyout k.pem -out c.pem -subj /CN=localhost -days 30");
            OpenSsl(dir, "pkcs12 -export -out c.pfx -inkey k.pem -in c.pem -passout pass: -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1");
            // The empty password matches the empty -passout in the export.
            X509Certificate2 made = new X509Certificate2(Path.Combine(dir, "c.pfx"), "");
            Directory.Delete(dir, true);
            return made;
        }

        static void OpenSsl(string dir, string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo("openssl", arguments) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true };
            using (Process openssl = Process.Start(start))
            {
                // Reading stderr to the end before WaitForExit keeps a full pipe from blocking
                // openssl.
                openssl.StandardError.ReadToEnd();
                openssl.WaitForExit();
                // A nonzero exit fails the test.
                Assert.Equal(0, openssl.ExitCode);
            }
        }
    }

    /// <summary>
    /// Keeps the IDs of the events traced to a handler's TraceSource.
    /// </summary>
    sealed class RecordingListener : TraceListener
    {
        public readonly BlockingCollection<LogEvent> Events = new BlockingCollection<LogEvent>();

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {
            // Only the ID is kept, and the message is dropped.
            Events.Add((LogEvent)id);
        }

        /// <summary>
        /// Write and WriteLine are abstract in TraceListener, so they must be overridden; leaving
        /// them empty records events only.
        /// </summary>
        public override void Write(string message) { }

        public override void WriteLine(string message) { }
    }

    static class LocalClient
    {
        /// <summary>
        /// Sends one line to a local port and reads the lines that come back.
        /// </summary>
        public static string[] Exchange(int port, string line, int replyLines, string address = "127.0.0.1")
        {
            using (TcpClient client = new TcpClient(address, port))
            {
                // If fewer lines come back than expected, ReadLine throws after 5000 ms instead of
                // hanging.
                client.ReceiveTimeout = 5000;
                StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
                StreamReader reader = new StreamReader(client.GetStream());
                writer.WriteLine(line);
                // Select is lazy, so ToArray must read all replyLines lines before the using
                // closes the connection.
                return Enumerable.Range(0, replyLines).Select(i => reader.ReadLine()).ToArray();
            }
        }
    }
}
