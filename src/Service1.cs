/*
 * Runs as a Windows service that finds printers on the local network, reads SNMP data from them
 * and posts it to a portal over HTTP or HTTPS, while also keeping a separate updater service
 * current. OnStart launches three threads: the worker (mainThread, then init, checkLogin and
 * startScan), a watchdog that recreates the worker or updater thread once it has ended, and the
 * updater loop. The worker logs in, receives address ranges and timings from the server, then
 * starts one thread per address that pings it and, on a reply, examines it with lookupPrinter
 * before uploading through sendToDatabase or sendComputerToDatabase. Credentials, location, the
 * SSL flag and proxy settings come from one HKLM registry key and live in fields shared by all
 * these threads; the updater thread rereads and overwrites the proxy fields every round.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Threading;

using System.Net;
using System.Collections;
using System.Net.NetworkInformation;
using System.Reflection;
using System.IO;
using System.Text.RegularExpressions;
using System.Net.Configuration;
using System.Configuration;


namespace _velriLix
{
    public partial class Service1 : ServiceBase
    {
        /// <summary>
        /// Threads and settings are set up in OnStart, not here.
        /// </summary>
        public Service1()
        {
            // Sets ServiceName, the name this service is registered and controlled under.
            InitializeComponent();
        }

        /// <summary>
        /// First three octets of the host's last IPv4 address with a trailing dot, e.g.
        /// "192.168.1."; sent to the server as the ip field in checkLogin.
        /// </summary>
        private string finalIP;
        private string username;
        private string password;
        /// <summary>
        /// Server-assigned ID from the first field of the login reply; "0" means rejected, and the
        /// value is sent with every upload.
        /// </summary>
        private string userID;
        private string auditUsername;
        private string auditPassword;
        /// <summary>
        /// Address ranges from the login reply, one "start,end" pair per element; startScan never
        /// scans the last element.
        /// </summary>
        private string[] ipData;
        /// <summary>
        /// Index of the range startScan is currently working on.
        /// </summary>
        private int currIPrng;
        private Thread workerThread;
        private Thread checkerThread;
        private Thread checkUpdaterThread;
        /// <summary>
        /// Client version sent with the login and with every upload.
        /// </summary>
        private string version = "0.1.0.2";
        /// <summary>
        /// Offset from the range's start address for the next address to ping.
        /// </summary>
        private int currIPCnt = 0;
        /// <summary>
        /// Last index startScan visits in ipData.
        /// </summary>
        private int totIPrng = 0;
        /// <summary>
        /// The host's own IPv4 address, passed to CPCA together with each printer address.
        /// </summary>
        private string ourCurrentIP;
        private string ourLocation;
        private string proxyAddress;
        private string proxyPort;
        private string proxyType;
        private string proxyUsername;
        private string proxyPassword;
        private string thisComputerHostName;
        /// <summary>
        /// List of all local IPv4 addresses, each followed by ":::", built in mainThread and sent
        /// as ipData at login.
        /// </summary>
        private string initIPDat = "";
        /// <summary>
        /// Receives each printer address found in a normal scan; many ping threads add to it at
        /// once.
        /// </summary>
        private ArrayList printersFoundDat;
        /// <summary>
        /// "1" selects https for the login and upload URLs; any other value uses http.
        /// </summary>
        private string useSSL = "0";
        /// <summary>
        /// Shared by checkLogin and both upload methods, each of which sets it just before creating
        /// its request.
        /// </summary>
        private string uri = "";
        /// <summary>
        /// Pause in ms at the end of each updater round, after the fixed 10 s pause at its start.
        /// </summary>
        private int checkForUpdatesTimer = 60000;
        /// <summary>
        /// Pause in ms after a whole pass over all ranges; replaced by the login reply's third
        /// field.
        /// </summary>
        private int timeBetweenScans = 480000;
        /// <summary>
        /// Ping timeout in ms, replaced by the login reply.
        /// </summary>
        private int pingTimeout = 500;
        /// <summary>
        /// How many consecutive failed requests the full MIB walk tolerates before it stops.
        /// </summary>
        private int snmpRetries = 10;
        /// <summary>
        /// Timeout in ms for every SNMP request made through the socket in lookupPrinter.
        /// </summary>
        private int snmpTimeout = 500;
        /// <summary>
        /// OIDs separated by '&gt;' that are read from each printer when the full walk is off.
        /// </summary>
        private string snmpScanData;
        /// <summary>
        /// In-memory list of "[[[ip::::name]]]" tokens for audited computers; the whole list is
        /// also copied into the registry value fullAuditData.
        /// </summary>
        private string fullAuditData;
        /// <summary>
        /// "1" turns on the audit of non-printer hosts in lookupPrinter.
        /// </summary>
        private string auditLevel = "0";
        /// <summary>
        /// "1" makes lookupPrinter walk the whole tree under 1.3 instead of reading snmpScanData.
        /// </summary>
        private string downloadFullMibs;


        /// <summary>
        /// Edits the executable's config file, then starts the three threads and returns, leaving
        /// the work to them. Failures in either part are swallowed, so OnStart itself never throws
        /// and the service still reports as started.
        /// </summary>
        protected override void OnStart(string[] args)
        {

            // turn off safety checks to stop valid URL's being seen as "potentially dangerous"
            try
            {
                // Opens the config file of this executable; config.Save writes the changes back to
                // that file, so this step needs write access to it.
                System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                SettingsSection section = (SettingsSection)config.GetSection("system.net/settings");

                // Set the property
                section.HttpWebRequest.UseUnsafeHeaderParsing = true;
                // -1 removes the limit on the length of error responses, response headers and
                // unauthorized uploads.
                section.HttpWebRequest.MaximumErrorResponseLength = -1;
                section.HttpWebRequest.MaximumResponseHeadersLength = -1;
                section.HttpWebRequest.MaximumUnauthorizedUploadLength = -1;

                // Any failure here, such as having no write access, is ignored and the threads are
                // still started.
                config.Save();
            }
            catch (Exception e) { }




            //service control
            try
            {

                // Wrapped with ArrayList.Synchronized because the ping threads call Add
                // concurrently.
                printersFoundDat = ArrayList.Synchronized(new ArrayList());
                // Create and start a worker thread. 
                ThreadStart job = new ThreadStart(mainThread);
                workerThread = new Thread(job);
                workerThread.Start();
                workerThread.Name = "WorkerThread";

                //watchdog thread
                ThreadStart job1 = new ThreadStart(checkThread);
                // The watchdog reads workerThread and checkUpdaterThread; it sleeps 30 s before
                // its first check, by which time checkUpdaterThread has been assigned below.
                checkerThread = new Thread(job1);
                checkerThread.Name = "CheckerThread";
                checkerThread.Start();


                //update thread
                ThreadStart job2 = new ThreadStart(checkUpdaterVer);
                checkUpdaterThread = new Thread(job2);
                checkUpdaterThread.Name = "UpdaterThread";
                checkUpdaterThread.Start();


            }
            catch (Exception e)
            {

            }
        }

        /// <summary>
        /// Endless loop: each round waits 10 s, reloads the proxy settings, asks the server for the
        /// current updater version and, if it differs from the registry's updaterVersion, stops the
        /// updater service, downloads its executable next to this one and starts it again. Any
        /// exception inside the round is swallowed and the loop goes on. Each round ends by
        /// starting the updater service if it is not running, then sleeping checkForUpdatesTimer
        /// ms.
        /// </summary>
        protected void checkUpdaterVer()
        {
            while (true)
            {
                //10 second start timer for updater checker thread
                System.Threading.Thread.Sleep(10000);
                // A new controller for the updater service is made each round.
                ServiceController thisService = new ServiceController("3DPVUPSVC");
                //get updater version from the server

                try
                {
                    // Opened writable because updaterVersion is written back after a successful
                    // update; if the key is missing this returns null and the first GetValue
                    // throws, which the round's catch swallows.
                    Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\valraTor", true);
                    string thisUpdaterVer = "";
                    // A missing value leaves thisUpdaterVer empty, which differs from any version
                    // text the server returns, so an update runs.
                    if (key.GetValue("updaterVersion") != null)
                    {
                        thisUpdaterVer = key.GetValue("updaterVersion").ToString();
                    }

                    if (key.GetValue("proxyType") != null)
                    {
                        proxyType = key.GetValue("proxyType").ToString();
                    }
                    else
                    {
                        // "999" marks a missing proxyType and is handled like "2" below.
                        proxyType = "999";
                    }

                    // Types "0" and "1" blank the manual proxy fields; "1" later uses the system
                    // proxy, while "0" assigns no proxy and leaves the request's default in place.
                    if (proxyType == "0")
                    {
                        proxyAddress = "";
                        proxyPort = "";
                        proxyUsername = "";
                        proxyPassword = "";
                    }
                    if (proxyType == "1")
                    {
                        proxyAddress = "";
                        proxyPort = "";
                        proxyUsername = "";
                        proxyPassword = "";
                    }
                    if (proxyType == "2" || proxyType == "999")
                    {
                        // The manual proxy is read only when the address, username and password
                        // values all exist.
                        if (key.GetValue("proxyAddress") != null && key.GetValue("proxyUsername") != null && key.GetValue("proxyPassword") != null)
                        {
                            // An address of one character or less is ignored, leaving the field as
                            // it was.
                            if (key.GetValue("proxyAddress").ToString().Length > 1)
                            {
                                proxyAddress = key.GetValue("proxyAddress").ToString();
                            }
                            if (key.GetValue("proxyPort") != null)
                            {
                                if (key.GetValue("proxyPort").ToString().Length > 1)
                                {
                                    proxyAddress = "http://" + proxyAddress + ":" + key.GetValue("proxyPort").ToString();
                                }

                            }
                            // Credentials are taken only when both are longer than one character.
                            if (key.GetValue("proxyUsername").ToString().Length > 1 && key.GetValue("proxyPassword").ToString().Length > 1)
                            {
                                proxyUsername = key.GetValue("proxyUsername").ToString();
                                proxyPassword = key.GetValue("proxyPassword").ToString();
                            }
                        }
                    }

                    // grab updaterVersion
                    Byte[] readBuff = new Byte[8192];
                    System.Net.HttpWebRequest theHTTPRequest = null;
                    // The random rnd value makes each request URL differ.
                    String uri = "https://portal.vendor.example/3dpvserver/checkUpdateVer.asp?rnd=" + (new Random().Next().ToString());
                    theHTTPRequest = (HttpWebRequest)WebRequest.Create(uri);

                    // The body is empty; the whole reply body is taken as the latest version
                    // string.
                    theHTTPRequest.Method = "POST";
                    if (proxyAddress != null && (proxyType == "2" || proxyType == "999"))
                    {
                        WebProxy myProxy = new WebProxy();
                        // new Uri needs an absolute address; one that does not parse throws, and
                        // the catch at the end of the round skips the rest of it.
                        Uri newUri = new Uri(proxyAddress);
                        myProxy.Address = newUri;
                        if (proxyUsername != null && proxyPassword != null)
                        {
                            myProxy.Credentials = null;
                            myProxy.Credentials = new NetworkCredential(proxyUsername, proxyPassword);
                        }
                        theHTTPRequest.Proxy = myProxy;
                    }

                    if (proxyType == "1")
                    {
                        // Uses the system proxy settings with the service account's default
                        // credentials.
                        IWebProxy theProxy = WebRequest.GetSystemWebProxy();
                        theProxy.Credentials = CredentialCache.DefaultCredentials;
                        theHTTPRequest.Proxy = theProxy;
                    }
                    theHTTPRequest.KeepAlive = false;
                    String thePostData = "";
                    var encoding = new ASCIIEncoding();
                    byte[] data = encoding.GetBytes(thePostData);

                    theHTTPRequest.ContentType = "application/x-www-form-urlencoded";
                    theHTTPRequest.ContentLength = data.Length;
                    // write the data
                    Stream newStream = theHTTPRequest.GetRequestStream();
                    newStream.Write(data, 0, data.Length);
                    newStream.Close();
                    newStream = null;


                    // An HTTP error status throws a WebException here, which the round's catch
                    // swallows.
                    System.Net.HttpWebResponse theHTTPResponse = (HttpWebResponse)theHTTPRequest.GetResponse();
                    Stream theResponseStream = theHTTPResponse.GetResponseStream();


                    // Starts null rather than empty: an empty body leaves latestVer null, which
                    // differs from any stored version, so the update branch runs.
                    string returnHTTPText = null;
                    int count = 0;

                    // Reads in blocks of up to 8 KB until Read returns 0, decoding each block as
                    // ASCII on its own.
                    do
                    {
                        // fill the buffer with data
                        count = theResponseStream.Read(readBuff, 0, readBuff.Length);

                        // make sure we read some data
                        if (count != 0)
                        {
                            // translate from bytes to ASCII text
                            returnHTTPText = returnHTTPText + System.Text.Encoding.ASCII.GetString(readBuff, 0, count);
                        }
                    }
                    while (count > 0);
                    theResponseStream.Close();
                    theResponseStream = null;
                    string latestVer = returnHTTPText;

                    // Refresh makes the Status reads below reflect the service's current state
                    // instead of a cached one.
                    thisService.Refresh();



                    // Any difference counts, not only a newer number, so a server version lower
                    // than the stored one is installed as well.
                    if (thisUpdaterVer != latestVer)
                    {
                        int doUpdate = 1;
                        //stop service
                        if (thisService.Status == ServiceControllerStatus.Running)
                        {
                            try
                            {
                                thisService.Stop();
                                // WaitForStatus throws if the service is not Stopped within 120 s;
                                // that, or a failing Stop, sets doUpdate to 0 and the update waits
                                // for a later round.
                                thisService.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMilliseconds(120000));
                                // A further fixed 120 s pause follows once the stop is confirmed.
                                System.Threading.Thread.Sleep(120000);
                            }
                            catch (Exception e)
                            {
                                doUpdate = 0;
                            }
                        }

                        // Also reached when the updater was not running, in which case no stop is
                        // attempted.
                        if (doUpdate == 1)
                        {
                            //grab the updater service from the server
                            string remoteSyncService = "https://portal.vendor.example/3dpvserver/client/3dpvupsvc.rar";
                            // Target is 3dpvupsvc.exe in the directory holding this service's own
                            // module; DownloadFile overwrites an existing file there.
                            string localSyncService = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName) + "/3dpvupsvc.exe";
                            WebClient Client = new WebClient();

                            if (proxyAddress != null && (proxyType == "2" || proxyType == "999"))
                            {
                                WebProxy myProxy = new WebProxy();
                                Uri newUri = new Uri(proxyAddress);
                                myProxy.Address = newUri;
                                if (proxyUsername != null && proxyPassword != null)
                                {
                                    myProxy.Credentials = null;
                                    myProxy.Credentials = new NetworkCredential(proxyUsername, proxyPassword);
                                }
                                Client.Proxy = myProxy;
                            }

                            if (proxyType == "1")
                            {
                                IWebProxy theProxy = WebRequest.GetSystemWebProxy();
                                theProxy.Credentials = CredentialCache.DefaultCredentials;
                                Client.Proxy = theProxy;
                            }
                            // A failed download or a failed start leaves updaterVersion unchanged,
                            // so the next round tries again.
                            int updateFailed = 0;
                            try
                            {
                                Client.DownloadFile(remoteSyncService, localSyncService);
                            }
                            catch (Exception e)
                            {
                                updateFailed = 1;
                            }


                            //start service
                            try
                            {
                                // Started even after a failed download, so the updater keeps
                                // running with its old file.
                                thisService.Start();
                            }
                            catch (Exception e)
                            {
                                updateFailed = 1;
                            }

                            if (updateFailed == 0)
                            {
                                // Recorded only after both the download and the start succeeded.
                                key.SetValue("updaterVersion", latestVer);
                            }

                        }

                    }

                }
                catch (Exception e)
                {

                }

                //if server is stopped - start it
                if (thisService.Status != ServiceControllerStatus.Running)
                {
                    try
                    {
                        // Start failures are ignored here and tried again in the next round.
                        thisService.Start();
                    }
                    catch (Exception e)
                    {

                    }
                }


                // Do nothing for checkForUpdatesTimer milliseconds.
                System.Threading.Thread.Sleep(checkForUpdatesTimer);

            }
        }

        /// <summary>
        /// Watchdog: every 30 s it recreates the worker or updater thread if that thread is neither
        /// Running nor WaitSleepJoin, which covers a thread that has returned or ended. mainThread
        /// returns when the login fails or init throws, so this is also what repeats the login
        /// about every 30 s. Nothing watches this thread itself.
        /// </summary>
        protected void checkThread()
        {
            while (true)
            {
                //sleep for 30 seconds
                System.Threading.Thread.Sleep(30000);

                try
                {
                    //check worker thread
                    if (workerThread.ThreadState != System.Threading.ThreadState.Running && workerThread.ThreadState != System.Threading.ThreadState.WaitSleepJoin)
                    {
                        //restart worker thread
                        try
                        {
                            // A new Thread object is needed because a thread that has finished
                            // cannot be started again.
                            ThreadStart job = new ThreadStart(mainThread);
                            workerThread = new Thread(job);
                            workerThread.Name = "WorkerThread";
                            workerThread.Start();
                        }
                        catch (Exception e)
                        {
                            // Restart failures are only traced; the check runs again 30 s later.
                            System.Diagnostics.Trace.WriteLine("Restart Worker Thread error: " + e.ToString());
                        }
                    }

                    //check updater thread
                    if (checkUpdaterThread.ThreadState != System.Threading.ThreadState.Running && checkUpdaterThread.ThreadState != System.Threading.ThreadState.WaitSleepJoin)
                    {
                        //restart updater thread
                        try
                        {
                            // The updater loop never returns on its own, so reaching this means
                            // its thread has ended or been aborted.
                            ThreadStart job = new ThreadStart(checkUpdaterVer);
                            checkUpdaterThread = new Thread(job);
                            checkUpdaterThread.Name = "UpdaterThread";
                            checkUpdaterThread.Start();
                        }
                        catch (Exception e)
                        {
                            System.Diagnostics.Trace.WriteLine("Restart Updater Thread error: " + e.ToString());
                        }
                    }

                }
                catch (Exception e)
                {

                }
                //and restart
            }

        }

        /// <summary>
        /// Collects the local IPv4 addresses, derives finalIP and ourCurrentIP, then runs init.
        /// init only returns when the login fails or scanning fails twice; the thread then ends and
        /// the watchdog starts a new one within about 30 s.
        /// </summary>
        protected void mainThread()
        {
            string serverIP = "";
            thisComputerHostName = System.Net.Dns.GetHostName();

            IPHostEntry IPHost = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
            foreach (IPAddress addr in IPHost.AddressList)
            {
                //detect IPV4 Address
                if (addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    serverIP = addr.ToString();
                    initIPDat = initIPDat + serverIP + ":::";
                }
            }


            string[] theParts = serverIP.Split('.');
            finalIP = theParts[0] + "." + theParts[1] + "." + theParts[2] + ".";
            ourCurrentIP = serverIP;
            try
            {
                init();
            }
            catch (Exception e)
            {
            }
        }


        /// <summary>
        /// Loads settings from the registry key, logs in with checkLogin and, on success, runs
        /// startScan, which loops for as long as it does not throw. Returning from here ends the
        /// worker thread, and the watchdog restarts it, rerunning this whole sequence.
        /// </summary>
        private void init()
        {
            //get registry username password and location
            Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\valraTor");
            if (key == null)
            {
                // Creates the key when it is missing, so a new machine starts with no stored
                // values instead of no key.
                key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("Software\\valraTor");
            }

            if (key == null)
            {
                username = "";
                password = "";
                ourLocation = "";
                proxyType = "999";
                proxyAddress = null;
                proxyPort = null;
                proxyUsername = null;
                proxyPassword = null;
                useSSL = "0";
                auditUsername = null;
                auditPassword = null;
            }
            else
            {
                if (key.GetValue("Username") != null && key.GetValue("Password") != null)
                {
                    username = key.GetValue("Username").ToString();
                    // Password is stored as DPAPI-protected bytes for the local machine scope and
                    // decoded as UTF-8 after Unprotect; a value that is not binary makes the cast
                    // throw, which leaves init.
                    password = Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect((byte[])key.GetValue("Password"), null, System.Security.Cryptography.DataProtectionScope.LocalMachine));
                }

                // Both audit values must exist; they are handed to localDeviceQuery when
                // auditLevel is "1".
                if (key.GetValue("auditUsername") != null && key.GetValue("auditPassword") != null)
                {
                    auditUsername = key.GetValue("auditUsername").ToString();
                    auditPassword = key.GetValue("auditPassword").ToString();
                }

                if (key.GetValue("Location") != null)
                {
                    ourLocation = key.GetValue("Location").ToString();
                }

                if (key.GetValue("useSSL") != null)
                {
                    useSSL = key.GetValue("useSSL").ToString();
                }
                else
                {
                    useSSL = "0";
                }
                if (key.GetValue("proxyType") != null)
                {
                    proxyType = key.GetValue("proxyType").ToString();
                }
                else
                {
                    proxyType = "999";
                }

                if (proxyType == "0")
                {
                    proxyAddress = "";
                    proxyPort = "";
                    proxyUsername = "";
                    proxyPassword = "";
                }
                if (proxyType == "1")
                {
                    proxyAddress = "";
                    proxyPort = "";
                    proxyUsername = "";
                    proxyPassword = "";
                }
                if (proxyType == "2" || proxyType == "999")
                {
                    if (key.GetValue("proxyAddress") != null && key.GetValue("proxyUsername") != null && key.GetValue("proxyPassword") != null)
                    {
                        if (key.GetValue("proxyAddress").ToString().Length > 1)
                        {
                            proxyAddress = key.GetValue("proxyAddress").ToString();
                        }
                        if (key.GetValue("proxyPort") != null)
                        {
                            if (key.GetValue("proxyPort").ToString().Length > 1)
                            {
                                // Unlike the updater loop, the URL is built from the registry
                                // address directly rather than from the field.
                                proxyAddress = "http://" + key.GetValue("proxyAddress").ToString() + ":"+key.GetValue("proxyPort").ToString();
                            }

                        }
                        if (key.GetValue("proxyUsername").ToString().Length > 1 && key.GetValue("proxyPassword").ToString().Length > 1)
                        {
                            proxyUsername = key.GetValue("proxyUsername").ToString();
                            proxyPassword = key.GetValue("proxyPassword").ToString();
                        }
                    }
                }
            }
            key.Close();
            key = null;
            int loginTest = 0;

            try
            {
                loginTest = checkLogin();
            }
            catch (Exception e)
            {
                EventLog.WriteEntry("Error! No internet connection:: " + e.ToString(), System.Diagnostics.EventLogEntryType.Warning);
            }

            // 0 means the server accepted the login and has filled ipData and the scan settings.
            if (loginTest == 0)
            {
                try
                {
                    // startScan does not return normally; it can only leave through an exception.
                    startScan();
                }
                catch (Exception e) when (!(e is ThreadAbortException))
                {
                    // One retry for any exception except a thread abort, so OnStop's Abort does
                    // not start a new scan; a second failure leaves init and ends the worker
                    // thread.
                    startScan();
                }
            }
            else
            {
                EventLog.WriteEntry("Error! Incorrect login details or other problem", System.Diagnostics.EventLogEntryType.Warning);
            }
        }



        /// <summary>
        /// Posts identity and local address data to the account page and parses the reply, split on
        /// '|', into userID, ipData and the scan settings. Returns 0 when the reply has at least
        /// nine fields and a userID other than "0", else 1; network errors and non-numeric timing
        /// fields throw to the caller. Called once by init at start and again by startScan after
        /// every pass, which lets the server change ranges and timings between passes.
        /// </summary>
        private int checkLogin()
        {
            Byte[] readBuff = new Byte[8192];



            String returnHTTPText;
            string[] returnElements = null;
            System.Net.HttpWebRequest theHTTPRequest = null;
            string thePostData;
            // useSSL "1" selects https; the random rnd value makes each URL differ.
            if (useSSL == "1")
            {
                uri = "https://portal.vendor.example/3dpvserver/account.asp?rnd=" + (new Random().Next().ToString());
            }
            else
            {
                uri = "http://portal.vendor.example/3dpvserver/account.asp?rnd=" + (new Random().Next().ToString());
            }
            theHTTPRequest = (HttpWebRequest)WebRequest.Create(uri);

            // Proxy types "2" and "999" use proxyAddress as built in init; it must parse as an
            // absolute URI.
            if (proxyAddress != null && (proxyType == "2" || proxyType == "999"))
            {
                WebProxy myProxy = new WebProxy();
                Uri newUri = new Uri(proxyAddress);
                myProxy.Address = newUri;
                if (proxyUsername != null && proxyPassword != null)
                {
                    myProxy.Credentials = null;
                    myProxy.Credentials = new NetworkCredential(proxyUsername, proxyPassword);
                }
                theHTTPRequest.KeepAlive = false;
                theHTTPRequest.Proxy = myProxy;
            }

            if (proxyType == "1")
            {
                IWebProxy theProxy = WebRequest.GetSystemWebProxy();
                theProxy.Credentials = CredentialCache.DefaultCredentials;
                theHTTPRequest.Proxy = theProxy;
            }
            theHTTPRequest.KeepAlive = false;
            theHTTPRequest.Method = "POST";



            // Form fields are un, ip (finalIP), version, ipData (initIPDat), location and
            // hostName; each value is URL-encoded, and a null value adds nothing after its '='.
            thePostData = "un=" + WebUtility.UrlEncode(username) + "&ip=" + WebUtility.UrlEncode(finalIP) + "&version=" + WebUtility.UrlEncode(version) + "&ipData=" + WebUtility.UrlEncode(initIPDat) + "&location=" + WebUtility.UrlEncode(ourLocation) + "&hostName=" + WebUtility.UrlEncode(thisComputerHostName);
            // URL-encoded form data is plain ASCII, so ASCIIEncoding loses nothing.
            var encoding = new ASCIIEncoding();
            byte[] data = encoding.GetBytes(thePostData);

            theHTTPRequest.ContentType = "application/x-www-form-urlencoded";
            // ContentLength must be set before GetRequestStream and must equal the number of bytes
            // written.
            theHTTPRequest.ContentLength = data.Length;
            // write the data
            Stream newStream = theHTTPRequest.GetRequestStream();
            newStream.Write(data, 0, data.Length);
            newStream.Close();
            newStream = null;
            data = null;


            // An HTTP error status throws a WebException out of checkLogin.
            System.Net.HttpWebResponse theHTTPResponse = (HttpWebResponse)theHTTPRequest.GetResponse();
            Stream theResponseStream = theHTTPResponse.GetResponseStream();


            returnHTTPText = "";
            int count = 0;

            do
            {
                // fill the buffer with data
                count = theResponseStream.Read(readBuff, 0, readBuff.Length);

                // make sure we read some data
                if (count != 0)
                {
                    // translate from bytes to ASCII text
                    returnHTTPText = returnHTTPText + System.Text.Encoding.ASCII.GetString(readBuff, 0, count);
                }
            }
            while (count > 0);
            theResponseStream.Close();
            theResponseStream = null;


            //parse the response to see the user exists
            userID = "0";
            // userID was just reset to "0", so a short or malformed reply ends as a rejection.
            int retVal = 0;
            if (returnHTTPText.Length > 2)
            {
                //      0|0~0~0~0~0~0|300|500|5|500|5.3.6.1.2.1.1.1>5.3.6.1.2.1.1.18>5.3.6.1.2.1.1.20>5.3.6.1.2.1.1.21>5.3.6.1.2.1.1.6>5.3.6.1.2.1.1.7|0|0
                returnElements = returnHTTPText.Split('|');
                // Fields: 0 userID, 1 ranges separated by '~', 2 timeBetweenScans, 3 pingTimeout,
                // 4 snmpRetries, 5 snmpTimeout, 6 snmpScanData, 7 downloadFullMibs, 8 auditLevel;
                // any fields after the ninth are ignored.
                if (returnElements.Length >= 9)
                {
                    userID = returnElements[0];
                    ipData = returnElements[1].Split('~');
                    // Convert.ToInt32 throws on a non-numeric field, leaving checkLogin after
                    // userID and ipData have already been replaced.
                    timeBetweenScans = Convert.ToInt32(returnElements[2]);
                    pingTimeout = Convert.ToInt32(returnElements[3]);
                    snmpRetries = Convert.ToInt32(returnElements[4]);
                    snmpTimeout = Convert.ToInt32(returnElements[5]);
                    snmpScanData = returnElements[6];
                    downloadFullMibs = returnElements[7];
                    auditLevel = returnElements[8];

                }
                else
                {
                    retVal = 1;
                }

            }
            else
            {
                retVal = 1;
            }

            returnHTTPText = null;
            returnElements = null;

            // Example: a nine-field reply starting "0|" still gives 1 because userID is "0", while
            // a nine-field reply starting "42|" gives 0.
            if ((userID == "0" && retVal == 0) || retVal == 1)
            {
                retVal = 1;
            }
            else
            {
                retVal = 0;
            }


            return retVal;
        }

        /// <summary>
        /// Endless loop over the ranges in ipData: for each "start,end" pair it starts one ping
        /// thread per address without waiting for them, pauses 30 s, then moves to the next range.
        /// After a full pass it sleeps timeBetweenScans and calls checkLogin to refresh the ranges
        /// and settings. That call's result is not checked, and an exception from it leaves
        /// startScan.
        /// </summary>
        private void startScan()
        {
            while (true)
            {

                //loop through the ip ranges

                currIPrng = 0;
                // The last index is Length - 2, so the final element is skipped; e.g. "a,b~c,d~"
                // splits into three elements and only indices 0 and 1 are scanned.
                totIPrng = ipData.Length - 2;

                while (currIPrng <= totIPrng)
                {
                    try
                    {
                        string theIP = ipData[currIPrng].Split(',')[0];
                        string[] startIPDat = theIP.Split('.');
                        // A range without a comma throws here; the catch skips it, but the 30 s
                        // pause still follows.
                        string endIP = ipData[currIPrng].Split(',')[1];
                        currIPCnt = 0;



                        string loopIP = "";

                        // Addresses are made within the start's subnet only, so a range whose end
                        // lies elsewhere or is written otherwise stops at .255.
                        while (loopIP != endIP && Convert.ToInt32(startIPDat[3]) + currIPCnt <= 255)
                        {
                            loopIP = startIPDat[0] + "." + startIPDat[1] + "." + startIPDat[2] + "." + (Convert.ToInt32(startIPDat[3]) + currIPCnt);
                            // Threads are never joined; only the 30 s pause below spaces the
                            // ranges, so slow lookups from one range can overlap with the next.
                            Thread pingThread = new Thread(new ParameterizedThreadStart(pingHost));
                            pingThread.Start(loopIP);
                            currIPCnt++;
                        }
                    }
                    catch (Exception e)
                    {
                    }
                    // 30 s pause after every range, including one that failed to parse.
                    System.Threading.Thread.Sleep(30000);
                    currIPrng++;
                }


                // timeBetweenScans is in ms, as set by the login reply.
                System.Threading.Thread.Sleep(timeBetweenScans);

                // Refreshes userID, ipData and the timings before the next pass begins.
                checkLogin();

                //loop for ever
            }



        }

        /// <summary>
        /// Entry point of each per-address thread: pings with pingTimeout ms and, on an echo reply,
        /// runs lookupPrinter as a normal scan (scanType 0). Every exception is caught, because an
        /// exception that escapes a thread started this way would end the whole service process.
        /// </summary>
        private void pingHost(Object options)
        {

            string theIP = options.ToString();

            try
            {
                Ping pingSender = new Ping();

                PingReply reply = pingSender.Send(theIP, pingTimeout);
                // The Ping is disposed right after Send; only the reply is used afterwards.
                pingSender.Dispose();
                pingSender = null;
                if (reply.Status == IPStatus.Success)
                {
                    try
                    {
                        lookupPrinter(theIP, 0);
                    }
                    catch (Exception e)
                    {

                    }
                }
                reply = null;

            }
            catch (Exception e)
            {

            }
        }

        /// <summary>
        /// Examines a host that answered over SNMP with community "public". A printer, judged by
        /// hrDeviceType, has its description, a MAC address and either the listed OIDs or a full
        /// walk read and sent with sendToDatabase. With auditLevel "1", a non-printer is instead
        /// named through localDeviceQuery and reported once with sendComputerToDatabase. scanType 0
        /// is the normal scan; any other value skips both printersFoundDat and the audit.
        /// </summary>
        private void lookupPrinter(string theIP, int scanType)
        {


            string returnedHostName = "";
            int isPrinter = 0;
            string mac = "";
            string deviceType = "";
            string extraData="";

            SNMPSocket socket = new SNMPSocket();
            // Every SNMP request below goes through this one socket and its timeout.
            socket.SocketTimeout = snmpTimeout;
            SNMPPacket packet;

            try
            {
                packet = new SNMPPacket();
                packet.PacketType = SnmpType.GetRequestPDU;
                packet.Community = "public";
                //1.3.6.1.2.1.25.3.2.1.2.1 hrDeviceType
                packet.ObjectID = "1.3.6.1.2.1.25.3.2.1.2.1";
                // If the host does not answer, the exception leaves deviceType empty and the host
                // is treated as not a printer.
                packet = socket.Send(theIP, packet);
                deviceType = Convert.ToString(packet.Value);
                packet = null;
            }
            catch (Exception e)
            {

            }



            // Either spelling of the printer device type is accepted.
            if (deviceType == "host.hrDevice.hrDeviceTypes.hrDevicePrinter" || deviceType == "1.3.6.1.2.1.25.3.1.5")
            {
                isPrinter = 1;
                if (scanType == 0)
                {
                    try
                    {
                        // The list is shared by all ping threads, which is why it was created
                        // synchronized.
                        printersFoundDat.Add(theIP);
                    }
                    catch (Exception e)
                    {

                    }
                }
            }
            else
            {
                
                //if it's not a printer and it's a deep audit scan
                if (scanType==0 && auditLevel=="1"){
                    try
                    {
                        //name the host by reverse DNS

                        localDeviceQuery theQuery = new localDeviceQuery();
                        theQuery.username = auditUsername;
                        theQuery.password = auditPassword;
                        string theNameData = theQuery.getLocalDevice(theIP);
                        theQuery = null;
                        
                        if (theNameData.IndexOf("[ERROR]") >= 0)
                        { 
                        
                        }

                        // Only a reply containing "[OK]" is used; its second part when split on
                        // "::::" is taken as the host name.
                        if (theNameData.IndexOf("[OK]") >= 0)
                        {
                            // Example: a reply "[OK]::::PC-17" gives theNameParts[1] = "PC-17".
                            string[] theNameParts=System.Text.RegularExpressions.Regex.Split(theNameData, "::::");
                           
                            //don't duplicate; one ping thread at a time, so no host is lost
                            lock (this)
                            try
                            {
                                if (fullAuditData == null)
                                {
                                    fullAuditData = "";
                                }
                                {
                                    // The token "[[[ip::::name]]]" is the duplicate key, so a host
                                    // whose name changes gets a second token.
                                    if (fullAuditData.IndexOf("[[[" + theIP + "::::" + theNameParts[1] + "]]]") < 0)
                                    {
                                        fullAuditData = fullAuditData + "[[[" + theIP + "::::" + theNameParts[1] + "]]]";
                                        //write to db
                                        try
                                        {
                                            Microsoft.Win32.RegistryKey key2 = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\valraTor", true);
                                            // The whole accumulated list is written each time, so
                                            // the registry value grows with every new host.
                                            key2.SetValue("fullAuditData", fullAuditData);
                                            key2.Close();
                                            // Runs inside the lock, so uploads of audited hosts
                                            // happen one at a time; the token is already recorded,
                                            // so a failed upload is not repeated in later passes.
                                            sendComputerToDatabase(theIP, theNameParts[1]);
                                        }
                                        catch(Exception e){

                                        }
                                    }
                                }
                            
                            }
                            catch(Exception e){
                                
                            }

                            


                            
                        }
                    }
                    catch (Exception e)
                    {

                    }

                }


            }

            if (isPrinter == 1)
            {
                int giveUp = 0;
                //get computer name -
                try
                {
                    packet = new SNMPPacket();
                    packet.PacketType = SnmpType.GetRequestPDU;
                    packet.Community = "public";
                    packet.ObjectID = "1.3.6.1.2.1.25.3.2.1.3.1";
                    packet = socket.Send(theIP, packet);
                    // hrDeviceDescr of device 1, with spaces turned into '|'; if this request
                    // fails, the printer is dropped without sending anything.
                    returnedHostName = packet.Value.ToString().Replace(' ', '|');
                    packet = null;
                }
                catch (Exception e)
                {
                    giveUp = 1;
                }
                if (giveUp == 0)
                {
                    // Tries ifPhysAddress of interfaces 1 to 4 and stops at the first non-empty
                    // value; a printer with no MAC at those indexes is dropped.
                    int i = 1;
                    do
                    {
                        if (mac == "")
                        {
                            try
                            {
                                packet = new SNMPPacket();
                                packet.PacketType = SnmpType.GetRequestPDU;
                                packet.Community = "public";
                                packet.ObjectID = "1.3.6.1.2.1.2.2.1.6." + i;
                                packet = socket.Send(theIP, packet);
                                mac = Convert.ToString(packet.Value);
                                packet = null;
                            }
                            catch (Exception e)
                            {
                            }
                        }
                        i++;
                    }
                    while (mac == "" && i < 5);

                    //if no mac address -- exit
                    if (mac == "")
                    {
                        giveUp = 1;
                    }
                }


                if (giveUp == 0)
                {

                    if (downloadFullMibs!="1")
                    {
                        //if we downloadFullMibs =="0" then use snmpScanData                    
                        string theValue = "";
                        int queryFailed = 0;
                        // Example: "1.3.6.1.2.1.1.5>1.3.6.1.2.1.1.6" gives two GET requests; each
                        // success adds "oid::::::value;;;;;;" to extraData.
                        string[] theOIDs = snmpScanData.Split('>');
                        int totOIDCnt = theOIDs.Length;

                        for (int i = 0; i < totOIDCnt; i++)
                        {

                            queryFailed = 0;
                            try
                            {
                                packet = new SNMPPacket();
                                packet.PacketType = SnmpType.GetRequestPDU;
                                packet.Community = "public";
                                packet.ObjectID = theOIDs[i];
                                packet = socket.Send(theIP, packet);
                                // Spaces become '|' here and CleanString then turns control
                                // characters into spaces, so "Lab Printer" followed by a newline
                                // is stored as "Lab|Printer ".
                                theValue = Convert.ToString(packet.Value).Replace(' ', '|');
                                packet = null;
                            }
                            catch(Exception e)
                            {
                                System.Diagnostics.Trace.WriteLine("OOPS " + i + "/" + totOIDCnt + "/" + e.ToString());
                                // A failed OID is skipped and the remaining ones are still read.
                                queryFailed = 1;
                            }


                            if (queryFailed == 0)
                            {
                                try
                                {
                                    extraData = extraData + theOIDs[i] + "::::::" + CleanString(theValue) + ";;;;;;";
                                }
                                catch (Exception e)
                                {
                                    System.Diagnostics.Trace.WriteLine("OOPS2"+e.ToString());
                                }
                            }

                            theValue = null;
                        }
                    }
                    else
                    {
                        //if downloadFullMibs =="1" then walk the full mib
                        string prevObject = "1.3";
                        // GetNext walk starting at 1.3: each reply's OID becomes the next request,
                        // and values are collected until the agent returns an OID outside 1.3,
                        // returns the same OID again, or fails more than snmpRetries times in a
                        // row.
                        string rootObject = "1.3";
                        string theValue = "";
                        int failedTries = 0;
                        int queryFailed = 0;

                        //get root object 1.3 and this is the end value

                        while (true)
                        {
                            theValue = "";
                            queryFailed = 0;
                            string lastObject = prevObject;
                            try
                            {
                                //walk the mib - so we're traversing blind 1.3.6.1.2... 1.3.6.1.2.1... ... and so on until no response      
                                try
                                {
                                    packet = new SNMPPacket();
                                    packet.PacketType = SnmpType.GetNextRequestPDU;
                                    packet.Community = "public";
                                    packet.ObjectID = prevObject;
                                    packet = socket.Send(theIP, packet);
                                    theValue = Convert.ToString(packet.Value).Replace(' ', '|');
                                    // A failed request leaves prevObject unchanged, so the same
                                    // step is asked again.
                                    prevObject = packet.ObjectID;
                                    packet = null;

                                }
                                catch
                                {
                                    queryFailed = 1;
                                    // failedTries counts consecutive failures and is reset on
                                    // success; with snmpRetries 10, the 11th failure in a row ends
                                    // the walk and keeps what was collected.
                                    if (failedTries >= snmpRetries)
                                    {
                                        //finished: send what was collected
                                        break;
                                    }
                                    else
                                    {
                                        failedTries++;
                                    }
                                }


                                if (queryFailed == 0)
                                {
                                    failedTries = 0;
                                    // Getting the same OID back would repeat that step forever, so
                                    // the walk stops.
                                    if (lastObject == prevObject)
                                    {
                                        break;
                                    }

                                    // An OID that no longer starts with the root prefix ends the
                                    // walk.
                                    if (!prevObject.StartsWith(rootObject))
                                    {
                                        break;
                                    }

                                    try
                                    {
                                        extraData = extraData + prevObject + "::::::" + CleanString(theValue) + ";;;;;;";
                                    }
                                    catch (Exception e)
                                    {
                                        
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                throw;
                            }
                            theValue = null;
                        }
                    }




                    // More than five characters means at least one entry was collected, since even
                    // an empty entry adds twelve separator characters.
                    if (extraData.Length > 5)
                    {
                        // The dashed line separates the SNMP entries from the CPCA text appended
                        // after it.
                        extraData = extraData + "----------------------!!----------------------";
                        CPCA thecpca = new CPCA();
                        thecpca.packetTimeout = snmpTimeout;
                        // An exception from CPCA is not caught here; it ends this lookup in
                        // pingHost's handler, so nothing is sent for this printer.
                        string theCPCAVals = thecpca.getCPCA(ourCurrentIP, theIP);
                        thecpca = null;
                        // CPCA text of five characters or fewer is left out.
                        if (theCPCAVals.Length>5){
                            extraData = extraData + theCPCAVals;
                        }

                        try
                        { 
                            //post the stuff to the database            
                            sendToDatabase(returnedHostName, theIP, extraData, mac);
                        }
                        catch (Exception e)
                        {                     
                        }

                        
                    }

                    socket = null;
                    packet = null;
                    extraData = null;
                }


            }



        }


        /// <summary>
        /// Replaces each control character with a space, keeping the length the same; null and
        /// empty strings are returned as they are. Example: "a", a tab, then "b" becomes "a b".
        /// </summary>
        public static string CleanString(string s)
        {
            if (s != null && s.Length > 0)
            {
                StringBuilder sb = new StringBuilder(s.Length);
                foreach (char c in s)
                {
                    sb.Append(char.IsControl(c) ? ' ' : c);
                }
                s = sb.ToString();
                sb = null;
            }
            return s;
        }


        /// <summary>
        /// Posts an audited computer's address and name with location, userID and version to the
        /// add-computer page. The reply is closed unread and every exception is swallowed, so the
        /// caller never learns whether the upload worked.
        /// </summary>
        private void sendComputerToDatabase(string theIP, string theHostName)
        {
            try
            {
                System.Net.HttpWebRequest theHTTPRequest = null;
                string thePostData;
                if (useSSL == "1")
                {
                    uri = "https://portal.vendor.example/3dpvserver/addComputer.asp";
                }
                else
                {
                    uri = "http://portal.vendor.example/3dpvserver/addComputer.asp";
                }
                theHTTPRequest = (HttpWebRequest)WebRequest.Create(uri);

                if (proxyAddress != null && (proxyType == "2" || proxyType == "999"))
                {
                    WebProxy myProxy = new WebProxy();
                    Uri newUri = new Uri(proxyAddress);
                    myProxy.Address = newUri;
                    if (proxyUsername != null && proxyPassword != null)
                    {
                        myProxy.Credentials = null;
                        myProxy.Credentials = new NetworkCredential(proxyUsername, proxyPassword);
                    }
                    theHTTPRequest.KeepAlive = false;
                    theHTTPRequest.Proxy = myProxy;
                }

                if (proxyType == "1")
                {
                    IWebProxy theProxy = WebRequest.GetSystemWebProxy();
                    theProxy.Credentials = CredentialCache.DefaultCredentials;
                    theHTTPRequest.Proxy = theProxy;
                }
                theHTTPRequest.KeepAlive = false;
                theHTTPRequest.Method = "POST";

                // Form fields are theIP, theHostName, location, userID and version, each
                // URL-encoded.
                thePostData = "theIP=" + WebUtility.UrlEncode(theIP) + "&theHostName=" + WebUtility.UrlEncode(theHostName) + "&location=" + WebUtility.UrlEncode(ourLocation) + "&userID=" + WebUtility.UrlEncode(userID) + "&version=" + WebUtility.UrlEncode(version);
                var encoding = new ASCIIEncoding();
                byte[] data = encoding.GetBytes(thePostData);

                theHTTPRequest.ContentType = "application/x-www-form-urlencoded";
                theHTTPRequest.ContentLength = data.Length;
                // write the data
                Stream newStream = theHTTPRequest.GetRequestStream();
                newStream.Write(data, 0, data.Length);
                newStream.Close();
                newStream = null;


                System.Net.HttpWebResponse theHTTPResponse = (HttpWebResponse)theHTTPRequest.GetResponse();
                Stream theResponseStream = theHTTPResponse.GetResponseStream();
                theResponseStream.Close();
                theResponseStream = null;
                encoding = null;
                thePostData = null;
                theHTTPRequest = null;
                data = null;
            }
            catch (Exception e)
            {
            }
        }


        /// <summary>
        /// Posts one printer's MAC, description, location, address, userID and version together
        /// with its collected data, split by BreakItUp into numbered theData fields. Single and
        /// double quotes are removed from the data first. The response is closed unread and every
        /// exception is swallowed, so a failed upload is dropped until the printer is read again on
        /// the next pass.
        /// </summary>
        private void sendToDatabase(string thisName, string thisIP, string theData, string thisMac)
        {

            theData = theData.Replace("'", "");
            theData = theData.Replace("\"", "");

            try
            {
                System.Net.HttpWebRequest theHTTPRequest = null;
                string thePostData;
                if (useSSL == "1")
                {
                    uri = "https://portal.vendor.example/3dpvserver/addData.asp";
                }
                else
                {
                    uri = "http://portal.vendor.example/3dpvserver/addData.asp";
                }
                theHTTPRequest = (HttpWebRequest)WebRequest.Create(uri);

                if (proxyAddress != null && (proxyType == "2" || proxyType == "999"))
                {
                    WebProxy myProxy = new WebProxy();
                    Uri newUri = new Uri(proxyAddress);
                    myProxy.Address = newUri;
                    if (proxyUsername != null && proxyPassword != null)
                    {
                        myProxy.Credentials = null;
                        myProxy.Credentials = new NetworkCredential(proxyUsername, proxyPassword);
                    }
                    theHTTPRequest.KeepAlive = false;
                    theHTTPRequest.Proxy = myProxy;
                }

                if (proxyType == "1")
                {
                    IWebProxy theProxy = WebRequest.GetSystemWebProxy();
                    theProxy.Credentials = CredentialCache.DefaultCredentials;
                    theHTTPRequest.Proxy = theProxy;
                }
                theHTTPRequest.KeepAlive = false;
                theHTTPRequest.Method = "POST";

                // Each chunk is encoded after splitting, so no %XX escape is cut between two
                // fields.
                string splitUpData = BreakItUp(theData);
                // splitUpData begins with '&', so it joins the other fields directly.
                thePostData = "theMac=" + WebUtility.UrlEncode(thisMac) + "&theName=" + WebUtility.UrlEncode(thisName) + "&location=" + WebUtility.UrlEncode(ourLocation) + "&thisIP=" + WebUtility.UrlEncode(thisIP) + "&userID=" + WebUtility.UrlEncode(userID) + "&version=" + WebUtility.UrlEncode(version) + splitUpData;
                var encoding = new ASCIIEncoding();
                byte[] data = encoding.GetBytes(thePostData);

                theHTTPRequest.ContentType = "application/x-www-form-urlencoded";
                theHTTPRequest.ContentLength = data.Length;
                // write the data
                Stream newStream = theHTTPRequest.GetRequestStream();
                newStream.Write(data, 0, data.Length);
                newStream.Close();
                splitUpData = null;
                newStream = null;


                System.Net.HttpWebResponse theHTTPResponse = (HttpWebResponse)theHTTPRequest.GetResponse();
                Stream theResponseStream = theHTTPResponse.GetResponseStream();
                theResponseStream.Close();
                theResponseStream = null;
                encoding = null;
                thePostData = null;
                theHTTPRequest = null;
                data = null;
            }
            catch (Exception e)
            {
            }
            thisName = null;
            thisIP = null;
            theData = null;
            thisMac = null;

        }

        /// <summary>
        /// Cuts the raw text into pieces of at most 300 characters and URL-encodes each piece into
        /// its own numbered field. Example: 650 characters give theData0 (0–299), theData1
        /// (300–599) and theData2 (600–649); 300 or fewer give only theData0, and an empty string
        /// gives "&amp;theData0=".
        /// </summary>
        private string BreakItUp(string data)
        {
            string retVal = "";
            int maxCntr = 300;
            int cntrPointer = 0;
            if (data.Length > maxCntr)
            {
                retVal = retVal + "&theData" + cntrPointer + "=" + WebUtility.UrlEncode(data.Substring(0, maxCntr));
                cntrPointer++;
                data = data.Substring(maxCntr);

                while (data.Length > 0)
                {
                    if (data.Length < maxCntr)
                    {
                        // Shrinks only for the last, shorter piece, which then empties data and
                        // ends the loop.
                        maxCntr = data.Length;
                    }
                    retVal = retVal + "&theData" + cntrPointer + "=" + WebUtility.UrlEncode(data.Substring(0, maxCntr));
                    data = data.Substring(maxCntr);
                    cntrPointer++;
                }

            }
            else
            {
                retVal = retVal + "&theData" + cntrPointer + "=" + WebUtility.UrlEncode(data);
            }
            data = null;

            return retVal;
        }

        /// <summary>
        /// Aborts the watchdog first so it cannot recreate the worker or updater threads while they
        /// are being aborted, then aborts those two. Ping threads that are already running are not
        /// aborted here.
        /// </summary>
        protected override void OnStop()
        {

            // Shut down the worker thread. 
            checkerThread.Abort();
            workerThread.Abort();
            checkUpdaterThread.Abort();

            // Indicate that the service has stopped. 
            EventLog.WriteEntry("STOPPED WELROVEX Service ", System.Diagnostics.EventLogEntryType.Information);
        }
    }
}
