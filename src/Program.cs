using System;
using System.Collections;
using System.IO;
using System.ServiceProcess;
using System.Diagnostics;
using GalileoSSLClientLibrary;
using System.Threading;
using System.Configuration;
using System.Globalization;

namespace SSLClientService
{
    // Main class
    internal static class Program
    {
        /// <summary>
        /// The main entry point for the service application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] servicesToRun = new ServiceBase[] 
            {
                new SSLClientService() //Create a new service 
            };
            // Run blocks until the service is stopped.
            ServiceBase.Run(servicesToRun);
        }
    }

    public class SSLClientService : System.ServiceProcess.ServiceBase
    {
        /// <summary>
        /// The switch and listeners for the "SSLClient" source come from the config file. The
        /// watcher changes the level at run time.
        /// </summary>
        static TraceSource traceSource = new TraceSource("SSLClient");
        
        // The real handlers for various traffic.
        TCPHandler<IPCProtocolHandler> ipcHandlerA;
        TCPHandler<IPCProtocolHandler> ipcHandlerG;
        /// <summary>
        /// The key is the listen port string from the config value, which stops a second handler
        /// being created on the same port.
        /// </summary>
        Hashtable ipcHandlers;
        UDPHandler<BOOTPProtocolHandler> bootpHandler;

        TCPHandler<RawTCPProtocolHandler> mqHandler;
        TCPHandler<RawTCPProtocolHandler> gidsHandler;
        TCPHandler<RawTCPProtocolHandler> tn3270Handler;
        TCPHandler<RawTCPProtocolHandler> VS1Handler;
        TCPHandler<RawTCPProtocolHandler> GVMHandler;    //gpm,gvm,gdm wakeups
        TCPHandler<RawTCPProtocolHandler> pmBrowserHandler;
        TCPHandler<RawTCPProtocolHandler>[] ukRailHandlers;
        TCPHandler<RawTCPProtocolHandler>[] genericHandlers;

        /// <summary>
        /// Null until the first override is applied, so any non-empty setting counts as a change
        /// the first time.
        /// </summary>
        static String strCurrentTraceLevel = null; // keep track of the current log level (by default = none)
        private System.ComponentModel.IContainer components;
        private FileSystemWatcher fileSystemWatcher;
        private System.Timers.Timer timerWakeupSender;

        /// <summary>
        /// Constructs the service components and the table of IPC traffic handlers.
        /// </summary>
        public SSLClientService()
        {
            InitializeComponent();
            // Created here so RefreshHandlers can add to it on start and on every config change.
            ipcHandlers = new Hashtable();
        }
        

        /// <summary>
        /// This gets executed when Windows starts the service.
        /// </summary>
        protected override void OnStart(String[] args)
        {
            // Any exception here is logged and the remaining steps are skipped, including starting
            // the wakeup timer. OnStart still returns normally, so Windows reports the service as
            // running.
            try
            {
                traceSource.TraceEvent(TraceEventType.Information, (int)LogEvent.EVT_STARTING_SERVICE, "Galileo SSL Tunnel Client Service is starting...");

                // 1. Setup config file watcher - for changes to the trace level.
                fileSystemWatcher.Path = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                // A service's current directory is not its install folder, so the watched path
                // comes from the assembly location.
                fileSystemWatcher.EnableRaisingEvents = true;
                fileSystemWatcher.NotifyFilter = NotifyFilters.LastWrite;

                // 2. Read the ini file to determine the clientID and refresh IPCS traffic handlers if necessary.
                String clientID = Utilities.FindDesktopClientID();
                // The watcher is already enabled, so a config save from here on also triggers
                // RefreshHandlers.
                RefreshHandlers();

                //3. Re-create the real traffic handlers, as the configuration may have changed.
                // 3.1 IPCs + Amadeus (UDP BootP traffic)
                String portStr = ConfigurationManager.AppSettings["Client IPCS Port"];
                if (portStr == null || portStr.Length == 0)
                    portStr = "5067";   // fall back, default IPCS port

                traceSource.TraceEvent(TraceEventType.Information, (int)LogEvent.EVT_STARTING_IPCS_HANDLER, "Starting IPCS traffic handler on port " + portStr);
                // Convert.ToUInt16 throws on non-numeric text or values above 65535. That aborts
                // the rest of OnStart through the outer catch.
                bootpHandler = new UDPHandler<BOOTPProtocolHandler>(traceSource, Convert.ToUInt16(portStr));


                // 3.2 MQ Server (TCP raw traffic)
                String serverStr = ConfigurationManager.AppSettings["MQ Server"];
                if (serverStr == null || serverStr.Length == 0)
                    serverStr = "203.0.113.41";    // fall back, default GDS mq

                portStr = ConfigurationManager.AppSettings["MQ Printing Port"];
                if (portStr == null || portStr.Length == 0)
                    portStr = "1414";   // fall back, default GDS mq port

                traceSource.TraceEvent(TraceEventType.Information, (int)LogEvent.EVT_STARTING_MQ_HANDLER, "Starting MQ Print traffic handler on port " + portStr);
                // The MQ handler listens locally on the same port number it connects to remotely.
                mqHandler = new TCPHandler<RawTCPProtocolHandler>(traceSource, Convert.ToUInt16(portStr), serverStr, Convert.ToUInt16(portStr), clientID, false);


                // 3.3 GIDS Server (TCP raw traffic), currently unused
                String queueName = Utilities.FindGidsQueueName();
                // GIDS is created only when a queue name is found, and it sends that queue name in
                // place of the client ID.
                if (queueName != null && queueName.Length > 0)
                {
                    // only create the handler if queue name available (run gidssetup.exe)

                    serverStr = ConfigurationManager.AppSettings["GIDS Server"];
                    if (serverStr == null || serverStr.Length == 0)
                        serverStr = "203.0.113.41";

                    portStr = ConfigurationManager.AppSettings["GIDS Port"];
                    if (portStr == null || portStr.Length == 0)
                        portStr = "1415";   // unused at GDS, but we need one

                    traceSource.TraceEvent(TraceEventType.Information, (int)LogEvent.EVT_STARTING_GIDS_HANDLER, "Starting GIDS traffic handler on port " + portStr);
                    gidsHandler = new TCPHandler<RawTCPProtocolHandler>(traceSource, Convert.ToUInt16(portStr), serverStr, Convert.ToUInt16(portStr), queueName, false);
                }

                // 3.4 TN3270 / MF ?? (TCP raw TN3270 emulation traffic)
                serverStr = ConfigurationManager.AppSettings["TN3270 Server"];
                if (serverStr == null || serverStr.Length == 0)
                    serverStr = "203.0.113.14";

                String tn3270PortStr = ConfigurationManager.AppSettings["TN3270 Port"];
                if (tn3270PortStr == null || tn3270PortStr.Length == 0)
                    tn3270PortStr = "5023";   // default port

                traceSource.TraceEvent(TraceEventType.Information, (int)LogEvent.EVT_STARTING_HANDLERS, "Starting TN3270 traffic handler on port " + tn3270PortStr);
                // The listen port and remote port are the same value.
                tn3270Handler = new TCPHandler<RawTCPProtocolHandler>(traceSource, Convert.ToUInt16(tn3270PortStr), serverStr, Convert.ToUInt16(tn3270PortStr), clientID, false);

                // 3.5 VS1 (TCP raw traffic)
                serverStr = ConfigurationManager.AppSettings["VS1 Server"];
                if (serverStr == null || serverStr.Length == 0)
                    serverStr = "203.0.113.23"; // default VS1 server ip

                portStr = ConfigurationManager.AppSettings["VS1 Port"];
                if (portStr == null || portStr.Length == 0)
                    portStr = "5024";   // default port

                traceSource.TraceEvent(TraceEventType.Information, (int)LogEvent.EVT_STARTING_HANDLERS, "Starting VS1 traffic handler on port " + portStr);
                VS1Handler = new TCPHandler<RawTCPProtocolHandler>(traceSource, Convert.ToUInt16(portStr), serverStr, Convert.ToUInt16(portStr), clientID, false);

                // 3.5 GVM (TCP raw traffic)
                serverStr = ConfigurationManager.AppSettings["GVM Server"];
                if (serverStr == null || serverStr.Length == 0)
                    serverStr = "203.0.113.166"; // default GVM server ip

                portStr = ConfigurationManager.AppSettings["GVM Port"];
                if (portStr == null || portStr.Length == 0)
                    portStr = "5025";   // default port

                traceSource.TraceEvent(TraceEventType.Information, (int)LogEvent.EVT_STARTING_HANDLERS, "Starting GVM traffic handler on port " + portStr);
                GVMHandler = new TCPHandler<RawTCPProtocolHandler>(traceSource, Convert.ToUInt16(portStr), serverStr, Convert.ToUInt16(portStr), clientID, false);

                // 3.6 PM Browser Access Protocol (TCP http)
                serverStr = ConfigurationManager.AppSettings["PM Browser Server"];
                if (serverStr == null || serverStr.Length == 0)
                    serverStr = "203.0.113.39";   // fall back, default PM printman server

                String serverPortStr = ConfigurationManager.AppSettings["PM Browser Server Port"];
                if (serverPortStr == null || serverPortStr.Length == 0)
                    serverPortStr = "80";

                String listenPortStr = ConfigurationManager.AppSettings["PM Browser Listen Port"];
                if (listenPortStr == null || listenPortStr.Length == 0)
                    listenPortStr = "8765";   // fall back, default port

                traceSource.TraceEvent(TraceEventType.Information, (int)LogEvent.EVT_STARTING_HANDLERS, "Starting PM Browser traffic handler on port " + listenPortStr);
                // The browser handler listens on one port and connects to a different server port.
                // It is the only raw handler here created with true as the last argument.
                pmBrowserHandler = new TCPHandler<RawTCPProtocolHandler>(traceSource, Convert.ToUInt16(listenPortStr), serverStr, Convert.ToUInt16(serverPortStr), clientID, true);

                // 3.7 UK Rail Applications
                String SupportUKRail = ConfigurationManager.AppSettings["Support UK Rail Applications"];
                // UK rail handlers are created when the current region is GB, or when the setting
                // equals "true" in any case. Otherwise ukRailHandlers stays null.
                if (RegionInfo.CurrentRegion.Name == "GB" || (!(String.IsNullOrEmpty(SupportUKRail)) && SupportUKRail.ToUpper() == "TRUE"))
                {
                    // The size must match the indices 0 to 16 filled below.
                    ukRailHandlers = new TCPHandler<RawTCPProtocolHandler>[17];

                    ukRailHandlers[0] = CreateTrafficHandler("Trainline1", 30004, "10.166.2.4", 80, clientID);
                    ukRailHandlers[1] = CreateTrafficHandler("Trainline2", 30001, "10.166.2.1", 443, clientID);
                    ukRailHandlers[2] = CreateTrafficHandler("Trainline3", 30002, "10.166.2.2", 443, clientID);

                    ukRailHandlers[3] = CreateTrafficHandler("Elgar1", 30011, "10.166.1.51", 80, clientID);
                    ukRailHandlers[4] = CreateTrafficHandler("Elgar2", 30012, "10.166.1.53", 80, clientID);
                    ukRailHandlers[5] = CreateTrafficHandler("Elgar3", 30013, "10.166.1.55", 80, clientID);
                    ukRailHandlers[6] = CreateTrafficHandler("Elgar4", 30014, "10.166.1.57", 80, clientID);

                    // Each local listen port must be distinct. These four reach remote port 5001
                    // on different hosts.
                    ukRailHandlers[7] = CreateTrafficHandler("Elgar5", 5001, "10.166.1.51", 5001, clientID);
                    ukRailHandlers[8] = CreateTrafficHandler("Elgar6", 5002, "10.166.1.55", 5001, clientID);
                    ukRailHandlers[9] = CreateTrafficHandler("Elgar7", 5003, "10.166.1.53", 5001, clientID);
                    ukRailHandlers[10] = CreateTrafficHandler("Elgar8", 5004, "10.166.1.57", 5001, clientID);

                    ukRailHandlers[11] = CreateTrafficHandler("Virgin1", 30021, "10.166.1.12", 23, clientID);
                    ukRailHandlers[12] = CreateTrafficHandler("Virgin2", 30022, "10.166.1.197", 23, clientID);
                    ukRailHandlers[13] = CreateTrafficHandler("Virgin3", 30023, "10.166.1.198", 23, clientID);
                    ukRailHandlers[14] = CreateTrafficHandler("Virgin4", 30024, "10.166.1.199", 23, clientID);
                    ukRailHandlers[15] = CreateTrafficHandler("Virgin5", 30025, "10.166.1.200", 23, clientID);

                    ukRailHandlers[16] = CreateTrafficHandler("eAgent1", 30026, "203.0.113.159", 80, clientID);
                }
                // 3.8 create generic sslclient tcp connection handlers if defined in config file.
                Hashtable settings = ConfigurationManager.GetSection("CustomTCPConnectionSettings") as Hashtable ?? new Hashtable();
                // The array is sized to every entry, but count advances only on success. For
                // example, three entries with one bad one fill slots 0 and 1 and leave slot 2
                // null. Hashtable enumeration does not follow file order.
                genericHandlers = new TCPHandler<RawTCPProtocolHandler>[settings.Count];
                int count = 0;
                char[] delims = { ',', ' ' };
                foreach (DictionaryEntry entry in settings)
                {
                    try
                    {
                        // Splitting on commas and spaces with empty entries removed turns "8080,
                        // host, 80, %CLIENTID%" into four tokens. Fewer than four tokens throws,
                        // and the catch below handles it; extra tokens are ignored.
                        string[] tokens = ((string)entry.Value).Split(delims, StringSplitOptions.RemoveEmptyEntries);
                        // tokens is [0]=listenPort, [1]=ServerIPAddress, [2]=ServerPort, [3]=strClientID
                        // strClientId will be a literal or can use a token such as %CLIENTID% which is resolved during this stage
                        string strClientIDEntry;
                        
                        // Placeholders are matched case-insensitively. Any other text is passed on
                        // literally as the client ID.
                        if (tokens[3] != null && tokens[3].ToUpper() == "%CLIENTID%") 
                            strClientIDEntry = clientID;
                        else if (tokens[3] != null && tokens[3].ToUpper() == "%GIDSQUEUENAME%") 
                            strClientIDEntry = Utilities.FindGidsQueueName();
                        else 
                            strClientIDEntry = tokens[3];
                     
                        genericHandlers[count] = new TCPHandler<RawTCPProtocolHandler>(traceSource, Int32.Parse(tokens[0]), tokens[1], Int32.Parse(tokens[2]), strClientIDEntry, false);
                        count++;
                    }
                    catch (Exception ex)
                    {
                        // A bad entry is logged and skipped, so the remaining custom entries are
                        // still created.
                        traceSource.TraceEvent(TraceEventType.Error, (int)LogEvent.EVT_GENERAL_ERROR, "Testbed Application Exception - " + ex.Message + "\r\n");
                    }
                }
                // 4. Setup GPM / GVM wakeup sender thread
                String wakeupInterval = ConfigurationManager.AppSettings["GPM Wakeup Interval"];
                if (wakeupInterval != null && wakeupInterval.Length > 0)
                {
                    // "90s" gives 90 × 1000 = 90000 ms, and "5" gives 5 × 60000 = 300000 ms.
                    // Non-numeric text, or a value of zero or less, throws when setting Interval,
                    // so the timer never starts.
                    if (wakeupInterval.ToUpper().EndsWith("S"))
                    {
                        // value is in seconds - unused at GDS, but useful for testing
                        wakeupInterval = wakeupInterval.TrimEnd(new char[] { 's', 'S' });   // strip the 's' from the trailing end
                        timerWakeupSender.Interval = Convert.ToInt32(wakeupInterval) * 1000; // backwards compatible format
                    }
                    else
                    {
                        // new format where value is in minutes (as per DSG paradigm)
                        timerWakeupSender.Interval = Convert.ToInt32(wakeupInterval) * 60000;
                    }
                }
                else
                {
                    // default wakeup time of 4 mins
                    timerWakeupSender.Interval = 240000;
                }
                
                // AutoReset keeps the timer firing every interval rather than once.
                timerWakeupSender.AutoReset = true;
                timerWakeupSender.Start();

                traceSource.TraceEvent(TraceEventType.Information, (int)LogEvent.EVT_STARTED_OK, "Galileo SSL Tunnel Client started OK.");
            }
            catch (Exception ex)
            {
                // This get swallowed by the Service Process (Why?), but let's log it anyway
                traceSource.TraceEvent(TraceEventType.Warning, (int)LogEvent.EVT_START_PROBLEM, "Exception during Service START: " + ex.Message);
            }
        }

        /// <summary>
        /// The handler is logged before it is created, so a constructor failure shows which one it
        /// was.
        /// </summary>
        private TCPHandler<RawTCPProtocolHandler> CreateTrafficHandler(string uniquename, ushort listenport, string serveraddr, ushort serverport, string clientID)
        {
                    traceSource.TraceEvent(TraceEventType.Information, (int)LogEvent.EVT_STARTING_HANDLERS, "Starting " + uniquename + " traffic handler on port " + listenport.ToString());
                    return new TCPHandler<RawTCPProtocolHandler>(traceSource, listenport, serveraddr, serverport, clientID, false);           
        }

        /// <summary>
        /// This gets executed when Windows stops the service.
        /// </summary>
        protected override void OnStop()
        {
            traceSource.TraceEvent(TraceEventType.Information, (int)LogEvent.EVT_STOPPING_SERVICE, "Galileo SSL Tunnel Client is stopping...");

            try
            {
                timerWakeupSender.Stop();
                fileSystemWatcher.EnableRaisingEvents = false;

                if (ipcHandlerA != null) ipcHandlerA.Close();
                foreach (TCPHandler<IPCProtocolHandler> ipcHandler in ipcHandlers.Values) ipcHandler.Close();
                // Cleared so that the next start creates them again.
                ipcHandlers.Clear();

                if (bootpHandler != null) bootpHandler.Close();

                ArrayList rawHandlers = new ArrayList { mqHandler, gidsHandler, tn3270Handler, VS1Handler, GVMHandler, pmBrowserHandler };
                if (ukRailHandlers != null) rawHandlers.AddRange(ukRailHandlers);
                if (genericHandlers != null) rawHandlers.AddRange(genericHandlers);
                foreach (TCPHandler<RawTCPProtocolHandler> handler in rawHandlers)
                    if (handler != null) handler.Close();

                // In .NET 3.5 the trace listeners are flushed and closed naturally when the program ends
                // This doesn't happen in .NET 2.0 (We use W2K3 w/ .NET 2.0 on the server side) so 
                // we need to close them ourselves here to ensure that we don't loose any traces due to
                // internal buffering.
                traceSource.Close();
            }
            catch (Exception ex)
            {
                // This get swallowed by the Service Process (Why?), but let's log it anyway
                traceSource.TraceEvent(TraceEventType.Warning, (int)LogEvent.EVT_STOP_PROBLEM, "Exception during Service STOP: " + ex.Message);
            }

            traceSource.TraceEvent(TraceEventType.Information, (int)LogEvent.EVT_STOPPED_OK, "Galileo SSL Tunnel Client is stopped OK.");
        }

        private void RefreshHandlers()
        {
            // Hash Table Key is the listen port.
            // We use this as a test as to whether or not an IPC
            // traffic handler already exists for any given port.

            foreach (String key in ConfigurationManager.AppSettings.AllKeys)
            {
                // Only keys starting with "00" whose value has exactly four comma-separated fields
                // create an IPC handler. The fourth field is the listen port, so "a,b,c,5100"
                // listens on 5100.
                if (key.StartsWith("00"))
                {
                    String[] appSettingsValues = ConfigurationManager.AppSettings[key].Split(',');
                    if (appSettingsValues.Length == 4)
                    {
                        String listenPort = appSettingsValues[3];

                        // This method only adds handlers. An entry removed from the file keeps its
                        // existing handler.
                        if (!(ipcHandlers.ContainsKey(listenPort)))
                        {
                            // The ipc handler does not already exist

                            try
                            {
                                // The handler is stored only after construction succeeds, so a
                                // port that failed is tried again on the next refresh.
                                ipcHandlers.Add(listenPort, new TCPHandler<IPCProtocolHandler>(traceSource, Convert.ToUInt16(listenPort), null, 0, null, true));
                            }
                            catch (Exception ex)
                            {
                                // Problem starting IPC handler, such as the port already in use.
                                traceSource.TraceEvent(TraceEventType.Error, (int)LogEvent.EVT_GENERAL_ERROR, "Exception starting IPC traffic handler on port " + listenPort + " - " + ex.Message);
                            }
                        }

                    }
                }
            }

           

         }

        // Event Logic - A watcher to the configuration settings for the client.
        // This is so that we can change the trace level without restarting the service.
        private void fileSystemWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            try
            {
                // One save can raise several Changed events. The comparison with
                // strCurrentTraceLevel below stops the same level from being reapplied and logged
                // each time.
                if (e.Name == "SSLClientService.exe.config" && e.ChangeType == WatcherChangeTypes.Changed)
                {
                    // ConfigurationManager caches sections, so without this refresh AppSettings
                    // would keep returning the values read at start.
                    ConfigurationManager.RefreshSection("appSettings");

                    String configTraceLevel = ConfigurationManager.AppSettings["Trace Level Override"];

                    if (configTraceLevel != null && configTraceLevel.Length > 0 && configTraceLevel != strCurrentTraceLevel)
                    {
                        // The match is case-insensitive. A value not listed leaves the switch
                        // level unchanged but is still stored and logged below.
                        switch (configTraceLevel.ToUpper())
                        {
                            case "CRITICAL":
                                traceSource.Switch.Level = SourceLevels.Critical;
                                break;
                            case "ERROR":
                                traceSource.Switch.Level = SourceLevels.Error;
                                break;
                            case "WARNING":
                                traceSource.Switch.Level = SourceLevels.Warning;
                                break;
                            case "INFORMATION":
                                traceSource.Switch.Level = SourceLevels.Information;
                                break;
                            case "VERBOSE":
                                traceSource.Switch.Level = SourceLevels.Verbose;
                                break;
                            case "ALL":
                                traceSource.Switch.Level = SourceLevels.All;
                                break;
                        }
                        strCurrentTraceLevel = configTraceLevel;
                        // Logged at Critical so the line passes any switch level except Off.
                        traceSource.TraceEvent(TraceEventType.Critical, (int)LogEvent.EVT_CONFIG_TRACE_LEVEL_CHANGE, "-------  Trace Level changed to \"" + configTraceLevel + "\".  --------");
                    }

                    // Also lets refresh the hander(s). (in case the IPCs traffic handlers have changed.)
                    RefreshHandlers();
                }
            }
            catch (Exception)
            {
                // ignore exceptions from config watcher
            } 
        }

        /// <summary>
        /// Elapsed is raised on a thread pool thread, not the service's main thread.
        /// </summary>
        private void timerWakeupSender_Tick(object sender, EventArgs e)
        {
            // Sends a GPM/GVM wakeup (SSL tunnel server handles it from here)
            Utilities.GeneratePrinterWakeup("FAB111");
            traceSource.TraceEvent(TraceEventType.Information, (int)LogEvent.EVT_GPM_WAKEUP_SENT, "GPM Wakeup sent.");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.fileSystemWatcher = new FileSystemWatcher();
            this.timerWakeupSender = new System.Timers.Timer();
            ((System.ComponentModel.ISupportInitialize)(this.fileSystemWatcher)).BeginInit();
            // 
            // fileSystemWatcher
            // 
            this.fileSystemWatcher.EnableRaisingEvents = true;
            this.fileSystemWatcher.Filter = "*.config";
            this.fileSystemWatcher.Changed += new FileSystemEventHandler(this.fileSystemWatcher_Changed);
            // 
            // timerWakeupSender
            // 
            this.timerWakeupSender.Interval = 240000;
            this.timerWakeupSender.Elapsed += new System.Timers.ElapsedEventHandler(this.timerWakeupSender_Tick);
            // 
            // SSLClientService
            // 
            this.ServiceName = "Service1";
            ((System.ComponentModel.ISupportInitialize)(this.fileSystemWatcher)).EndInit();
        }

    }
}
