/*
 * Serves string commands from an Arma server through Invoke, whose first character picks an
 * action; most replies are built by ArmaResponse as a one-character status code followed by text.
 * The static constructor runs once at load. It picks a reachable remote base URL, refreshes the
 * ban list, may fetch an updater DLL, schedules a delayed exit check on the license reply, and
 * starts timers that flush queued log lines and prune finished web jobs. Init must run first,
 * because IgnoreCalls blocks every other command until Init clears it. Web responses are fetched
 * in the background into WebRequests and read back in pages of up to 1024 characters, while log
 * lines and ban entries are written to files.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Timers;

namespace BravoZa
{
    /// <summary>
    /// Builds reply strings whose first character encodes the outcome and whose remainder carries
    /// the payload.
    /// </summary>
    public class ArmaResponse
    {
        /// <summary>
        /// The numeric values are sent as raw character codes by ToString, so changing them changes
        /// what the caller receives.
        /// </summary>
        public enum ResponseType {
            Success = 1,
            Wait = 2,
            Error = 15
        }

        /// <summary>
        /// Also appends the message to the default log file before building the reply, so every
        /// error reply leaves a log line.
        /// </summary>
        public static string Error(string message = "") {
            Client.fn_logwriter(message);
            return new ArmaResponse {Type = ResponseType.Error, Content = message}.ToString();
        }

        public static string Success(string message = "") {
            return new ArmaResponse {Type = ResponseType.Success, Content = message}.ToString();
        }

        public static string Wait(string message = "") {
            return new ArmaResponse {Type = ResponseType.Wait, Content = message}.ToString();
        }

        /// <summary>
        /// A private constructor keeps callers on the three factory methods, so Type is always set.
        /// </summary>
        private ArmaResponse() { }

        public ResponseType Type { get; set; }
        public string Content { get; set; }

        public override string ToString()
        {
            // Casts the enum value to a char, so Success("ok") becomes the character with code 1
            // followed by "ok", and an Error reply starts with the character with code 15.
            return string.Format("{0}{1}", (char)Type, Content);
        }
    }

    public class Client
	{
        /// <summary>
        /// Base URL for every remote endpoint; the startup probe replaces it with the fallback host
        /// when the first host cannot be reached on port 80.
        /// </summary>
        public static string valdeRiaURL = "http://logs.example/";

        /// <summary>
        /// Directory of the host executable; ban.txt and ban.log live here, not beside this
        /// assembly.
        /// </summary>
        private static string ProcessPath = Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
        /// <summary>
        /// Directory of this assembly; the general logs and the updater DLL are placed here, and an
        /// empty value falls back to the working directory in IsInsideBasePath.
        /// </summary>
        private static readonly string BasePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
        /// <summary>
        /// Set by Init from fixed positions in its argument and sent as headers to the start and
        /// remote-log endpoints.
        /// </summary>
        private static string customerID = "";
        private static string productLicense = "";
        private static string serverName = "";
        /// <summary>
        /// Raw reply from the license start request; Init branches on it and Start reads it again
        /// five minutes after load.
        /// </summary>
        private static string startResponse = "";
        /// <summary>
        /// Background web jobs keyed by number; filled by DoWebRequest, read by WebRequestResponse
        /// and pruned by CleanWebRequests.
        /// </summary>
        private static readonly ConcurrentDictionary<int, WebRequest> WebRequests = new ConcurrentDictionary<int, WebRequest>();
        private static int _jobPointer = 0;
        /// <summary>
        /// Maximum number of characters handed back per WebRequestResponse call.
        /// </summary>
        private const int PacketSize = 1024;
        private static bool ConsoleLoaded = false;
        private static bool DownloadingFile = false;
        /// <summary>
        /// Cache of per-ID lookups; an empty string means the lookup is pending or found nothing,
        /// otherwise it holds a formatted array string.
        /// </summary>
        private static ConcurrentDictionary<string, string> BEBansArray = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Starts true so that only command "1" (Init) is served until Init clears it.
        /// </summary>
        private static bool IgnoreCalls = true;
        /// <summary>
        /// Queue of "name|entry" lines shared between Invoke threads and the flush timer; every
        /// access locks the list itself.
        /// </summary>
        private static readonly List<string> logsToWrite = new List<string>();
        private static string localBansFile = Path.Combine(ProcessPath, "ban.txt");

        [DllImport("kernel32", EntryPoint = "AllocConsole")]
        private static extern bool AllocConsole();

        /// <summary>
        /// Opens a console window on the first call only, prints a warning header once, then the
        /// given line.
        /// </summary>
        private static void WriteToConsole(string logentry)
        {
            if (!ConsoleLoaded)
            {
                AllocConsole();
                ConsoleLoaded = true;
                Console.WriteLine("Do not close this window or Arma server will be closed too!");
                Console.WriteLine("");
            }
            Console.WriteLine(logentry);
        }

        static Client()
        {
            // Forces TLS 1.2 for the web clients used below.
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
	    Console.WriteLine("Init DLL");

            // Ends the process at load if the command line contains -debugcallextension in any
            // letter case.
            if (GetCommandLine().ToLower().Contains("debugcallextension")) {
                fn_logwriter("-debugcallextension is a not allowed startparameter");
                Environment.Exit(-1);
                System.Diagnostics.Process.GetCurrentProcess().Kill();
            }

			// Runs in the background so loading is not delayed: a TCP connect to the first host
			// decides the base URL, and only afterwards are the ban list refreshed and the updater
			// fetched, so both use the chosen URL.
			Task.Factory.StartNew(() =>
			{
				try
				{
                    var tcpClient = new System.Net.Sockets.TcpClient();
					tcpClient.Connect(Dns.GetHostAddresses("logs.example")[0], 80);
				}
				catch
				{
                    valdeRiaURL = "http://logs1.example/";
				}
                Bans.UpdateBanList();
                DownloadUpdater();
			});

            // Start sleeps for five minutes, so it runs on its own task.
            Task.Factory.StartNew(() => { Start(); });

            // Every 15 seconds removes finished web jobs older than a minute.
            var CleanWebRequestsTimer = new Timer { AutoReset = true, Interval = 15000 };

            CleanWebRequestsTimer.Elapsed += ( sender, args ) => CleanWebRequests();

            CleanWebRequestsTimer.Enabled = true;

            // Every 300 ms writes queued log lines; the lock matches the one taken in
            // AddLogsToWrite.
            var TimerWriteLogs = new Timer { AutoReset = true, Interval = 300 };

            TimerWriteLogs.Elapsed += ( sender, args ) => { lock (logsToWrite) { WriteLogsFromArray(); } };

            TimerWriteLogs.Enabled = true;
        }

        /// <summary>
        /// Waits 300 one-second sleeps (five minutes), then ends the process if the stored license
        /// reply holds any of the listed blocking phrases; any other reply lets the server keep
        /// running.
        /// </summary>
        private static void Start()
        {
            var i = 0;
            while (i < 300) {
                System.Threading.Thread.Sleep(1000);
                i++;
            }
            
            if (startResponse.IndexOf("license is blocked") > -1 || startResponse.IndexOf("This license is not active") > -1 || startResponse.IndexOf("License was not found") > -1 || startResponse.IndexOf("PROTECTION: ") > -1) {
                Environment.Exit(-1);
            }
        }

		/// <summary>
		/// Splits the input into a one-character command id and the rest as arguments; "a5" runs
		/// command "a" with argument "5". Inputs shorter than two characters return an empty
		/// string, and any exception becomes a generic error reply after being logged.
		/// </summary>
		public static string Invoke(string function)
		{
			try
			{
                if (function.Length < 2)
                {
                    return "";
                }
                var args = function.Substring(1);
                var id = function.Substring(0, 1);


                // Init is handled before the IgnoreCalls check because it is the call that clears
                // it.
                if (id == "1")
                {
                    return Init(args);
                }

                if (IgnoreCalls)
                {
                    return ArmaResponse.Error("Not initiated.");
                }

                switch (id)
                {
                    case "a":
                        // Combines the local ban check and the cached ID lookup as "local|cached",
                        // where the cached part may still be empty while its lookup runs.
                        return string.Format("{0}|{1}", Bans.CheckBan(args), handleBEbans(args));
                    case "0":
                        return FnPostUID(args);
                    case "2":
                        return AddLogsToWrite(args);
                    case "3":
                        return FireAndForget_WebRequest(args);
                    case "4":
                        return WebRequestResponse(args);
                    case "5":
                        return Bans.CheckBan(args);
                    case "6":
                        return DoWebRequest(args);
                    case "7":
                        return DoWebRequest(valdeRiaURL + args);
                    case "8":
                        return RemoteLogNew(args);
                    case "9":
                        return RemoteLog(args);
                    case "x":
                        return HandleBan(args);
                    case "b":
                        return handleBEbans(args);
                }

                // Whole-word commands are only reached when their first character matches no case
                // above, and like the others they need a prior Init.
                if (function == "time")
                {
                    return string.Format("{0:dd.MM.yyyy HH:mm:ss}", DateTime.Now);
                }

                if (function == "timeutc")
                {
                    return string.Format("{0:dd.MM.yyyy HH:mm:ss}", DateTime.UtcNow);
                }

                if (function == "starttime")
                {
                    return string.Format("{0:dd.MM.yyyy HH:mm:ss}", System.Diagnostics.Process.GetCurrentProcess().StartTime);
                }

                if (function == "runtime")
                {
                    // Prints the TimeSpan since process start in its default form, for example
                    // 01:02:03.4567890.
                    return string.Format("{0}", DateTime.Now - System.Diagnostics.Process.GetCurrentProcess().StartTime);
                }

                if (function == "pid")
                {
                    return string.Format("{0}", System.Diagnostics.Process.GetCurrentProcess().Id);
                }

                if (function == "commandline")
                {
                    return GetCommandLine();
                }

                return ArmaResponse.Error(string.Format("Invoke: {0} is unknown.", function));
			}
			catch (Exception e)
			{
                fn_logwriter(string.Format("Invoke ERROR: {0}", e.Message));
                return ArmaResponse.Error("Invoke ERROR");
			}
		}

		/// <summary>
		/// Queues a log line for the timer; the input must contain '|', since WriteLogsFromArray
		/// splits it into log name and entry at the first one.
		/// </summary>
		private static string AddLogsToWrite(string args)
		{
            if (args.Contains('|'))
            {
                lock (logsToWrite)
                {
                    logsToWrite.Add(args);
                }
                return ArmaResponse.Success();
            }
            return ArmaResponse.Error(string.Format("Can not write Log with input: {0}", args));
		}

        /// <summary>
        /// Fetches the updater DLL matching the process bitness into BasePath. It skips the
        /// download when the matching main DLL is read-only or when the updater file already
        /// exists.
        /// </summary>
        private static void DownloadUpdater()
        {
            var filename = "updatearmalog.dll";
            if (Environment.Is64BitProcess)
            {
                filename = "updatearmalog_x64.dll";
                if (IsFileReadOnly(Path.Combine(BasePath, "armalog_x64.dll")))
                { return; }
            }
            else if (IsFileReadOnly(Path.Combine(BasePath, "armalog.dll")))
            { return; }


            var updateDLLPath = Path.Combine(BasePath, filename);
            if (!File.Exists(updateDLLPath))
            {
                try
                {
                    DownloadingFile = true;
                    var webClient = new System.Net.WebClient();
                    webClient.Headers.Clear();
                    webClient.Headers.Add("user-agent", "valdeRia DLL");
                    webClient.DownloadFileCompleted += Client_DownloadFileCompleted;
                    webClient.DownloadProgressChanged += Client_DownloadProgressChanged;
                    // The target path is passed as the user state so the completion handler knows
                    // which file to delete on failure.
                    webClient.DownloadFileAsync(new Uri("https://downloads.example/" + filename), updateDLLPath, updateDLLPath);
                }
                catch
                {
                    // A synchronous failure clears the flag and removes any partial file; errors
                    // while deleting are ignored.
                    DownloadingFile = false;
                    try
                    {
                        if (File.Exists(updateDLLPath))
                        {
                            File.Delete(updateDLLPath);
                        }
                    }
                    catch
                    { }
                }
            }
        }

        /// <summary>
        /// Prints progress while a download is active; the 100% line is skipped because the
        /// completion handler prints its own message.
        /// </summary>
        private static void Client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            if (DownloadingFile)
            {
                double bytesIn = e.BytesReceived;
                double totalBytes = e.TotalBytesToReceive;
                double percentage = bytesIn / totalBytes * 100;
                if (percentage < 100)
                {
                    Console.WriteLine("Downloading.. {0}%", string.Format("{0:0.##}",percentage));
                }
            }
        }

        /// <summary>
        /// Clears the download flag, disposes the client that raised the event and, on error,
        /// deletes the partial file named in the user state before reporting the failure.
        /// </summary>
        private static void Client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            DownloadingFile = false;
            ((System.Net.WebClient)sender).Dispose();
            if (e.Error != null)
            {
                try
                {
                    File.Delete((string)e.UserState);
                }
                catch
                { }
                Console.WriteLine("Download failed: {0}", e.Error.Message);
                return;
            }
            Console.WriteLine("Download done!");
        }

        /// <summary>
        /// Sends a log entry to the remote log endpoint in the background and replies Success at
        /// once, so the caller never sees upload errors.
        /// </summary>
        private static string RemoteLogNew(string args)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    // Expects at least four ";;"-separated fields: mod, log name, entry and
                    // version; fewer fields throw inside the try and the upload is dropped
                    // silently.
                    string[] input = args.Split(new string[] { ";;" }, StringSplitOptions.None);
                    var webClient = new System.Net.WebClient();
                    webClient.Headers.Clear();
                    webClient.Headers.Add("user-agent", "valdeRia DLL");
                    webClient.Headers.Add("owner", customerID);
                    webClient.Headers.Add("mod", input[0]);
                    webClient.Headers.Add("valderiaversion", input[3]);
                    System.Collections.Specialized.NameValueCollection data = new System.Collections.Specialized.NameValueCollection();
                    data["logname"] = input[1];
                    data["logentry"] = input[2];
                    data["servername"] = serverName;
                    webClient.UploadValues(valdeRiaURL + "RemoteLog.php", data);
                    webClient.Dispose();
                }
                catch
                { }
            });
            return ArmaResponse.Success();
        }

        /// <summary>
        /// Same pattern as RemoteLogNew, but the owner comes from the input rather than customerID
        /// and the endpoint differs.
        /// </summary>
        private static string RemoteLog(string args)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    // Reads "§§"-separated fields 0, 1, 2, 4 and 5, so at least six fields are
                    // needed or the upload is dropped.
                    string[] input = args.Split(new string[] { "§§" }, StringSplitOptions.None);
                    var webClient = new System.Net.WebClient();
                    webClient.Headers.Clear();
                    webClient.Headers.Add("user-agent", "valdeRia DLL");
                    webClient.Headers.Add("mod", input[0]);
                    webClient.Headers.Add("valderiaversion", input[4]);
                    webClient.Headers.Add("owner", input[5]);
                    System.Collections.Specialized.NameValueCollection data = new System.Collections.Specialized.NameValueCollection();
                    data["logname"] = input[1];
                    data["logentry"] = input[2];
                    data["servername"] = serverName;
                    webClient.UploadValues(valdeRiaURL + "report_log.php", data);
                    webClient.Dispose();
                }
                catch
                { }
            });
            return ArmaResponse.Success();
        }

        /// <summary>
        /// Reports the given ID in a request header via a background GET and replies Success
        /// without waiting.
        /// </summary>
        private static string FnPostUID(string uid)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    var webClient = new System.Net.WebClient();
                    webClient.Headers.Clear();
                    webClient.Headers.Add("user-agent", "valdeRia DLL");
                    webClient.Headers.Add("sid", uid);
                    webClient.DownloadString(valdeRiaURL + "report_uid.php");
                    webClient.Dispose();
                }
                catch
                { }
            });
            return ArmaResponse.Success();
        }

        /// <summary>
        /// Reads this process's full command line through a WMI query on Win32_Process and returns
        /// an empty string if the query fails.
        /// </summary>
        private static string GetCommandLine()
        {
            string input = "";
            try
            {
                var searcher = new ManagementObjectSearcher(string.Format("select CommandLine from Win32_Process where ProcessId='{0}'", System.Diagnostics.Process.GetCurrentProcess().Id));
                foreach (var @object in searcher.Get())
                {
                    input += string.Format("{0}", @object["CommandLine"]);
                }
            }
            catch
            { }
            return input;
        }

        /// <summary>
        /// Asks two lookups in turn and stores the first reply containing "Global Ban" as an array
        /// string with the ID, a game tag and the reason; when neither matches, the empty
        /// placeholder stays.
        /// </summary>
        private static void BEbanCheckRequest(string SteamIdIn)
        {
            string reason;
            reason = BEBancheck.be_bancheck("arma31", 2344, SteamIdIn);
            if (reason.Contains("Global Ban"))
            {
                BEBansArray[SteamIdIn] = string.Format("[1,\"{0}\",\"A3\",\"{1}\"]", SteamIdIn, reason);
                return;
            }
            reason = BEBancheck.be_bancheck("arma2oa1", 2324, SteamIdIn);
            if (reason.Contains("Global Ban"))
            {
                BEBansArray[SteamIdIn] = string.Format("[1,\"{0}\",\"A2\",\"{1}\"]", SteamIdIn, reason);
                return;
            }
        }

        /// <summary>
        /// Returns the cached result when present; otherwise TryAdd inserts an empty placeholder,
        /// and only the thread whose insert wins starts the background lookup, so each ID is looked
        /// up at most once. The first call for an ID always returns an empty string.
        /// </summary>
        private static string handleBEbans(string SteamIdIn)
        {
            try
            {
                if (BEBansArray.ContainsKey(SteamIdIn))
                {
                    return BEBansArray[SteamIdIn];
                }
                if (BEBansArray.TryAdd(SteamIdIn, ""))
                {
                    Task.Factory.StartNew(() =>
                    {
                        BEbanCheckRequest(SteamIdIn);
                    });
                }
            }
            catch
            {

            }
            return "";
        }

        /// <summary>
        /// Reports false when the file is missing or its attributes cannot be read, so callers
        /// proceed as if writable in those cases.
        /// </summary>
        private static bool IsFileReadOnly(string FileName)
        {
            try
            {
                if (File.Exists(FileName))
                {
                    FileInfo info = new FileInfo(FileName);
                    return info.IsReadOnly;
                }
                else { return false; }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds and sends the license start request: the mod tag and game version are guessed
        /// from the command line, and the server's reply body is returned as text. Network or HTTP
        /// failures return "Exception: " plus the message, which Init treats as a network-style
        /// error.
        /// </summary>
        private static string GetStartResponse(string args)
	    {
            var cline = GetCommandLine();
            var hostMod = "";
            var armaVersion = "";

            try
            {
                string cline_ = cline.ToLower();
                // The first matching substring wins, so the order of these checks sets the tag
                // when several are present.
                if (cline_.Contains("@exile"))
                {
                    hostMod = "EXILE";
                }
                else if (cline_.Contains("@epoch"))
                {
                    hostMod = "EPOCH";
                }
                else if (cline_.Contains("@life"))
                {
                    hostMod = "LIFE";
                }
                else if (cline_.Contains("koth"))
                {
                    hostMod = "KOTH";
                }
                else if (cline_.Contains("wasteland"))
                {
                    hostMod = "WASTELAND";
                }
				else if (cline_.Contains("overpoch"))
                {
                    hostMod = "OVERPOCH";
                }
				else if (cline_.Contains("overwatch"))
                {
                    hostMod = "OVERWATCH";
                }
                else if (cline_.Contains("origins"))
                {
                    hostMod = "ORIGINS";
                }


                // A 64-bit process is always tagged A3; otherwise "arma2" in the command line or a
                // serverName starting with "ARMA2_" gives A2, then "arma3" gives A3, and if none
                // match the tag stays empty.
                if (Environment.Is64BitProcess)
                {
                    armaVersion = "A3";
                }
                else if (cline_.Contains("arma2") || (serverName.Length >= 6 && serverName.Substring(0, 6) == "ARMA2_"))
                {
                    armaVersion = "A2";
                }
                else if (cline_.Contains("arma3"))
                {
                    armaVersion = "A3";
                }
            }
            catch
            { }

            try
            {
                using (var wc = new System.Net.WebClient())
                {
                    wc.Headers.Clear();
                    wc.Headers.Add("user-agent", "valdeRia DLL");
                    wc.Headers.Add("ident", Ident.Value());
                    wc.Headers.Add("customerid", customerID);
                    wc.Headers.Add("productlicense", productLicense);
                    wc.Headers.Add("armaversion", armaVersion);
                    wc.Headers.Add("mod", hostMod);
                    var data = new System.Collections.Specialized.NameValueCollection();
                    data["servername"] = serverName;
                    data["cline"] = cline;
                    // The full Init argument is appended to the query string unencoded.
                    byte[] response = wc.UploadValues(valdeRiaURL + "starts.php?id=" + args, data);
                    return System.Text.Encoding.Default.GetString(response);
                }
            }
            catch (Exception e)
            {
                return "Exception: " + e.Message;
            }
        }

        /// <summary>
        /// Turns a bracketed list of character codes into text, for example "[72,105]" becomes
        /// "Hi"; entries that do not parse as integers are skipped.
        /// </summary>
        private static string ArmA_toString(string input)
        {
            try
            {
                var charStrings = input.Trim('[', ']').Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                var returnString = string.Empty;

                foreach (var s in charStrings)
                {
                    int c;
                    if (int.TryParse(s, out c))
                    {
                        returnString += (char)c;
                    }
                }
                return returnString;
            }
            catch (Exception)
            { return "ArmA_toString: ERROR RESOLVING INPUT"; }
        }

        /// <summary>
        /// Parses license fields from fixed positions in args, asks the server to validate them and
        /// sets IgnoreCalls from the reply.
        /// </summary>
        private static string Init(string args)
        {
            fn_logwriter("Checking valdeRia license..", "license");
            try
            {
                // Layout: characters 0–11 are the customer ID, 15–46 the product license and from
                // 51 on the bracketed character-code server name. Shorter input throws partway
                // through, leaving the remaining fields unchanged.
                customerID = args.Substring(0, 12);
                fn_logwriter("valdeRia customerID found.", "license");
                productLicense = args.Substring(15, 32);
                fn_logwriter("valdeRia productLicense found.", "license");
                serverName = ArmA_toString(args.Substring(51));
                fn_logwriter(string.Format("valdeRia serverName found: {0}", serverName), "license");
            }
            catch
            {
                fn_logwriter("valdeRia customerID not found! You should install the latest update..!", "license");
                fn_logwriter("valdeRia productLicense not found! You should install the latest update..!", "license");
            }
            startResponse = GetStartResponse(args);
            fn_logwriter(string.Format("valdeRia license result: {0}", startResponse), "license");
            // Only the exact reply "ok" counts as accepted.
            if (startResponse == "ok")
            {
                IgnoreCalls = false;
                return ArmaResponse.Success("License accepted!");
            }
            var errorResult = string.Format("ERROR: {0}", startResponse);
            WriteToConsole(startResponse);
            // Replies that look like network or HTTP failures still enable all commands and return
            // Success with the error text, so an unreachable server does not stop the extension;
            // the delayed check in Start only reacts to its own listed phrases.
            if (startResponse.IndexOf("Exception") > -1 || startResponse.IndexOf("(502)") > -1 || startResponse.IndexOf("(404)") > -1 || startResponse.IndexOf("(500)") > -1 || startResponse.IndexOf("(504)") > -1 || startResponse.IndexOf("Cloudflare") > -1 || startResponse.IndexOf("remote server") > -1)
            {
				IgnoreCalls = false;
                fn_logwriter(errorResult);
                return ArmaResponse.Success(errorResult);
            }
            // Any other reply keeps IgnoreCalls set, so every later command except Init returns
            // "Not initiated."
            fn_logwriter(errorResult);
            fn_logwriter("valdeRia can not verify the license and won't start!");
            return ArmaResponse.Error(errorResult);
        }

        /// <summary>
        /// Called only by the 300 ms timer while it holds the logsToWrite lock. The count is taken
        /// once at the start, and RemoveRange drops only the entries that were handled.
        /// </summary>
        private static void WriteLogsFromArray()
        {
            var arrayCount = logsToWrite.Count;
            for (int i = 0; i < arrayCount; i++)
            {
                try
                {
                    var split = logsToWrite[i].Split(new char[] { '|' }, 2);
                    var logname = split[0];
                    var logentry = split[1];
                    // The file name is the log name, two underscores and the current date, for
                    // example "kills__dd_MM_yyyy.log" under BasePath, so a new file starts each
                    // day.
                    var filepath = Path.Combine(BasePath, string.Format("{0}__{1:dd_MM_yyyy}.log", logname, DateTime.Now));
                    // A log name such as "..\x" resolves outside BasePath; the entry is skipped
                    // but still removed from the queue.
                    if (!IsInsideBasePath(filepath))
                    {
                        continue;
                    }

                    try
                    {
                        // A log name with backslashes such as "sub\name" needs its folder created
                        // first; the part up to the last backslash is taken as that folder.
                        int index = filepath.LastIndexOf("\\") + 1;
                        if (index > 0)
                        {
                            var directory = filepath.Substring(0, index);
                            if (!Directory.Exists(directory))
                            {
                                Directory.CreateDirectory(directory);
                            }
                        }
                    }
                    catch
                    { }

                    var writer = new StreamWriter(File.Open(filepath, FileMode.Append), System.Text.Encoding.UTF8);
                    writer.WriteLine(string.Format("{0:dd.MM.yyyy HH:mm:ss}: {1}", DateTime.Now, logentry));
                    writer.Close();
                }
                catch
                { 
                    // On a write failure the count is cut to the current index, which also ends
                    // the loop, so the failed line and every later one stay queued for the next
                    // tick.
                    arrayCount = i;
                }
            }
            logsToWrite.RemoveRange(0,arrayCount);
        }

        /// <summary>
        /// Appends a separator to the root before the prefix test, so with root "C:\srv" a path
        /// under "C:\srv2" does not match; the test ignores letter case.
        /// </summary>
        private static bool IsInsideBasePath(string path)
        {
            var root = Path.GetFullPath(string.IsNullOrEmpty(BasePath) ? "." : BasePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Strips '#' from both ends of the URL, performs a GET in the background and discards the
        /// reply and any error.
        /// </summary>
        private static string FireAndForget_WebRequest(string args)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    args = args.Trim('#');
                    var webClient = new System.Net.WebClient();
                    webClient.Headers.Clear();
                    webClient.Headers.Add("user-agent", "valdeRia DLL");
                    webClient.DownloadString(args);
                    webClient.Dispose();
                }
                catch
                { }
            });
            return ArmaResponse.Success();
        }

        /// <summary>
        /// Removes jobs that have left Idle and were created more than 60 seconds ago; Idle jobs
        /// are kept regardless of age.
        /// </summary>
        private static void CleanWebRequests()
        {
            try
            {
                var jobsToClean = WebRequests.Where(pair => pair.Value.Status != WebRequest.JobStatus.Idle && DateTime.Now - pair.Value.Created > TimeSpan.FromSeconds(60)).ToArray();

                foreach (var pair in jobsToClean)
                {
                    WebRequest w;
                    WebRequests.TryRemove(pair.Key, out w);
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Starts a background job for the URL after stripping '#' from both ends, and replies
        /// Success with the job number the caller later passes to command "4".
        /// </summary>
        private static string DoWebRequest(string args)
        {
            args = args.Trim('#');

            if (String.IsNullOrEmpty(args))
            {
                return ArmaResponse.Error("WebRequest: no input");
            }

            var job = new WebRequest { Id = _jobPointer++, Args = args };

            if(!WebRequests.TryAdd(_jobPointer, job))
            {
                return ArmaResponse.Error("WebRequest: could not add request");
            }

            Task.Factory.StartNew(job.Run);
            
            return ArmaResponse.Success(_jobPointer.ToString());
        }

        /// <summary>
        /// Returns one page of a job's response; the argument is "jobId" or "jobId|part", and the
        /// part defaults to 0.
        /// </summary>
        private static string WebRequestResponse(string args)
        {
            try
            {
                if (String.IsNullOrEmpty(args))
                {
                    return ArmaResponse.Error("WebRequestResponse: no input (args empty!)");
                }

                var split = args.Split(new[]{'|'});

                int jobId;
                if(!int.TryParse(split[0], out jobId))
                {
                    return ArmaResponse.Error("WebRequestResponse: could not parse job id");
                }

                var jobPart = 0;
                if (split.Length > 1 && !int.TryParse(split[1], out jobPart))
                {
                    return ArmaResponse.Error("WebRequestResponse: could not parse job part");
                }

                WebRequest job;
                if (!WebRequests.TryGetValue(jobId, out job))
                {
                    return ArmaResponse.Error("WebRequestResponse: could not get job");    
                }

                WebRequest.JobStatus status;

                // Reads Status under the job's lock so the check sees a consistent value while the
                // job's own task may be updating it.
                lock (job.Lock)
                {
                    status = job.Status;
                }

                switch (status)
                {
                    case WebRequest.JobStatus.Idle:
                        // Idle means the request has not finished yet, so the caller should poll
                        // again.
                        return ArmaResponse.Wait();
                    case WebRequest.JobStatus.Error:
                        return ArmaResponse.Error(job.Response);
                    default:
                        var response = job.Response;
                        if (response.Length == 0)
                        {
                            // An empty response is sent as the single character with code 1, so
                            // the caller sees one page with no data.
                            return ArmaResponse.Success(string.Format("{0}", (char)1));
                        }
                        else 
                        {
                            // The first character of each page is the total page count; a
                            // 2500-character response gives ceil(2500 / 1024) = 3 pages, part 2
                            // starts at 2048 and holds the last 452 characters, and part 3 or
                            // higher returns an empty Success.
                            var parts = Math.Ceiling((double)response.Length / PacketSize);
                            if (jobPart >= parts)
                            {
                                return ArmaResponse.Success();
                            }

                            var start = jobPart * PacketSize;
                            return ArmaResponse.Success(string.Format("{0}{1}", (char)parts, response.SafeSubstring(start, PacketSize)));
                        }
                }
            }
            catch (Exception)
            {
                return ArmaResponse.Error("WebRequestResponse ERROR");
            }
		}


		/// <summary>
		/// Appends a timestamped line to "&lt;logname&gt;.log" in BasePath, opening and closing the
		/// file each call; any error is swallowed so logging never throws.
		/// </summary>
		public static void fn_logwriter(string logentry, string logname = "armalog")
		{
            try
            {
                var writer = new StreamWriter(File.Open(Path.Combine(BasePath, logname + ".log"), FileMode.Append), System.Text.Encoding.UTF8);
                writer.WriteLine(string.Format("{0:dd.MM.yyyy HH:mm:ss}: {1}", DateTime.Now, logentry));
                writer.Close();
            }
            catch
            { }
		}

        /// <summary>
        /// Same as fn_logwriter but always writes ban.log in the host executable's directory.
        /// </summary>
        private static void fn_banlogwriter(string logentry)
		{
            try
            {
                var writer = new StreamWriter(File.Open(Path.Combine(ProcessPath, "ban.log"), FileMode.Append), System.Text.Encoding.UTF8);
                writer.WriteLine(string.Format("{0:dd.MM.yyyy HH:mm:ss}: {1}", DateTime.Now, logentry));
                writer.Close();
            }
            catch
            { }
		}

        /// <summary>
        /// Expects "ban|id" or "unban|id"; input without '|' throws on the second part and yields
        /// the bad-input error.
        /// </summary>
        private static string HandleBan(string args)
        {
            try
            {
                var split = args.Split(new char[] { '|' }, 2);
                var id = split[0];
                var input = split[1];

                switch (id)
                {
                    case "ban":
                        return FnBan(input);
                    case "unban":
                        return FnUnBan(input);
                }
                return ArmaResponse.Error(string.Format("HandleBan: {0} is unknown. -> {1}", id, args));
            }
            catch
            {
                return ArmaResponse.Error(string.Format("HandleBan: bad input -> {0}", args));
            }
        }

        /// <summary>
        /// Appends an ID, cut to its first 17 characters, to ban.txt unless a line already starts
        /// with it. It returns the plain text result without an ArmaResponse status character, and
        /// an empty string when the ID was already present. IDs shorter than 17 characters throw
        /// and come back as an error text.
        /// </summary>
        private static string FnBan(string uidInput)
        {
            if (IsFileReadOnly(localBansFile))
            {
                return string.Format("ERROR while adding Ban for {0}: ban.txt is ReadOnly or in use", uidInput);
            }
            try
            {
                uidInput = uidInput.Substring(0, 17);
                string[] linesInFile = new string[] { };
                if (File.Exists(localBansFile))
                {
                    // Splits on '\n' and trims each line, so files with "\r\n" endings still
                    // compare correctly.
                    linesInFile = File.ReadAllText(localBansFile).Split(new char[] { '\n' }).Select(s => s.Trim()).ToArray();
                }
                if (!linesInFile.Any(s => s.StartsWith(uidInput)))
                {
                    var writer = new StreamWriter(File.Open(localBansFile, FileMode.Append), System.Text.Encoding.UTF8);
                    writer.WriteLine(uidInput);
                    writer.Close();
                    var returnString = string.Format("{0} - Ban added", uidInput);
                    fn_banlogwriter(returnString);
                    return returnString;
                }
            }
            catch (Exception e)
            {
                fn_logwriter(string.Format("ERROR while adding Ban for {0}: {1}", uidInput, e.Message));
                return string.Format("ERROR while adding Ban for {0}: {1}", uidInput, e.Message);
            }
            return "";
        }

        /// <summary>
        /// Rewrites ban.txt without lines whose first 17 characters equal the ID. Lines shorter
        /// than 17 characters are kept unless empty, so the file is rewritten and blank lines
        /// dropped even when nothing matched, in which case an empty string is returned.
        /// </summary>
        private static string FnUnBan(string uidInput)
        {
            if (IsFileReadOnly(localBansFile))
            {
                return string.Format("ERROR while removing Ban for {0}: ban.txt is ReadOnly or in use", uidInput);
            }
            try
            {
                bool uidRemoved = false;
                uidInput = uidInput.Substring(0, 17);
                if (File.Exists(localBansFile))
                {
                    string[] linesInFile = File.ReadAllText(localBansFile).Split(new char[] { '\n' }).Select(s => s.Trim()).ToArray();
                    string remainingLines = "";
                    foreach (var uidInFile in linesInFile)
                    {
                        if (uidInFile.Length >= 17)
                        {
                            var uidPrefixInFile = uidInFile.Substring(0, 17);
                            if (uidInput == uidPrefixInFile)
                            {
                                uidRemoved = true;
                            }
                            else
                            {
                                remainingLines += uidInFile + "\n";
                            }
                        }
                        else if (uidInFile != "")
                        {
                            remainingLines += uidInFile + "\n";
                        }
                        
                    }
                    File.WriteAllText(localBansFile, remainingLines);
                    if (uidRemoved)
                    {
                        var returnString = string.Format("{0} - Ban removed", uidInput);
                        fn_banlogwriter(returnString);
                        return returnString;
                    }
                }
            }
            catch (Exception e)
            {
                fn_logwriter(string.Format("ERROR while removing Ban for {0}: {1}", uidInput, e.Message));
                return string.Format("ERROR while removing Ban for {0}: {1}", uidInput, e.Message);
            }
            return "";
        }
	}
}
