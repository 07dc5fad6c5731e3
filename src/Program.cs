/*
 * Starts the updater window: it keeps a single running instance, requires administrator rights,
 * restarts the IncubatorFinder Windows service and then shows the main form modally. While the
 * form is open, a 1.5 s timer asks that service over local TCP for the list of detected
 * incubators. Connect reconciles the form's grid with that list, turning model codes into display
 * names and replacing LCD unit names with serial numbers fetched over HTTP. Logger appends
 * timestamped lines to a per-day log file, and CheckVersion compares the local version with a
 * number downloaded from the update server.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO.Ports;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Net;
using System.Threading;
using System.ServiceProcess;

namespace BioUpdate
{
    static class Program
    {
        /// <summary>
        /// The main form, created in Main; Connect reads and edits its grid on timer ticks.
        /// </summary>
        private static BioUpdateF nuevoBio;
        private static System.Windows.Forms.Timer refreshTimer;
        /// <summary>
        /// Three digits read as major plus two minor digits: Main shows "226" as 2.26, and
        /// CheckVersion rewrites this field in place.
        /// </summary>
        public static string BioUpdateVersion = "226";
        public static string ftpPath = "http://updates.example/Incubators/Experimental/";
        public static string logPath;
        static string incubatorsPath = "http://updates.example/Incubators/";
        /// <summary>
        /// When false, Main swaps ftpPath for the non-experimental base path.
        /// </summary>
        static bool isExperimental = false;
        static System.IO.FileStream logFile;

        public static string BioUpdateFolder;
        /// <summary>
        /// Created already owned: only the process that first creates this name gets ownership, so
        /// the zero-wait WaitOne in Main succeeds only there.
        /// </summary>
        static Mutex mutex = new Mutex(true, "{d2d94ef7-eada-4827-90bd-1a556ac3e583}");
        /// <summary>
        /// While true, Connect leaves the grid untouched.
        /// </summary>
        public static bool updating;
        /// <summary>
        /// When true, Connect skips adding LCD and FRT entries.
        /// </summary>
        public static bool filterLCD;
		/// <summary>
		/// Display names that Connect puts in place of the model codes the service reports.
		/// </summary>
		public const string miniProName = "PROx3";
		public const string miniBioName = "BIx3";
		public const string ic1020FRLCName = "BIx12";
        public const string nanoBioName = "BIx2";
        public const string nanoPROName = "PROx1";
        public const string ic1020FRLCDName = "BIx12-LCD";

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (!isExperimental) {
                ftpPath = incubatorsPath;
            }
            // The arguments are joined without separators and searched by substring, so "debug"
            // anywhere in any argument turns on debug mode.
            string s = string.Concat(args);
            filterLCD = false;
            BioUpdateFolder = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\TraceabilitySoftware";
            // One log file per day; slashes in the short date become dashes so it can appear in a
            // file name.
            logPath = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                + "\\TraceabilitySoftware\\Updater" + DateTime.Now.ToShortDateString().Replace('/', '-') + ".txt";

            // Creates the log file empty and closes it at once so later appends find it.
            if (!System.IO.File.Exists(logPath))
            {
                logFile = File.Create(logPath);
                logFile.Close();
            }
            if (mutex.WaitOne(TimeSpan.Zero, true))
            {
                if (IsAdministrator())
                {
                    // The service is restarted before the form exists; if that fails, the form
                    // never opens.
                    if (IniciarServicio())
                    {
                        updating = false;
                        Application.EnableVisualStyles();
                        Application.SetCompatibleTextRenderingDefault(false);
                        nuevoBio = new BioUpdateF();
                        Logger("\n ###########################################################################");
                        Logger("Servicio activado");
                        Logger("Incubator firmware Updater v" + BioUpdateVersion);
                        nuevoBio.Text = "Incubator Firmware Update Tool v" + BioUpdateVersion.Insert(1, ".");
                        nuevoBio.MakeThisOEM();
                        if (s.Contains("debug")) nuevoBio.startDebug(true);
                        if (s.Contains("develop")) nuevoBio.startDevelop(true);
                        if (s.Contains("lcd")) nuevoBio.startLCDpata(true);
                        if (s.Contains("testfr")) BioUpdateF.TestingFR = true;

                        
                        // Polls every 1500 ms on the UI thread; the timer is created after the
                        // form, so Connect always finds nuevoBio set.
                        refreshTimer = new System.Windows.Forms.Timer();
                        refreshTimer.Interval = 1500;
                        refreshTimer.Tick += new EventHandler(refreshTimer_Tick);
                        refreshTimer.Start();

                        // Blocks until the form closes, and only then is the mutex released.
                        nuevoBio.ShowDialog();

                        mutex.ReleaseMutex();
                    }
                    else {
                        Logger("Can't start service. Run as Administrator!");
                        System.Windows.Forms.MessageBox.Show("Can't start service. Run as Administrator!");
                    }
                }
                else {
                    Logger("Can't start service. Run as Administrator!");
                    System.Windows.Forms.MessageBox.Show("Can't start service. Run as Administrator!");
                }
            }
            else
            {
                System.Windows.Forms.MessageBox.Show("Application is already running.");
            }
        }

        public static Boolean IsAdministrator()
        {
            var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            var principal = new System.Security.Principal.WindowsPrincipal(identity);
            return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }

        public static bool IsProcessOpen(string name)
        {
            foreach (Process process in Process.GetProcesses())
            {
                // Substring match, so the name also matches any process whose name merely contains
                // it.
                if (process.ProcessName.Contains(name)) {
                    return true;
                }
            }
            return false;
        }

        public static void Logger(string message)
        {
            // The timestamp and the message are two separate appends; any I/O error is swallowed,
            // so logging never throws into the caller.
            try
            {                
                System.IO.File.AppendAllText(logPath, DateTime.Now.ToLocalTime().ToString() + "\t");                
                System.IO.File.AppendAllText(logPath, message + System.Environment.NewLine);
            }
            catch (Exception)
            {
                
            }
        }

        public static bool CheckVersion()
        {
            try {
                string currentVersion = "0";
                string fileDownload = "bioupdateV.dat";

                // Deletes a leftover copy so the read below sees only the fresh download.
                if (System.IO.File.Exists(System.IO.Path.GetTempPath() + fileDownload)) {
                    System.IO.File.Delete(System.IO.Path.GetTempPath() + fileDownload);
                }

                WebClient webClient = new WebClient();

                webClient.DownloadFile("http://updates.example/Incubators/bioupdate.dat", System.IO.Path.GetTempPath() + fileDownload);
   
                using (System.IO.Stream vereda = System.IO.File.Open(System.IO.Path.GetTempPath() +
                            fileDownload, System.IO.FileMode.Open))
                {
                    System.IO.StreamReader lector = new System.IO.StreamReader(vereda);
                    // Only the first line is used; an empty file yields null, whose Length throws
                    // into the catch, so the result is false.
                    currentVersion = lector.ReadLine();
                    lector.Dispose();
                    vereda.Close();
                }

                System.IO.File.Delete(System.IO.Path.GetTempPath() + fileDownload);

                // The server text is cut to four characters and its dot turned into a comma, so
                // "2.27" becomes "2,27".
                if (currentVersion.Length > 3) {
                    currentVersion = currentVersion.Substring(0, 4).Replace('.', ',');
                }
                // The local "226" becomes "2,26" by inserting a separator after the first digit;
                // the new length is 4, so later calls leave it unchanged.
                if (BioUpdateVersion.Length == 3) {
                    BioUpdateVersion = BioUpdateVersion.Insert(1, ".").Replace('.', ',');
                }
                float serverVersion = 0f;
                float localVersion = 0f;
                // Both strings are parsed under the current culture; a failed parse leaves 0, so
                // an unreadable server value never reports an update.
                float.TryParse(currentVersion, out serverVersion);
                float.TryParse(BioUpdateVersion, out localVersion);
                if (serverVersion > localVersion) {
                    return true;
                }

                return false;                
            }
            catch (Exception e) {
                Logger("Exception :" + e.Message);
                return false;
            }

        }

        private static void Connect(String serverIP, String message)
        {
            string data ="";
            String error = "";

            //We don't update the lists if we are updating!
            if (!updating)
            {
                TcpClient client = null;
                try {
                    Int32 port = 13013;
                    // Connects to port 13013 on the given host and sends the request text as
                    // ASCII.
                    client = new TcpClient(serverIP, port);
                    //Send
                    Byte[] data_bytes = System.Text.Encoding.ASCII.GetBytes(message);
                    NetworkStream stream = client.GetStream();
                    stream.Write(data_bytes, 0, (data_bytes.Length));
                    data_bytes = new Byte[256];
                    data = String.Empty;
                    int bytesRead;
                    // Reads until the server closes the connection, so the whole reply is gathered
                    // before parsing.
                    while ((bytesRead = stream.Read(data_bytes, 0, data_bytes.Length)) > 0)
                        data += System.Text.Encoding.ASCII.GetString(data_bytes, 0, bytesRead);
                    if (data != "NONE")
                    {
                        // Each line holds tab-separated fields, with field 2 carrying the address
                        // used for LCD lookups; the piece after the final newline is skipped by
                        // the Length - 1 bounds.
                        String[] incubators = data.Split('\n');
                        int j = 0;        
                        // The removal pass runs only when the server lists fewer entries than the
                        // grid shows. A row is kept if some listed entry, normalized as in the add
                        // pass, matches all three cells; otherwise it is removed.
                        if (incubators.Length-1 < nuevoBio.CountRows()) {    
                            foreach(DataGridViewRow row in nuevoBio.getAllRows()) {        
                                // The DFU counter restarts for every row, so listed DFU entries
                                // get the same suffixes as in the add pass: two "DFU" entries
                                // become "DFU0" and "DFU1".
                                j = 0;
                                // Set once this row matches a listed entry, or when an LCD lookup
                                // fails; rows where it stays false are deleted.
                                bool deleteRow = false;
                                for (int i2 = 0; i2 < incubators.Length - 1; i2++) {
                                    string[] incubatorsData = incubators[i2].Split('\x0009'); //9
                                    if (incubatorsData[0] == "IC1020FRLC") {
										incubatorsData[0] = ic1020FRLCName;
                                    }
                                    if (incubatorsData[0] == "ICminiBIO") {
										incubatorsData[0] = miniBioName;
                                    }
                                    if (incubatorsData[0] == "ICminiPRO") {
										incubatorsData[0] = miniProName;
                                    }
                                    if (incubatorsData[0] == "ICNanoBIO") {
                                        incubatorsData[0] = nanoBioName;
                                    }
                                    if (incubatorsData[2].Contains("DFU")) {
                                        incubatorsData[2] = incubatorsData[2] + j.ToString();
                                        j++;
                                    }
                                    // LCD entries with a real address are renamed to the serial
                                    // read from the device; an empty result ends the scan and
                                    // keeps the row.
                                    if (incubatorsData[0].Contains("LCD") && incubatorsData[2] != "0.0.0.0") {
                                        incubatorsData[0] = getLoteSerieLCD(incubatorsData[0], incubatorsData[2]);
                                        if (incubatorsData[0] == "") {
                                            deleteRow = true;
                                            break;
                                        }
                                    }
                                    incubatorsData[0] = incubatorsData[0].Replace("IC1020FRLCD", ic1020FRLCDName);
                                    
                                    if (row.Cells[0].Value.ToString() == incubatorsData[0] && row.Cells[1].Value.ToString()
                                        == incubatorsData[1] && row.Cells[2].Value.ToString() == incubatorsData[2]) {
                                        deleteRow = true;
                                        break;
                                    }
                                }
                                if (!deleteRow) {
                                    nuevoBio.DeleteRow(row);
                                }
                            }
                        }
                        // Add pass: restarts the DFU counter and normalizes each entry the same
                        // way before checking it against the grid.
                        j = 0;
                        for (int i = 0; i < incubators.Length - 1; i++) {
                            String[] incubatorsData = incubators[i].Split('\x0009'); //9
                            bool addRow = true;

                            if (incubatorsData[0] == "IC1020FRLC") {
								incubatorsData[0] = ic1020FRLCName;
                            }
                            if (incubatorsData[0] == "ICminiBIO") {
								incubatorsData[0] = miniBioName;
                            }
                            if (incubatorsData[0] == "ICminiPRO") {
								incubatorsData[0] = miniProName;
                            }
                            if (incubatorsData[0] == "ICNanoBIO") {
                                incubatorsData[0] = nanoBioName;
                            }
                            if (incubatorsData[2].Contains("DFU")) {
                                incubatorsData[2] = incubatorsData[2] + j.ToString();
                                j++;
                            }
                            // FRT entries are never added.
                            if (incubatorsData[0].Contains("FRT")) {
                                addRow = false;
                            }
                            // An LCD unit whose serial cannot be fetched is not added this round.
                            if (incubatorsData[0].Contains("LCD") && !incubatorsData[2].Contains("0.0.0")) {
                                incubatorsData[0] = getLoteSerieLCD(incubatorsData[0], incubatorsData[2]);
                                if (incubatorsData[0] == "") {
                                    addRow = false;
                                }
                            }
                            incubatorsData[0] = incubatorsData[0].Replace("IC1020FRLCD", ic1020FRLCDName);

                            if (addRow && !nuevoBio.Existe(incubatorsData[0], incubatorsData[1],incubatorsData[2])) {
                                // With filterLCD set, LCD and FRT entries are skipped.
                                if ( (incubatorsData[0].Contains("LCD") || incubatorsData[0].Contains("FRT"))&& filterLCD) {
                                    continue;
                                }
                                nuevoBio.AddIncubatorRow(incubatorsData[0], incubatorsData[1], incubatorsData[2]);
                            }
                        }
                    }
                    else {
                        nuevoBio.ClearTable();
                    }
                    stream.Close();
                    client.Close();
                }
                catch (ArgumentNullException e)
                {
                    error = "ArgumentNullException: ";
                    Logger(error + e.Message);
                }
                catch (SocketException e)
                {
                    error = ("There was a problem with the socket conection: " + e.Message);
                    Logger(error);
                }
                catch (Exception e) {
                    error = ("Algún error de algo: " + e.Message);
                    Logger(error);
                }
                finally {
                    // Closes the client even after an error.
                    if (client != null) client.Close();
                }
            }

        }

        private static void refreshTimer_Tick(Object Sender, EventArgs e)
        {
            // Stops the timer while working, because Connect can block on the network, so the 1500
            // ms interval counts from the end of each refresh.
            refreshTimer.Stop();
            ServiceController serviceController = new ServiceController("IncubatorFinder");

            // The service is queried only while it is running.
            if (serviceController.Status == ServiceControllerStatus.Running) {
                Connect("localhost", "Refresh");
            }
            serviceController.Close();
            refreshTimer.Start();
            refreshTimer.Enabled = true;
        }

        private static bool IniciarServicio()
        {
            String serviceName = "IncubatorFinder";

            ServiceController sc = new ServiceController(serviceName);

            try
            {
                // A running service is stopped first, with PararServicio waiting up to 5 s, so the
                // start below begins a fresh run.
                if (sc.Status == ServiceControllerStatus.Running)
                {
                    PararServicio();
                }
                Thread.Sleep(100);
                // A new controller is created so the status is read afresh after the stop.
                sc = new ServiceController(serviceName);
                if (sc.Status != ServiceControllerStatus.Running)
                {
                    // Start returns without waiting for the service to reach Running; success is
                    // reported as soon as the request is made.
                    sc.Start();
                    return true;
                }
            }
            catch (Exception x)
            {
                Logger("Exception: " + x.Message);
                return false;
            }
            // Reached when the service is already running again at the second check, which also
            // counts as success.
            return true;
        }

        private static void PararServicio()
        {
            ServiceController sc = new ServiceController("IncubatorFinder");

            int millisec = 5000;

            try
            {
                TimeSpan timeout = TimeSpan.FromMilliseconds(millisec);

                sc.Stop();
                // Waits up to 5000 ms for Stopped; a timeout or failure is logged and rethrown, so
                // IniciarServicio returns false.
                sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
            }
            catch (Exception)
            {
                Logger("There was a problem restarting the IncubatorFinder service.");
                throw;
            }
        }

        private static String getLoteSerieLCD(String viejo, String ipAddr) {
            try {
                string serialNumber = "";
                // Drops the last 17 characters of the address field and keeps the rest as the
                // host, so a 30-character field keeps its first 13; a field shorter than 17 throws
                // and yields "".
                ipAddr = ipAddr.Substring(0, ipAddr.Length - 17);
                // Fetches the device's description XML on port 49152 with a 2 s timeout.
                ipAddr = "http://" + ipAddr + ":49152/description.xml";
                WebRequest wrGETURL;
                wrGETURL = WebRequest.Create(ipAddr);
                wrGETURL.Timeout = 2000;
                using (WebResponse objResponse = wrGETURL.GetResponse())
                {
                    System.Xml.XmlReader xreader = System.Xml.XmlReader.Create(objResponse.GetResponseStream());
                    // Moves to the first serialNumber element, then onto its text node, whose
                    // Value is the serial.
                    xreader.ReadToFollowing("serialNumber");
                    xreader.Read();
                    serialNumber = xreader.Value;
                    xreader.Close();
                }
                return serialNumber;
            }
            catch (Exception) {
                // Any failure, timeouts included, returns "", which Connect treats as a reason to
                // skip the entry.
                return "";
            }
        }
    }
}
