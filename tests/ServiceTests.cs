/*
 * Runs the service through its protected OnStart and OnStop. RunningService starts it once for the
 * class with a known ini file, and the tests check its log and reach its ports as local programs
 * and LAN devices. They also check BOOTP, the printer wakeup, and a second start in another
 * AppDomain without the custom section.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using GalileoSSLClientLibrary;
using Xunit;

namespace SSLClientService.Tests
{
    /// <summary>
    /// The subclass exists only to reach the protected OnStart and OnStop.
    /// </summary>
    public sealed class TestService : global::SSLClientService.SSLClientService
    {
        public void RunOnStart()
        {
            OnStart(new string[0]);
        }

        public void RunOnStop()
        {
            OnStop();
        }
    }

    /// <summary>
    /// Starts the service once, through OnStart, with the tests' config and an ini file; the
    /// ports it binds stay bound for the rest of the run.
    /// </summary>
    public sealed class RunningService
    {
        /// <summary>
        /// This is the library's folder, which is where ReadIniEntry looks, since it locates the
        /// ini through the executing assembly.
        /// </summary>
        public static readonly string Folder = Path.GetDirectoryName(typeof(Utilities).Assembly.Location);
        public readonly TestService Service;

        public RunningService()
        {
            // Deleting the old log leaves ReadLog with this run's lines only.
            File.Delete("SSLClientService.log");
            // The "[SSLClient]" line has no '=', so ReadIniEntry skips it; the handlers then get
            // DESK42 and GIDSQ7.
            File.WriteAllText(Path.Combine(Folder, "SSLClient.ini"), "[SSLClient]\r\nClientID=DESK42\r\nGidsQueueName=GIDSQ7\r\n");
            Service = new TestService();
            Service.RunOnStart();
        }

        public static string[] ReadLog(string name = "SSLClientService.log")
        {
            // FileShare.ReadWrite lets the log be read while the service still holds it open for
            // writing.
            using (StreamReader log = new StreamReader(new FileStream(name, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return log.ReadToEnd().Split('\n');
        }
    }

    /// <summary>
    /// xUnit builds one RunningService and shares it among all tests in the class, so the service
    /// starts once.
    /// </summary>
    public class ServiceTests : IClassFixture<RunningService>
    {
        readonly RunningService running;

        public ServiceTests(RunningService running)
        {
            this.running = running;
        }

        [Fact]
        public void StartsOkAfterEveryHandlerAndStops()
        {
            string[] log = RunningService.ReadLog();
            // FindIndex returns -1 when the line is missing; the check for a positive index also
            // requires at least one line before it.
            int started = Array.FindIndex(log, line => line.Contains("started OK"));
            Assert.True(started > 0, string.Join("\n", log));
            // IPCS, MQ, GIDS, TN3270, VS1, GVM and PM Browser
            Assert.Equal(7, log.Take(started).Count(line => line.Contains(" traffic handler on port ")));

            byte[] request = BootpTests.BootRequest("001122334455", 300);
            // While the service runs, its BOOTP port 15067 must answer.
            Assert.NotNull(BootpTests.Ask(15067, request, 5000));

            running.Service.RunOnStop();
            Assert.Contains(RunningService.ReadLog(), line => line.Contains("stopped OK"));
            // After OnStop, Ask waits 1000 ms and gets null, showing that the port was closed.
            Assert.Null(BootpTests.Ask(15067, request, 1000));
            // The other tests use the running service.
            running.Service.RunOnStart();
        }

        [Fact]
        public void StartsOkWithNoCustomSection()
        {
            // The tests' settings on other ports, with no CustomTCPConnectionSettings, in another domain.
            string config = File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            // \1 makes the closing tag match the opening one, Singleline lets .*? span lines, and
            // the lazy match stops at the first closing tag.
            config = Regex.Replace(config, "<(configSections|CustomTCPConnectionSettings)>.*?</\\1>", "", RegexOptions.Singleline);
            string path = Path.Combine(RunningService.Folder, "NoSection.config");
            File.Delete("NoSection.log");
            // Every "15" becomes "16", so port 15067 becomes 16067 and the second service binds no
            // port that the first one holds; the log goes to its own file.
            File.WriteAllText(path, config.Replace("15", "16").Replace("SSLClientService.log", "NoSection.log"));
            AppDomain.CreateDomain("NoSection", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = path }).DoCallBack(StartService);
            Assert.Contains(RunningService.ReadLog("NoSection.log"), line => line.Contains("started OK"));
        }

        static void StartService()
        {
            new TestService().RunOnStart();
        }

        [Fact]
        public void WakeupReachesGvmServerAfterClientID()
        {
            using (TlsServer gvm = new TlsServer(15025))
            {
                Utilities.GeneratePrinterWakeup("FAB111");
                // The tunnel writes the client ID line before any data, so DESK42 must come before
                // the printer name.
                Assert.Equal("DESK42", gvm.NextLine());
                Assert.Equal("FAB111", gvm.NextLine());
            }
        }

        [Fact]
        public void Vs1ReachesItsServerOnTheVs1Port()
        {
            using (TlsServer server = new TlsServer(15024))
            {
                // The server echoes the client ID line and then the client's line, so two lines
                // come back.
                Assert.Equal(new[] { "DESK42", "hello" }, LocalClient.Exchange(15024, "hello", 2));
            }
        }

        [Fact]
        public void IpcConnectionReachesItsEntrysServer()
        {
            using (TlsServer server = new TlsServer(15100))
            {
                // A LAN device reaches it on an address other than 127.0.0.1.
                Assert.Equal(new[] { "hello" }, LocalClient.Exchange(15200, "hello", 1, "127.0.0.3"));
                // Only one line comes back and the server gets no ID line, so the test expects
                // this handler to get no client ID.
                Assert.Equal("hello", server.NextLine());
            }
        }

        [Fact]
        public void CustomEntrySendsGidsQueueName()
        {
            using (TlsServer server = new TlsServer(15102))
            {
                // The queue name GIDSQ7 arrives where a client ID would, ahead of the client's
                // line.
                Assert.Equal(new[] { "GIDSQ7", "hello" }, LocalClient.Exchange(15101, "hello", 2));
            }
        }
    }
}
