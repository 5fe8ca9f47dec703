/*
 * Hosts, in a tray-resident window, three modules and a shared log tab. The first is an agent that
 * polls an alarm-system event database, maps raw codes through downloaded text dictionaries and
 * forwards each event as an HMAC-signed, framed TCP packet. The second is a watchdog that restarts
 * missing or hung processes, and the third a launcher that opens programs, folders and settings
 * URIs once. The constructor builds the tabs, loads settings and starts timers for log upload,
 * self-update and dictionary refresh. Database and network work runs on thread-pool threads and
 * reaches controls through Invoke. Agent cursors and settings live under one HKCU key; watchdog
 * and launcher lists live in text files.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Npgsql;
using FirebirdSql.Data.FirebirdClient;

namespace ElreVo
{
    /// <summary>
    /// Holds all module state as fields. Each module's running flag locks its inputs while it runs.
    /// For the agent and the launcher, the flag also makes timer ticks that arrive after a stop
    /// return without work.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Sent to the update endpoint with every check. Also shown in the title, header and tray
        /// tooltip, and used in the HTTP User-Agent header.
        /// </summary>
        public const string CurrentVersion = "4.4";

        /// <summary>
        /// True only while LoadSettings fills the controls. Their change handlers then skip
        /// SaveSettings and the dictionary reload instead of writing half-loaded values back.
        /// </summary>
        bool isLoadingSettings = false;
        /// <summary>
        /// Set in the constructor. The Shown handler reads it to hide the window right after it
        /// first appears, so only the tray icon remains.
        /// </summary>
        bool isStartingMinimized = false;
        /// <summary>
        /// Uploads queued report lines every minute through SyncLogs.
        /// </summary>
        private System.Windows.Forms.Timer logSyncTimer;
        /// <summary>
        /// Hourly trigger for CheckForUpdates.
        /// </summary>
        private System.Windows.Forms.Timer updateTimer;
        /// <summary>
        /// Daily trigger that reloads the selected system's dictionary while the agent runs.
        /// </summary>
        private System.Windows.Forms.Timer dictSyncTimer;
        /// <summary>
        /// Lines written by LogToReports wait here until SyncLogs uploads them. logLock guards the
        /// list because the UI thread appends while a pool thread drains.
        /// </summary>
        private List<string> logQueue = new List<string>();
        private readonly object logLock = new object();

        private Label lblAgentStatusTop;
        private Label lblWCStatusTop;
        private Label lblASStatusTop;
        private TabControl tabs;
        private NotifyIcon trayIcon;
        /// <summary>
        /// Set only by the tray Exit item and by PerformUpdate. Without it, FormClosing turns a
        /// user close into hiding to the tray.
        /// </summary>
        private bool allowExit = false;

        // --- МАГИЯ NXP ПРОТОКОЛА ---
        private static readonly string NxpHost = System.Configuration.ConfigurationManager.AppSettings["NxpHost"];
        /// <summary>
        /// Fixed TCP port that SendNxpPacket connects to on NxpHost; the host itself comes from the
        /// application configuration.
        /// </summary>
        private const int NxpPort = 9050;
        /// <summary>
        /// Per-user registry key holding the checkbox states, the database connection fields, the
        /// object rows and the agent's read cursors.
        /// </summary>
        private const string RegPath = @"SOFTWARE\ElreVo";
        
        private static readonly string ServerUrl = System.Configuration.ConfigurationManager.AppSettings["ServerUrl"];
        /// <summary>
        /// Endpoint for JSON POSTs from SendPostRequest, used by the update check; built once from
        /// the configured base URL.
        /// </summary>
        private static readonly string ApiUrl = ServerUrl + "/agent_api.php";
        // ---------------------------

        // --- ВКЛАДКА ОТЧЕТОВ ---
        private RichTextBox rtbReports;

        // --- ПЕРЕМЕННЫЕ АГЕНТА ---
        private ComboBox comboSystem;
        /// <summary>
        /// Connection fields read straight from the controls by the poller on each read. Only the
        /// PostgreSQL connection string uses the port box; the other two builders ignore it.
        /// </summary>
        private TextBox txtDbServer, txtDbName, txtDbUser, txtDbPass, txtDbPort;
        private DataGridView gridAgentObjects;
        /// <summary>
        /// Its caption and color switch with ToggleAgent to show the start or stop action.
        /// </summary>
        private Button btnStartAgent;
        /// <summary>
        /// Both checkboxes are saved to the registry on change, except while settings load.
        /// </summary>
        private CheckBox chkEnableAgent, chkEnableAutoUpdate;
        /// <summary>
        /// Status lines updated from pool threads through Invoke by the poller, the ping sender and
        /// the event sender.
        /// </summary>
        private Label lblAgentDbStatus, lblAgentApiStatus;
        /// <summary>
        /// These three agent timers are created anew on every agent start and only stopped, not
        /// disposed, on stop.
        /// </summary>
        private System.Windows.Forms.Timer pollTimer;
        private System.Windows.Forms.Timer pingTimer;
        private System.Windows.Forms.Timer healthTimer;
        /// <summary>
        /// isDbOk and dbErrorMsg are written by the polling thread and read by AgentSendPing, which
        /// reports database health in every ping.
        /// </summary>
        private bool isAgentRunning = false;
        private bool isDbOk = false;
        private string dbErrorMsg = "Ожидание...";
        
        /// <summary>
        /// Shared cursor for the two integer-keyed databases: the highest event id already
        /// forwarded. Zero means not yet initialised, which makes the next read jump to the table's
        /// current maximum.
        /// </summary>
        private int lastRecordId = 0;
        /// <summary>
        /// Cursor for the SQL Server system, kept as text because its key column may be a number or
        /// a timestamp. Timestamps are stored as yyyy-MM-dd HH:mm:ss.fff in invariant culture.
        /// </summary>
        private string lastOrionId = "";
        /// <summary>
        /// These flags make the jump to the maximum happen at most once per agent start;
        /// ToggleAgent(true) clears them.
        /// </summary>
        private bool orionInitDone = false;
        private bool rubezhInitDone = false;
        private bool streletsInitDone = false;
        
        /// <summary>
        /// Column names chosen once per agent start from the pLogData schema. An empty value means
        /// detection has not run yet.
        /// </summary>
        private string orionPrimaryKey = "";
        private string orionEventCol = "";

        // --- ВКЛАДКА СЛОВАРЕЙ ---
        private Dictionary<string, string> currentDictionary = new Dictionary<string, string>();
        /// <summary>
        /// Holds one &lt;system&gt;_map.txt file per system.
        /// </summary>
        private string dictionariesFolder = Path.Combine(Application.StartupPath, "dictionaries");
        /// <summary>
        /// Endpoint that receives reports of raw codes missing from the dictionary.
        /// </summary>
        private static readonly string DictRegisterUrl = ServerUrl + "/agent_register_code.php";

        // --- ПЕРЕМЕННЫЕ WINCONTROL ---
        private DataGridView gridWC;
        private Button btnStartWC, btnAddWC, btnDeleteWC;
        private CheckBox chkEnableWC;
        /// <summary>
        /// Ticks every 5 s while the watchdog runs; created in SetupWinControlUI and started by
        /// ToggleWC.
        /// </summary>
        private System.Windows.Forms.Timer monitorTimer;
        private bool isWCRunning = false;
        /// <summary>
        /// Watchdog list with one executable path per line. Process names are rebuilt from the file
        /// names on load.
        /// </summary>
        private string configPathWC = Path.Combine(Application.StartupPath, "lanvonix_wc_config.txt");
        /// <summary>
        /// Holds one watchdog log per process, named &lt;process&gt;.log, plus System.log for start
        /// and stop entries.
        /// </summary>
        private string logsDirWC = Path.Combine(Application.StartupPath, "Logs");
        
        // --- ПЕРЕМЕННЫЕ АВТОЗАПУСКА ---
        private DataGridView gridAS;
        private Button btnStartAS, btnAddAS, btnDeleteAS;
        private CheckBox chkEnableAS;
        private System.Windows.Forms.Timer asTimer;
        private bool isASRunning = false;
        /// <summary>
        /// Launcher list with one entry per line: a path, a folder, an ms- URI or a sound: setting.
        /// </summary>
        private string configPathAS = Path.Combine(Application.StartupPath, "lanvonix_as_config.txt");

        /// <summary>
        /// isAutorun is true when the program is started by the Run-key entry that SetAutoRun
        /// writes. Tabs must exist before LoadSettings fills them. The insertion order agent,
        /// watchdog, launcher, reports gives the tab indices 0 to 3 that the tray menu selects.
        /// </summary>
        public MainForm(bool isAutorun)
        {
            SetupMainUI();
            SetupAgentUI();
            SetupWinControlUI();
            SetupAutoStartUI();
            SetupReportsUI(); 
            // Runs after SetupReportsUI because it may write failures into the report box.
            EnsureDictionariesExist();
            SetupTray();
            // Loads the registry values, the agent grid rows and both list files into the controls
            // that now exist.
            LoadSettings();
            SetAutoRun();

            StartBackgroundTasks();

            // The window starts hidden when launched by autorun or when any saved configuration
            // exists, so a configured install runs from the tray.
            bool savedSettingsExist = CheckSavedSettingsExist();
            isStartingMinimized = isAutorun || savedSettingsExist;
            if (isStartingMinimized)
            {
                this.WindowState = FormWindowState.Minimized;
                this.ShowInTaskbar = false;
            }

            // Hides the window after its first display so only the tray icon remains. ShowForm
            // brings it back.
            this.Shown += (s, e) => { if (isStartingMinimized) { this.Hide(); } };
            
            // A module restarts on its own only if its checkbox is on and it has at least one
            // usable row.
            if (chkEnableAgent.Checked && HasAgentObjects()) ToggleAgent(true);
            if (chkEnableWC.Checked && HasWCObjects()) ToggleWC(true);
            // The launcher runs only on autorun starts, so opening the program by hand does not
            // relaunch everything. It stays idle and logs why.
            if (isAutorun && chkEnableAS.Checked && HasASObjects()) ToggleAS(true);
            else if (!isAutorun && chkEnableAS.Checked) LogToReports("Автозапуск", "Программа запущена вручную. Модуль автозапуска оставлен в режиме ожидания.");
        }

        // --- ВСПОМОГАТЕЛЬНЫЕ МЕТОДЫ И ЛОГИКА ---
        void EnsureDictionariesExist()
        {
            // For each system, tries a fresh download first. Only when no file exists afterwards
            // does it write a one-rule fallback map, so the agent has a file to read even when the
            // server is unreachable.
            try
            {
                if (!Directory.Exists(dictionariesFolder)) Directory.CreateDirectory(dictionariesFolder);
                // These names match the keys used by the download, the loader and the combo
                // mapping (index 0, 1, 2).
                string[] systems = { "orion", "rubezh", "strelets" };
                foreach (var s in systems)
                {
                    string filename = s + "_map.txt";
                    string path = Path.Combine(dictionariesFolder, filename);
                    // A failed download is silent here, so the existence check below decides
                    // whether the fallback is written.
                    DownloadLatestDictionary(s); // Сразу пробуем подтянуть свежий словарь с сервера
                    if (!File.Exists(path))
                    {
                        // The fallback header documents the line format: raw = target |
                        // description.
                        File.WriteAllText(path, "# Словарь маппинга Lanvonix (Автономный режим)\n# Формат: СыройКод = КодZalmezo | Описание\n1 = 1001 | Пожар\n", Encoding.UTF8);
                    }
                }
            }
            catch (Exception ex)
            {
                // Only folder or file errors reach here; download errors are swallowed inside
                // DownloadLatestDictionary.
                LogToReports("DICTIONARY", "Ошибка инициализации словарей: " + ex.Message);
            }
        }

        /// <summary>
        /// Replaces the local map with the server copy. A failed download throws before the write,
        /// so the previous file stays in place; every error is swallowed.
        /// </summary>
        void DownloadLatestDictionary(string systemName)
        {
            try
            {
                // Any name other than the two listed maps to the orion file, matching the combo's
                // default case.
                string fileName = systemName == "rubezh" ? "rubezh_map.txt" : systemName == "strelets" ? "strelets_map.txt" : "orion_map.txt";
                string url = string.Format("{0}/dictionaries/{1}", ServerUrl, fileName);
                string path = Path.Combine(dictionariesFolder, fileName);

                using (WebClient wc = new WebClient())
                {
                    // Turns on TLS 1.1 and 1.2 process-wide before the HTTPS request. The setting
                    // also affects every later WebClient call.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    File.WriteAllBytes(path, wc.DownloadData(url));
                }
            }
            catch { }
        }

        /// <summary>
        /// Clears the map first. If reading then fails, the agent runs with an empty dictionary:
        /// every code passes through raw and is reported as unknown.
        /// </summary>
        void LoadDictionary(string systemName)
        {
            currentDictionary.Clear();
            try
            {
                // Downloads before reading, so each agent start, system switch and daily refresh
                // uses the server's latest rules.
                DownloadLatestDictionary(systemName); // Обновляем перед чтением в памяти
                string fileName = systemName == "rubezh" ? "rubezh_map.txt" : systemName == "strelets" ? "strelets_map.txt" : "orion_map.txt";
                string path = Path.Combine(dictionariesFolder, fileName);
                if (File.Exists(path))
                {
                    string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                    foreach (string l in lines)
                    {
                        string trimmed = l.Trim();
                        // Skips blank lines and lines starting with #.
                        if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith("#")) continue;
                        // Example: "1 = 1001 | Пожар" splits into "1 " and " 1001 | Пожар". The
                        // key becomes "1" and the value "1001"; the text after | is dropped. A
                        // line with no "=", or with more than one, is ignored.
                        string[] parts = trimmed.Split('=');
                        if (parts.Length == 2)
                        {
                            string rawCode = parts[0].Trim();
                            string targetCode = parts[1].Split('|')[0].Trim();
                            // When a raw code appears twice, the first line wins.
                            if (!currentDictionary.ContainsKey(rawCode)) currentDictionary.Add(rawCode, targetCode);
                        }
                    }
                    LogToReports("AGENT", string.Format("Загружен словарь [{0}]: правил маппинга: {1}", fileName, currentDictionary.Count));
                }
            }
            catch (Exception ex) { LogToReports("AGENT", "Ошибка чтения словаря: " + ex.Message); }
        }

        /// <summary>
        /// Returns "9999" for an empty raw code and the mapped code when the dictionary has one.
        /// Otherwise it reports the code and returns the raw code unchanged. Nothing records which
        /// codes were reported, so each occurrence of an unknown code sends another report.
        /// </summary>
        string TranslateToLanvonixCode(string rawCode, string systemName, string description)
        {
            if (string.IsNullOrEmpty(rawCode)) return "9999";
            if (currentDictionary.ContainsKey(rawCode)) return currentDictionary[rawCode];
            ReportUnknownCodeToServer(systemName, rawCode, description);
            return rawCode;
        }

        void ReportUnknownCodeToServer(string systemName, string rawCode, string description)
        {
            try
            {
                // Uses the first token in the object grid as the credential. With no token
                // configured, nothing is sent.
                string token = GetFirstToken();
                if (string.IsNullOrEmpty(token)) return;
                // Passes the raw code and description through EscapeJson, so quotes, backslashes
                // and line breaks in them keep the hand-built JSON well formed.
                string payload = string.Format("{{\"action\": \"register_unknown\", \"token\": \"{0}\", \"system\": \"{1}\", \"code\": \"{2}\", \"desc\": \"{3}\"}}", token, systemName, EscapeJson(rawCode), EscapeJson(description));
                // Posted on a pool thread so the database poll that called it does not wait for
                // the server; errors are dropped.
                ThreadPool.QueueUserWorkItem(state => {
                    try
                    {
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                        using (WebClient wc = new WebClient())
                        {
                            wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                            wc.UploadString(DictRegisterUrl, "POST", payload);
                        }
                    }
                    catch { }
                });
            }
            catch { }
        }

        // --- UI ОТЧЕТОВ ---
        void SetupMainUI()
        {
            // Builds the fixed-size window and the dark header with three module status labels,
            // which the Toggle methods recolor. Also builds the TabControl that the other Setup
            // methods add pages to.
            this.Text = string.Format("ElreVo v{0} (NXP v1.1 + Daily Dictionaries)", CurrentVersion);
            this.Size = new Size(600, 710);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            try { this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            Panel pnlHeader = new Panel { Dock = DockStyle.Top, Height = 80, BackColor = Color.FromArgb(15, 23, 42), ForeColor = Color.White };
            Label lblTitle = new Label { Text = string.Format("ElreVo v{0}", CurrentVersion), Font = new Font("Arial", 12, FontStyle.Bold), Left = 10, Top = 12, AutoSize = true };
            Label lblCopy = new Label { Text = "© 2026 Lanvonix.example | info@lanvonix.example | NXP Socket API", Font = new Font("Arial", 8, FontStyle.Regular), Left = 10, Top = 40, AutoSize = true, ForeColor = Color.Turquoise };

            lblAgentStatusTop = new Label { Text = "Агент: Выкл", Left = 330, Top = 10, AutoSize = true, ForeColor = Color.LightGray };
            lblWCStatusTop = new Label { Text = "WinControl: Выкл", Left = 330, Top = 31, AutoSize = true, ForeColor = Color.LightGray };
            lblASStatusTop = new Label { Text = "Автозапуск: Выкл", Left = 330, Top = 52, AutoSize = true, ForeColor = Color.LightGray };

            pnlHeader.Controls.Add(lblTitle); 
            pnlHeader.Controls.Add(lblCopy);
            pnlHeader.Controls.Add(lblAgentStatusTop); 
            pnlHeader.Controls.Add(lblWCStatusTop); 
            pnlHeader.Controls.Add(lblASStatusTop);
            this.Controls.Add(pnlHeader);

            tabs = new TabControl { Dock = DockStyle.Fill };
            this.Controls.Add(tabs);
            // Brought to front so the Fill-docked tabs lay out in the space below the Top-docked
            // header instead of under it.
            tabs.BringToFront();
        }

        void SetupReportsUI()
        {
            TabPage tabReports = new TabPage("Отчёты");
            rtbReports = new RichTextBox
            {
                Left = 10,
                Top = 10,
                Width = 560,
                Height = 530,
                ReadOnly = true,
                BackColor = Color.FromArgb(15, 23, 42),
                ForeColor = Color.LightGray,
                Font = new Font("Consolas", 9)
            };
            Button btnClear = new Button { Text = "Очистить журнал", Left = 10, Top = 550, Width = 560, Height = 35 };
            // Clears only the visible text; lines already queued for upload are still sent.
            btnClear.Click += (s, e) => rtbReports.Clear();

            tabReports.Controls.Add(rtbReports);
            tabReports.Controls.Add(btnClear);
            tabs.TabPages.Add(tabReports);
            LogToReports("Система", "Интерфейс отчетов инициализирован.");
        }

        /// <summary>
        /// Callable from any thread. Off the UI thread it re-enters itself through Invoke, which
        /// blocks the caller until the line is written.
        /// </summary>
        void LogToReports(string module, string message)
        {
            if (this.InvokeRequired) { this.Invoke(new Action(() => LogToReports(module, message))); return; }
            
            const int MAX_UI_CHARS = 50000;
            // Once the box passes 50,000 characters it is wiped rather than trimmed, which keeps
            // appends cheap. The upload queue is not affected.
            if (rtbReports.TextLength > MAX_UI_CHARS) { rtbReports.Clear(); }

            string time = DateTime.Now.ToString("HH:mm:ss");
            string logLine = string.Format("[{0}] [{1}] {2}", time, module, message);
            rtbReports.AppendText(logLine + "\n");
            rtbReports.SelectionStart = rtbReports.Text.Length;
            rtbReports.ScrollToCaret();

            // Every displayed line is also queued for SyncLogs in the same [HH:mm:ss] [module]
            // message form.
            lock (logLock) { logQueue.Add(logLine); }
        }

        /// <summary>
        /// All timers here are UI-thread Forms timers. Handlers that do network work hand it to the
        /// thread pool.
        /// </summary>
        void StartBackgroundTasks()
        {
            // 60,000 ms is one minute.
            logSyncTimer = new System.Windows.Forms.Timer { Interval = 60000 };
            logSyncTimer.Tick += SyncLogs;
            logSyncTimer.Start();

            // 3,600,000 ms is one hour.
            updateTimer = new System.Windows.Forms.Timer { Interval = 3600000 };
            updateTimer.Tick += CheckForUpdates;
            updateTimer.Start();

            // One-shot check 10 s after start: the handler stops its own timer before running, so
            // it fires once.
            var initialUpdateCheck = new System.Windows.Forms.Timer { Interval = 10000 };
            initialUpdateCheck.Tick += (s, e) => { initialUpdateCheck.Stop(); CheckForUpdates(null, null); };
            initialUpdateCheck.Start();

            // 86,400,000 ms is 24 hours. The refresh runs only while the agent is running and
            // reloads the selected system's map.
            dictSyncTimer = new System.Windows.Forms.Timer { Interval = 86400000 };
            dictSyncTimer.Tick += (s, e) => {
                if (isAgentRunning)
                {
                    string sys = comboSystem.SelectedIndex == 1 ? "rubezh" : comboSystem.SelectedIndex == 2 ? "strelets" : "orion";
                    LoadDictionary(sys);
                    LogToReports("AGENT", "Выполнено плановое обновление словарей с сервера.");
                }
            };
            dictSyncTimer.Start();
        }

        /// <summary>
        /// Walks grid rows, so from a pool thread it re-runs itself on the UI thread through
        /// Invoke. Returns the first non-empty token in column 1, or an empty string when there is
        /// none or anything throws.
        /// </summary>
        string GetFirstToken()
        {
            try
            {
                string token = ""; 
                if (this.InvokeRequired) { this.Invoke(new Action(() => token = GetFirstToken())); return token; }
                
                foreach (DataGridViewRow r in gridAgentObjects.Rows)
                {
                    if (!r.IsNewRow && r.Cells[1].Value != null)
                    {
                        string t = r.Cells[1].Value.ToString();
                        if (!string.IsNullOrEmpty(t)) return t;
                    }
                }
                return "";
            } catch { return ""; }
        }

        /// <summary>
        /// Holds one grid row's contact id and token, copied out so pool threads can use them
        /// without touching the grid.
        /// </summary>
        class AccountData { public string Cid; public string Token; }
        
        /// <summary>
        /// Collects, in grid order, the rows where both contact id and token are non-empty. Like
        /// GetFirstToken, it re-runs on the UI thread when called from elsewhere.
        /// </summary>
        List<AccountData> GetAllAccounts()
        {
            List<AccountData> list = new List<AccountData>();
            try
            {
                if (this.InvokeRequired) { this.Invoke(new Action(() => list = GetAllAccounts())); return list; }
                foreach (DataGridViewRow r in gridAgentObjects.Rows)
                {
                    if (!r.IsNewRow && r.Cells[0].Value != null && r.Cells[1].Value != null)
                    {
                        string cid = r.Cells[0].Value.ToString();
                        string tok = r.Cells[1].Value.ToString();
                        if (!string.IsNullOrEmpty(tok) && !string.IsNullOrEmpty(cid)) list.Add(new AccountData { Cid = cid, Token = tok });
                    }
                }
            }
            catch { }
            return list;
        }

        void SyncLogs(object sender, EventArgs e)
        {
            // The upload runs on a pool thread so the tick returns at once.
            ThreadPool.QueueUserWorkItem(state => 
            {
                try
                {
                    var accounts = GetAllAccounts();
                    // With no accounts the queue is dropped, so it does not keep growing while no
                    // object is configured.
                    if (accounts.Count == 0) { lock (logLock) { logQueue.Clear(); } return; }

                    List<string> currentLogs = new List<string>();
                    // Takes a snapshot and empties the queue under the lock, so lines logged
                    // during the upload go into the next batch. Lines from a failed send are not
                    // put back.
                    lock (logLock) 
                    { 
                        if (logQueue.Count == 0) return; 
                        currentLogs.AddRange(logQueue);
                        logQueue.Clear(); 
                    }

                    // Builds a JSON array of escaped strings. Two lines a and b give ["a","b"],
                    // wrapped as {"logs": ["a","b"]}.
                    StringBuilder sb = new StringBuilder();
                    sb.Append("[");
                    for (int i = 0; i < currentLogs.Count; i++)
                    {
                        sb.Append("\"").Append(EscapeJson(currentLogs[i])).Append("\"");
                        if (i < currentLogs.Count - 1) sb.Append(",");
                    }
                    sb.Append("]");
                    
                    string payload = string.Format("{{\"logs\": {0}}}", sb.ToString());

                    foreach (var acc in accounts)
                    {
                        // Sends the same batch to every account as a SYS/LOGS packet; one
                        // account's failure does not stop the others.
                        try { SendNxpPacket(acc.Cid, acc.Token, "SYS", "LOGS", payload); } catch { }
                    }
                }
                catch { }
            });
        }

        void CheckForUpdates(object sender, EventArgs e)
        {
            // Reads the checkbox on the UI thread, through Invoke when needed, before queueing the
            // HTTP work.
            bool isUpdateEnabled = false;
            if (this.InvokeRequired) { this.Invoke(new Action(() => { isUpdateEnabled = chkEnableAutoUpdate.Checked; })); }
            else { isUpdateEnabled = chkEnableAutoUpdate.Checked; }

            if (!isUpdateEnabled) return;

            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    string token = GetFirstToken();
                    if (string.IsNullOrEmpty(token)) return;

                    // On failure SendPostRequest returns a JSON error object without the update
                    // flag, so network errors end the check quietly.
                    string res = SendPostRequest(string.Format("{{\"action\": \"check_update\", \"token\": \"{0}\", \"version\": \"{1}\"}}", token, CurrentVersion));
                    if (res.Contains("\"update_available\":true"))
                    {
                        string urlTag = "\"download_url\":\"";
                        int idx = res.IndexOf(urlTag);
                        if (idx > -1) {
                            int start = idx + urlTag.Length;
                            int end = res.IndexOf("\"", start);
                            if (end > start) {
                                string fileUrl = res.Substring(start, end - start);
                                // Only URLs beginning with https: are accepted; any other URL is
                                // ignored without logging.
                                if (fileUrl.StartsWith("https:", StringComparison.OrdinalIgnoreCase)) PerformUpdate(fileUrl);
                            }
                        }
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// Runs on the pool thread from CheckForUpdates. Downloads the new build next to the
        /// running executable. Because a running exe cannot be overwritten, a batch script swaps
        /// the files after this process exits.
        /// </summary>
        void PerformUpdate(string url)
        {
            try
            {
                LogToReports("Система", "Доступно обновление! Скачивание...");
                string newFile = Path.Combine(Application.StartupPath, "ElreVo_new.exe");
                
                using (WebClient wc = new WebClient()) { wc.DownloadFile(url, newFile); }

                LogToReports("Система", "Обновление скачано. Идет перезапуск приложения...");
                string updaterBat = Path.Combine(Application.StartupPath, "updater.bat");
                string currentExe = Path.GetFileName(Application.ExecutablePath);
                
                StringBuilder bat = new StringBuilder();
                bat.AppendLine("@echo off");
                // The script waits 3 seconds for this process to exit, moves the new file over the
                // current exe name, starts it, then deletes itself; %~f0 is the script's own full
                // path. It runs in StartupPath, so the bare file names resolve there.
                bat.AppendLine("timeout /t 3 /nobreak > NUL");
                bat.AppendLine(string.Format("move /y \"ElreVo_new.exe\" \"{0}\"", currentExe));
                bat.AppendLine(string.Format("start \"\" \"{0}\"", currentExe));
                bat.AppendLine("del \"%~f0\"");

                File.WriteAllText(updaterBat, bat.ToString(), Encoding.GetEncoding(866));

                // Started without a window and without the shell, using StartupPath as the working
                // directory the script's relative names need.
                ProcessStartInfo psi = new ProcessStartInfo(updaterBat);
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                psi.WorkingDirectory = Application.StartupPath;
                Process.Start(psi);

                // Sets allowExit so FormClosing saves the settings instead of hiding the window.
                // The exit goes through Invoke because this runs off the UI thread.
                this.Invoke(new Action(() => { allowExit = true; Application.Exit(); }));
            }
            catch (Exception ex)
            {
                // The update is abandoned without a retry until the next hourly tick.
                LogToReports("Система", "Ошибка автообновления: " + ex.Message);
            }
        }

        // --- ИНТЕРФЕЙС AGENT SETUP UI ---
        void SetupAgentUI()
        {
            TabPage tabAgent = new TabPage("Lanvonix Agent (NXP)");
            chkEnableAgent = new CheckBox { Text = "Модуль Агента включен", Left = 10, Top = 10, Width = 190, Checked = true };
            // Turning the module off greys out its inputs, stops a running agent and saves. While
            // settings load, the save is skipped.
            chkEnableAgent.CheckedChanged += (s, e) => { 
                bool isChecked = chkEnableAgent.Checked; 
                btnStartAgent.Enabled = isChecked; 
                gridAgentObjects.Enabled = isChecked; 
                txtDbPass.Enabled = isChecked; 
                txtDbUser.Enabled = isChecked; 
                txtDbName.Enabled = isChecked; 
                txtDbPort.Enabled = isChecked;
                txtDbServer.Enabled = isChecked; 
                comboSystem.Enabled = isChecked; 
                if (!isChecked && isAgentRunning) ToggleAgent(false); 
                if (!isLoadingSettings) SaveSettings(); 
            };

            chkEnableAutoUpdate = new CheckBox { Text = "Автообновление", Left = 210, Top = 10, Width = 150, Checked = true };
            chkEnableAutoUpdate.CheckedChanged += (s, e) => { if (!isLoadingSettings) SaveSettings(); };

            comboSystem = new ComboBox { Left = 110, Top = 40, Width = 400, DropDownStyle = ComboBoxStyle.DropDownList };
            comboSystem.Items.AddRange(new object[] { "Орион Про (Болид - MS SQL)", "FireSec (Рубеж - PostgreSQL)", "Стрелец-Интеграл (Firebird)" });
            comboSystem.SelectedIndex = 0;
            // Switching systems reloads the dictionary and resets the shared integer cursor to 0.
            // The next agent start then takes the new database's current maximum instead of
            // reusing an id from the other system.
            comboSystem.SelectedIndexChanged += (s, e) => {
                if (!isLoadingSettings)
                {
                    string sys = comboSystem.SelectedIndex == 1 ? "rubezh" : comboSystem.SelectedIndex == 2 ? "strelets" : "orion";
                    LoadDictionary(sys);
                    lastRecordId = 0;
                }
            };

            txtDbServer = new TextBox { Left = 110, Top = 80, Width = 150, Text = "127.0.0.1" };
            // The defaults fit the SQL Server system; 1433 is the usual SQL Server port, though
            // only the PostgreSQL connection reads this box.
            txtDbPort = new TextBox { Left = 315, Top = 80, Width = 50, Text = "1433" };
            txtDbName = new TextBox { Left = 110, Top = 120, Width = 400, Text = "orion" };
            txtDbUser = new TextBox { Left = 110, Top = 160, Width = 150, Text = "sa" };
            txtDbPass = new TextBox { Left = 325, Top = 160, Width = 185, PasswordChar = '*', Text = "1" };

            // Column 0 is the contact id, column 1 the token used as the HMAC key, and column 2
            // the comma-separated section filter. The code reads these columns by position.
            gridAgentObjects = new DataGridView { Left = 10, Top = 210, Width = 540, Height = 200, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, AllowUserToAddRows = true, AllowUserToDeleteRows = true }; 
            gridAgentObjects.Columns.Add("ContactId", "Пультовой ID"); 
            gridAgentObjects.Columns.Add("Token", "Ключ PSK (Токен)"); 
            gridAgentObjects.Columns.Add("Sections", "Разделы (1-5, 8)");

            btnStartAgent = new Button { Text = "Запустить Агент (TCP-сокет)", Left = 10, Top = 420, Width = 540, Height = 45, Font = new Font("Arial", 10, FontStyle.Bold) }; 
            // Starting saves the settings first, so the registry matches what the agent will use.
            btnStartAgent.Click += (s, e) => { if (isAgentRunning) ToggleAgent(false); else { SaveSettings(); ToggleAgent(true); } };

            lblAgentDbStatus = new Label { Text = "БД: Ожидание", Left = 10, Top = 480, Width = 540 }; 
            lblAgentApiStatus = new Label { Text = "ПЦН: Ожидание", Left = 10, Top = 510, Width = 540 }; 
            Label howToUse = new Label { Text = "Описание: Чтение сигналов ОПС, маппинг через словари и передача на ПЦН по NXP v1.1", Left = 10, Top = 550, Width = 540, ForeColor = Color.Gray };

            tabAgent.Controls.AddRange(new Control[] {
                chkEnableAgent, chkEnableAutoUpdate, 
                new Label { Text = "Система ОПС:", Left = 10, Top = 45, Width = 90 }, comboSystem,
                new Label { Text = "Хост / IP:", Left = 10, Top = 85, Width = 90 }, txtDbServer, new Label { Text = "Порт:", Left = 270, Top = 85, Width = 40 }, txtDbPort,
                new Label { Text = "БД:", Left = 10, Top = 125, Width = 90 }, txtDbName,
                new Label { Text = "Логин SQL:", Left = 10, Top = 165, Width = 90 }, txtDbUser, new Label { Text = "Пароль:", Left = 270, Top = 165, Width = 50 }, txtDbPass,
                new Label { Text = "Объекты:", Left = 10, Top = 190, Width = 100 }, gridAgentObjects, btnStartAgent,
                lblAgentDbStatus, lblAgentApiStatus, howToUse
            });
            tabs.TabPages.Add(tabAgent);
        }

        // --- ИНТЕРФЕЙС WINCONTROL UI ---
        void SetupWinControlUI()
        {
            TabPage tabWC = new TabPage("WinControl Мониторинг");
            chkEnableWC = new CheckBox { Text = "Модуль WinControl включен", Left = 10, Top = 10, Width = 250, Checked = true };
            // Turning the watchdog off stops it and saves the checkbox. SaveSettingsWC saves the
            // path list on its own.
            chkEnableWC.CheckedChanged += (s, e) => { bool isChecked = chkEnableWC.Checked; gridWC.Enabled = btnAddWC.Enabled = btnDeleteWC.Enabled = isChecked; btnStartWC.Enabled = isChecked; if (!isChecked && isWCRunning) ToggleWC(false); if (!isLoadingSettings) SaveSettings(); };

            gridWC = new DataGridView { Left = 10, Top = 40, Width = 540, Height = 350, AllowUserToAddRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false };
            gridWC.Columns.Add("Path", "Путь к файлу");
            gridWC.Columns.Add("Process", "Процесс");
            gridWC.Columns.Add("Status", "Статус");
            
            DataGridViewButtonColumn btnLogCol = new DataGridViewButtonColumn { Name = "LogBtn", HeaderText = "Отчет", Text = "Смотреть", UseColumnTextForButtonValue = true };
            gridWC.Columns.Add(btnLogCol);

            // The Смотреть button opens <process>.log in Notepad, taking the name from the Process
            // column.
            gridWC.CellContentClick += (s, e) => {
                if (e.RowIndex >= 0 && e.ColumnIndex == gridWC.Columns["LogBtn"].Index)
                {
                    string procName = gridWC.Rows[e.RowIndex].Cells["Process"].Value?.ToString();
                    string logPath = Path.Combine(logsDirWC, procName + ".log");
                    if (File.Exists(logPath)) Process.Start("notepad.exe", logPath);
                    else MessageBox.Show("Отчет еще не создан.");
                }
            };

            // Editing a path while stopped re-derives the process name from the file name and
            // saves the list. For example, C:\x\app.exe gives app.
            gridWC.CellValueChanged += (s, e) => {
                if (e.ColumnIndex == 0 && e.RowIndex >= 0 && !isWCRunning) {
                    string path = gridWC.Rows[e.RowIndex].Cells["Path"].Value?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(path)) {
                        gridWC.Rows[e.RowIndex].Cells["Process"].Value = Path.GetFileNameWithoutExtension(path);
                        SaveSettingsWC();
                    }
                }
            };

            btnAddWC = new Button { Text = "Добавить", Left = 10, Top = 400, Width = 120, Height = 35 };
            btnAddWC.Click += (s, e) => {
                using (OpenFileDialog ofd = new OpenFileDialog { Filter = "Programs (*.exe)|*.exe" })
                {
                    // New rows start as Остановлен and are saved at once.
                    if (ofd.ShowDialog() == DialogResult.OK) { gridWC.Rows.Add(ofd.FileName, Path.GetFileNameWithoutExtension(ofd.FileName), "Остановлен"); SaveSettingsWC(); }
                }
            };

            btnDeleteWC = new Button { Text = "Удалить выбранное", Left = 140, Top = 400, Width = 150, Height = 35 };
            // The grid allows one selected row, so only that row is removed.
            btnDeleteWC.Click += (s, e) => { if (gridWC.SelectedRows.Count > 0) { gridWC.Rows.RemoveAt(gridWC.SelectedRows[0].Index); SaveSettingsWC(); } };

            btnStartWC = new Button { Text = "Запустить Мониторинг", Left = 300, Top = 400, Width = 250, Height = 35, Font = new Font("Arial", 10, FontStyle.Bold) };
            btnStartWC.Click += (s, e) => ToggleWC(!isWCRunning);
            
            Label lblHelpWC = new Label { Text = "Описание модуля: Контроль указанных процессов (защита от зависания и закрытия).", Left = 10, Top = 450, Width = 540, ForeColor = Color.Gray };

            tabWC.Controls.AddRange(new Control[] { chkEnableWC, gridWC, btnAddWC, btnDeleteWC, btnStartWC, lblHelpWC });
            tabs.TabPages.Add(tabWC);
            try { if (!Directory.Exists(logsDirWC)) Directory.CreateDirectory(logsDirWC); } catch { }

            // Once ToggleWC starts this timer, the watchdog checks every 5 s.
            monitorTimer = new System.Windows.Forms.Timer { Interval = 5000 };
            monitorTimer.Tick += MonitorTimer_Tick;
        }

        // --- ИНТЕРФЕЙС АВТОЗАПУСКА UI ---
        void SetupAutoStartUI()
        {
            TabPage tabAS = new TabPage("Автозапуск");
            chkEnableAS = new CheckBox { Text = "Модуль Автозапуска включен", Left = 10, Top = 10, Width = 250, Checked = true };
            // Turning the launcher off stops it if running and saves the checkbox state.
            chkEnableAS.CheckedChanged += (s, e) => { bool isChecked = chkEnableAS.Checked; gridAS.Enabled = isChecked; if (!isChecked && isASRunning) ToggleAS(false); if (!isLoadingSettings) SaveSettings(); };

            gridAS = new DataGridView { Left = 10, Top = 40, Width = 540, Height = 350, AllowUserToAddRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false };
            gridAS.Columns.Add("Path", "Путь / Конфигурация");
            gridAS.Columns.Add("Process", "Наименование / Статус контроля");
            gridAS.Columns.Add("Status", "Статус");

            // Double-clicking a sound: row while the launcher is stopped opens the sound dialog
            // with the parsed values. The setting and its display name are then rewritten.
            gridAS.CellDoubleClick += (s, e) => {
                if (e.RowIndex >= 0 && !isASRunning) {
                    string path = gridAS.Rows[e.RowIndex].Cells["Path"].Value?.ToString() ?? "";
                    if (path.StartsWith("sound:")) {
                        int v; bool m, p;
                        ParseSoundPath(path, out v, out m, out p);
                        using (var sf = new SoundSettingsForm(v, m, p)) {
                            if (sf.ShowDialog() == DialogResult.OK) {
                                // Booleans format as True or False; ParseSoundPath reads them back
                                // with bool.TryParse after lowercasing.
                                string newPath = string.Format("sound:vol={0};mute={1};persist={2}", sf.Volume, sf.IsMuted, sf.IsPersistent);
                                gridAS.Rows[e.RowIndex].Cells["Path"].Value = newPath;
                                gridAS.Rows[e.RowIndex].Cells["Process"].Value = FormatSoundName(newPath);
                                SaveSettingsAS();
                            }
                        }
                    }
                }
            };

            // Picks the display name by kind: sound settings, ms- URIs, existing folders, and
            // otherwise the file name without its extension.
            gridAS.CellValueChanged += (s, e) => {
                if (e.ColumnIndex == 0 && e.RowIndex >= 0 && !isASRunning) {
                    string path = gridAS.Rows[e.RowIndex].Cells["Path"].Value?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(path)) {
                        string name = "Процесс";
                        if (path.StartsWith("sound:")) name = FormatSoundName(path);
                        else if (path.StartsWith("ms-")) name = "Системное приложение";
                        else if (Directory.Exists(path)) name = new DirectoryInfo(path).Name;
                        else { try { name = Path.GetFileNameWithoutExtension(path); } catch { name = "Неизвестно"; } }
                        gridAS.Rows[e.RowIndex].Cells["Process"].Value = name;
                        SaveSettingsAS();
                    }
                }
            };

            btnAddAS = new Button { Text = "Добавить ▼", Left = 10, Top = 400, Width = 120, Height = 35 };
            // Every Add menu entry ends in AddASItem, which appends a stopped row and saves.
            var addMenu = new ContextMenu();
            addMenu.MenuItems.Add("Программа (.exe)", (s, e) => {
                using (OpenFileDialog ofd = new OpenFileDialog { Filter = "Programs (*.exe)|*.exe" })
                {
                    if (ofd.ShowDialog() == DialogResult.OK) AddASItem(ofd.FileName, Path.GetFileNameWithoutExtension(ofd.FileName));
                }
            });
            addMenu.MenuItems.Add("Папка", (s, e) => {
                using (FolderBrowserDialog fbd = new FolderBrowserDialog { Description = "Выберите папку для автозапуска" })
                {
                    if (fbd.ShowDialog() == DialogResult.OK) AddASItem(fbd.SelectedPath, new DirectoryInfo(fbd.SelectedPath).Name);
                }
            });
            addMenu.MenuItems.Add("Параметры звука (Громкость / Mute)", (s, e) => {
                using (var sf = new SoundSettingsForm(50, false, false)) {
                    if (sf.ShowDialog() == DialogResult.OK) {
                        string path = string.Format("sound:vol={0};mute={1};persist={2}", sf.Volume, sf.IsMuted, sf.IsPersistent);
                        AddASItem(path, FormatSoundName(path));
                    }
                }
            });
            
            var sysSettings = new MenuItem("Системные параметры / Приложения");
            // Settings pages are stored as ms-settings or ms-phone-link URIs, which ASTimer_Tick
            // later opens through the shell.
            sysSettings.MenuItems.Add("Bluetooth и устройства", (s, e) => AddASItem("ms-settings:bluetooth", "Настройки Bluetooth"));
            sysSettings.MenuItems.Add("Связь с телефоном (Phone Link)", (s, e) => AddASItem("ms-phone-link:", "Связь с телефоном"));
            sysSettings.MenuItems.Add("Дисплей", (s, e) => AddASItem("ms-settings:display", "Настройки дисплея"));
            sysSettings.MenuItems.Add("Сеть и интернет", (s, e) => AddASItem("ms-settings:network", "Сеть и интернет"));
            sysSettings.MenuItems.Add("Звук", (s, e) => AddASItem("ms-settings:sound", "Настройки звука"));
            sysSettings.MenuItems.Add("Устройства и принтеры", (s, e) => AddASItem("ms-settings:printers", "Принтеры"));
            addMenu.MenuItems.Add(sysSettings);

            // Shows the menu just below the button.
            btnAddAS.Click += (s, e) => addMenu.Show(btnAddAS, new Point(0, btnAddAS.Height));

            btnDeleteAS = new Button { Text = "Удалить выбранное", Left = 140, Top = 400, Width = 150, Height = 35 };
            btnDeleteAS.Click += (s, e) => { if (gridAS.SelectedRows.Count > 0) { gridAS.Rows.RemoveAt(gridAS.SelectedRows[0].Index); SaveSettingsAS(); } };

            btnStartAS = new Button { Text = "Запустить Автозапуск", Left = 300, Top = 400, Width = 250, Height = 35, Font = new Font("Arial", 10, FontStyle.Bold) };
            btnStartAS.Click += (s, e) => ToggleAS(!isASRunning);
            
            Label lblHelpAS = new Label { Text = "Описание модуля: Запуск приложений, папок и управление звуком при старте. Параметр \"постоянно\" поддерживает заданный уровень звука.", Left = 10, Top = 450, Width = 540, Height = 40, ForeColor = Color.Gray };
            tabAS.Controls.AddRange(new Control[] { chkEnableAS, gridAS, btnAddAS, btnDeleteAS, btnStartAS, lblHelpAS });
            tabs.TabPages.Add(tabAS);

            // While running, the launcher makes one pass every 10 s.
            asTimer = new System.Windows.Forms.Timer { Interval = 10000 };
            asTimer.Tick += ASTimer_Tick;
        }

        void AddASItem(string path, string name) {
            // Each new row starts as Остановлен and the list file is rewritten at once.
            gridAS.Rows.Add(path, name, "Остановлен");
            SaveSettingsAS();
        }

        /// <summary>
        /// Example: sound:vol=30;mute=True;persist=False gives "Звук: 30% (Без звука, Однократно)".
        /// </summary>
        string FormatSoundName(string path) {
            int v; bool m, p;
            ParseSoundPath(path, out v, out m, out p);
            return string.Format("Звук: {0}% ({1}, {2})", v, m ? "Без звука" : "Звук ВКЛ", p ? "Постоянно" : "Однократно");
        }

        /// <summary>
        /// Defaults are 50, false and false. Unknown keys and pairs without exactly one "=" leave
        /// them unchanged. A failed int or bool TryParse resets that value to 0 or false.
        /// </summary>
        static void ParseSoundPath(string path, out int vol, out bool mute, out bool persist) {
            vol = 50; mute = false; persist = false;
            if (!path.StartsWith("sound:")) return;
            // Skips the 6-character "sound:" prefix and splits the rest on ";".
            string[] parts = path.Substring(6).Split(';');
            foreach (string s in parts) {
                var kv = s.Split('=');
                if (kv.Length == 2) {
                    string k = kv[0].Trim().ToLower(); string v = kv[1].Trim().ToLower();
                    if (k == "vol") int.TryParse(v, out vol);
                    else if (k == "mute") bool.TryParse(v, out mute);
                    else if (k == "persist") bool.TryParse(v, out persist);
                }
            }
        }

        // --- ТРЕЙ (Фоновый режим) ---
        void SetupTray()
        {
            // Menu indices 0 to 3 follow the order in which the Setup methods added the tab pages.
            ContextMenu trayMenu = new ContextMenu();
            trayMenu.MenuItems.Add("Открыть Агент", (s, e) => { tabs.SelectedIndex = 0; ShowForm(); });
            trayMenu.MenuItems.Add("Открыть WinControl", (s, e) => { tabs.SelectedIndex = 1; ShowForm(); });
            trayMenu.MenuItems.Add("Открыть Автозапуск", (s, e) => { tabs.SelectedIndex = 2; ShowForm(); });
            trayMenu.MenuItems.Add("Открыть Отчёты", (s, e) => { tabs.SelectedIndex = 3; ShowForm(); });
            trayMenu.MenuItems.Add("-");
            // Exit asks for confirmation and sets allowExit, so FormClosing saves instead of
            // cancelling.
            trayMenu.MenuItems.Add("Выход", (s, e) => {
                if (MessageBox.Show("Вы точно хотите остановить службы и выйти из программы?", "Подтверждение", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes) { allowExit = true; Application.Exit(); }
            });

            trayIcon = new NotifyIcon { Text = string.Format("ElreVo v{0}", CurrentVersion), Visible = true, ContextMenu = trayMenu };
            // Falls back to the stock shield icon when the exe icon cannot be extracted.
            try { trayIcon.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { trayIcon.Icon = SystemIcons.Shield; }
            trayIcon.DoubleClick += (s, e) => ShowForm();

            // A user close only hides the window to the tray. Any other close reason, or a close
            // with allowExit set, saves the registry settings and both list files.
            this.FormClosing += (s, e) => { 
                if (e.CloseReason == CloseReason.UserClosing && !allowExit) { 
                    e.Cancel = true; 
                    this.Hide(); 
                    this.ShowInTaskbar = false; 
                } else { 
                    SaveSettings(); 
                    SaveSettingsWC(); 
                    SaveSettingsAS(); 
                } 
            };
        }

        /// <summary>
        /// Reverses the tray hiding: shows the window, restores it from minimized and puts it back
        /// in the taskbar.
        /// </summary>
        void ShowForm() { this.Show(); this.WindowState = FormWindowState.Normal; this.ShowInTaskbar = true; this.BringToFront(); }

        // ======================================================================
        // NXP ПРОТОКОЛ МЕТОДЫ
        // ======================================================================
        string SendNxpPacket(string contactId, string token, string systemId, string eventCode, string payloadJson)
        {
            // Builds the header cid;system;seq;unixSeconds;event and signs header|payload with
            // HMAC-SHA256 keyed by the token. Sends header|payload|hexhash framed by 0x02 and
            // 0x03, one new TCP connection per packet.
            try
            {
                // Left-pads the contact id with zeros to 8 characters: "1234" becomes "00001234".
                // Longer ids stay as they are.
                string cid = contactId.PadLeft(8, '0');
                // Random value from 1000 to 9998 written as four uppercase hex digits; 1000 gives
                // 03E8.
                string seq = new Random().Next(1000, 9999).ToString("X4");
                // Unix time in whole seconds, UTC.
                long ts = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
                
                string header = string.Format("{0};{1};{2};{3};{4}", cid, systemId, seq, ts, eventCode);
                string rawPacket = string.Format("{0}|{1}", header, payloadJson);

                string hash = "";
                using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(token)))
                {
                    byte[] hashBytes = hmac.ComputeHash(Encoding.UTF8.GetBytes(rawPacket));
                    // The hash becomes 64 lowercase hex characters without dashes.
                    hash = BitConverter.ToString(hashBytes).Replace("-", "").ToLower();
                }

                string signedPacket = string.Format("{0}|{1}|{2}", header, payloadJson, hash);

                using (TcpClient client = new TcpClient())
                {
                    // The 4 s send and receive timeouts limit how long one packet can hold up the
                    // calling thread once connected.
                    client.ReceiveTimeout = 4000;
                    client.SendTimeout = 4000;
                    client.Connect(NxpHost, NxpPort);

                    using (NetworkStream stream = client.GetStream())
                    {
                        byte[] body = Encoding.UTF8.GetBytes(signedPacket);
                        // The frame is STX, the UTF-8 body, then ETX, so an n-byte body fills an
                        // n+2 byte buffer.
                        byte[] buffer = new byte[body.Length + 2];
                        buffer[0] = 0x02;
                        Array.Copy(body, 0, buffer, 1, body.Length);
                        buffer[buffer.Length - 1] = 0x03;

                        stream.Write(buffer, 0, buffer.Length);

                        byte[] respBuf = new byte[1024];
                        // Reads one chunk of up to 1024 bytes and treats it as the whole reply.
                        int read = stream.Read(respBuf, 0, respBuf.Length);
                        if (read > 0)
                        {
                            string resp = Encoding.UTF8.GetString(respBuf, 0, read);
                            // A reply holding ACK together with OK or ERR_TS returns SUCCESS.
                            // Other replies return "ОШИБКА: " plus the text with framing bytes
                            // removed. Exceptions return "ОШИБКА СЕТИ: ", which ProcessEventAgent
                            // treats as undelivered.
                            if (resp.Contains("ACK") && (resp.Contains("OK") || resp.Contains("ERR_TS")))
                                return "SUCCESS";
                            else return "ОШИБКА: " + resp.Replace(((char)0x02).ToString(), "").Replace(((char)0x03).ToString(), "");
                        }
                        return "ОШИБКА: Нет ответа от TCP-сервера";
                    }
                }
            }
            catch (Exception ex)
            {
                return "ОШИБКА СЕТИ: " + ex.Message;
            }
        }
        // ======================================================================

        void ToggleAgent(bool state)
        {
            // Refuses to start without at least one object row that has a token.
            if (state && !HasAgentObjects()) { MessageBox.Show("Добавьте объекты!"); return; }
            
            isAgentRunning = state;
            
            // The grid and connection inputs stay locked while running, because the poller reads
            // them directly from the controls.
            gridAgentObjects.Enabled = !state; 
            txtDbPass.Enabled = !state; 
            txtDbUser.Enabled = !state; 
            txtDbName.Enabled = !state; 
            txtDbPort.Enabled = !state;
            txtDbServer.Enabled = !state; 
            comboSystem.Enabled = !state;

            if (state)
            {
                btnStartAgent.Text = "Остановить Агент (TCP-сокет)"; 
                btnStartAgent.BackColor = Color.LightSalmon; 
                lblAgentStatusTop.Text = "Агент: РАБОТАЕТ"; 
                lblAgentStatusTop.ForeColor = Color.LightGreen;

                // Index 1 selects rubezh, index 2 strelets, and anything else orion.
                string systemName = comboSystem.SelectedIndex == 1 ? "rubezh" : comboSystem.SelectedIndex == 2 ? "strelets" : "orion";
                LoadDictionary(systemName);

                LogToReports("AGENT", "Служба агента (NXP Protocol) ЗАПУЩЕНА. Словарь: " + systemName);

                // Resetting the init flags and detected column names makes the next poll detect
                // the schema again. If the cursor is empty or zero, it also jumps to the current
                // maximum.
                orionInitDone = false; 
                rubezhInitDone = false; 
                streletsInitDone = false;
                orionPrimaryKey = "";
                orionEventCol = "";
                
                // The first poll comes 2 s after start; PollDatabase restarts this timer only
                // after each read finishes.
                pollTimer = new System.Windows.Forms.Timer { Interval = 2000 }; 
                pollTimer.Tick += PollDatabase; 
                pollTimer.Start();
                
                pingTimer = new System.Windows.Forms.Timer { Interval = 30000 }; 
                pingTimer.Tick += AgentSendPing; 
                pingTimer.Start();

                // HEALTH PULSE ОПРОС КАЖДЫЕ 5 МИНУТ (300 000 мс)
                healthTimer = new System.Windows.Forms.Timer { Interval = 300000 };
                healthTimer.Tick += AgentHealthCheck;
                healthTimer.Start();

                // Sends a first ping at once instead of waiting 30 s.
                AgentSendPing(null, null);
            }
            else
            {
                btnStartAgent.Text = "Запустить Агент (TCP-сокет)"; 
                btnStartAgent.BackColor = SystemColors.Control; 
                lblAgentStatusTop.Text = "Агент: Выкл"; 
                lblAgentStatusTop.ForeColor = Color.LightGray; 
                lblAgentDbStatus.Text = "БД: Остановлено"; 
                lblAgentApiStatus.Text = "ПЦН: Остановлено";
                // Stopping halts all three timers. A read or send already running on a pool thread
                // still completes.
                LogToReports("AGENT", "Служба агента ОСТАНОВЛЕНА.");
                
                if (pollTimer != null) pollTimer.Stop(); 
                if (pingTimer != null) pingTimer.Stop();
                if (healthTimer != null) healthTimer.Stop();
            }
        }

        // Регулярный Health Check пульсирует каждые 5 минут независимо от событий
        void AgentHealthCheck(object sender, EventArgs e)
        {
            // Every 5 minutes each account gets a SYS/HEALTH packet. It carries free disk space in
            // whole GiB (bytes / 1,073,741,824) and free physical memory in whole MiB (bytes /
            // 1,048,576); 53,687,091,200 free bytes report as 50.
            if (!isAgentRunning) return;
            foreach (DataGridViewRow row in gridAgentObjects.Rows)
            {
                try
                {
                    if (row.IsNewRow) continue;
                    string cid = row.Cells[0].Value != null ? row.Cells[0].Value.ToString() : "";
                    string tok = row.Cells[1].Value != null ? row.Cells[1].Value.ToString() : "";
                    if (string.IsNullOrEmpty(tok) || string.IsNullOrEmpty(cid)) continue;

                    string payload = string.Format("{{\"hdd_free_gb\": {0}, \"ram_free_mb\": {1}, \"software_running\": true}}", new DriveInfo(Path.GetPathRoot(Application.StartupPath)).AvailableFreeSpace / 1073741824, new Microsoft.VisualBasic.Devices.ComputerInfo().AvailablePhysicalMemory / 1048576);
                    // cid, tok and payload are locals of each iteration, so each queued send
                    // captures its own row's values.
                    ThreadPool.QueueUserWorkItem(state => SendNxpPacket(cid, tok, "SYS", "HEALTH", payload));
                }
                catch { }
            }
        }

        void AgentSendPing(object sender, EventArgs e)
        {
            // Every 30 s each account gets a SYS/PING carrying the last database state set by the
            // poller.
            if (!isAgentRunning) return;
            foreach (DataGridViewRow row in gridAgentObjects.Rows)
            {
                try
                {
                    if (row.IsNewRow) continue;
                    string cid = row.Cells[0].Value != null ? row.Cells[0].Value.ToString() : "";
                    string tok = row.Cells[1].Value != null ? row.Cells[1].Value.ToString() : "";
                    if (string.IsNullOrEmpty(tok) || string.IsNullOrEmpty(cid)) continue;

                    // dbErrorMsg is escaped because it holds raw exception text from the database
                    // driver.
                    string payload = string.Format("{{\"db_ok\": {0}, \"db_error\": \"{1}\"}}", isDbOk.ToString().ToLower(), EscapeJson(dbErrorMsg));
                    ThreadPool.QueueUserWorkItem(state =>
                    {
                        try
                        {
                            string resp = SendNxpPacket(cid, tok, "SYS", "PING", payload);

                            if (resp == "SUCCESS")
                            {
                                // All accounts share one status label, so with several accounts it
                                // shows whichever reply finished last.
                                this.Invoke(new Action(() => {
                                    lblAgentApiStatus.Text = string.Format("ПЦН: НОРМА (NXP Socket, ID: {0})", cid);
                                    lblAgentApiStatus.ForeColor = Color.Green;
                                }));
                            }
                            else
                            {
                                this.Invoke(new Action(() => {
                                    lblAgentApiStatus.Text = string.Format("ПЦН: ОШИБКА NXP (ID: {0})", cid);
                                    lblAgentApiStatus.ForeColor = Color.Red;
                                }));
                            }
                        }
                        catch { }
                    });
                }
                catch { }
            }
        }

        void PollDatabase(object sender, EventArgs e)
        {
            // Stops its timer while the read runs and restarts it through Invoke afterwards. Reads
            // therefore never overlap, and the 2 s gap counts from the end of the previous read.
            if (!isAgentRunning) return;
            pollTimer.Stop();

            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    try
                    {
                        // Dispatch follows the combo index 0, 1 or 2, read from the pool thread.
                        if (comboSystem.SelectedIndex == 0) ReadOrionDatabase();
                        else if (comboSystem.SelectedIndex == 1) ReadRubezhDatabase();
                        else if (comboSystem.SelectedIndex == 2) ReadStreletsDatabase();
                    }
                    catch (Exception ex)
                    {
                        // A connection or query failure marks the database down for the next ping
                        // and shows the message. The cursor is not changed here.
                        isDbOk = false;
                        dbErrorMsg = ex.Message;
                        this.Invoke(new Action(() => {
                            lblAgentDbStatus.Text = "БД ОШИБКА: " + ex.Message;
                            lblAgentDbStatus.ForeColor = Color.Red;
                        }));
                    }

                    // The restart checks isAgentRunning again, so a stop during the read leaves
                    // the timer stopped.
                    this.Invoke(new Action(() => { if (isAgentRunning) pollTimer.Start(); }));
                }
                catch { }
            });
        }

        /// <summary>
        /// Tries the column names in order and returns the text of the first one that exists with a
        /// non-null value. A missing column makes GetOrdinal throw IndexOutOfRangeException, which
        /// is skipped. Returns an empty string when none match.
        /// </summary>
        string GetDbString(IDataRecord reader, params string[] columnNames)
        {
            foreach (string name in columnNames)
            {
                try
                {
                    int ordinal = reader.GetOrdinal(name);
                    if (!reader.IsDBNull(ordinal)) return reader.GetValue(ordinal).ToString();
                }
                catch (IndexOutOfRangeException) { }
            }
            return "";
        }

        /// <summary>
        /// Reads up to 50 pLogData rows beyond lastOrionId, forwards each one, and saves the cursor
        /// to the registry after the batch.
        /// </summary>
        void ReadOrionDatabase()
        {
            string connStr = string.Format("Provider=SQLOLEDB;Data Source={0};Initial Catalog={1};User ID={2};Password={3};", txtDbServer.Text.Trim(), txtDbName.Text.Trim(), txtDbUser.Text.Trim(), txtDbPass.Text.Trim());
            using (OleDbConnection conn = new OleDbConnection(connStr))
            {
                conn.Open();
                isDbOk = true;
                dbErrorMsg = "";
                this.Invoke(new Action(() => {
                    lblAgentDbStatus.Text = "ПОДКЛЮЧЕНО К ОРИОНУ"; 
                    lblAgentDbStatus.ForeColor = Color.Green;
                }));

                // Detection runs once per start: a SchemaOnly read lists the column names,
                // lowercased for comparison.
                if (string.IsNullOrEmpty(orionPrimaryKey))
                {
                    using (OleDbCommand detectCmd = new OleDbCommand("SELECT TOP 1 * FROM pLogData", conn))
                    using (OleDbDataReader schemaReader = detectCmd.ExecuteReader(System.Data.CommandBehavior.SchemaOnly))
                    {
                        List<string> cols = new List<string>();
                        for (int i = 0; i < schemaReader.FieldCount; i++) cols.Add(schemaReader.GetName(i).ToLower());
                        
                        // Key preference is IdLogData, then IdTime, EventIndex and finally
                        // TimeVal. The event column is Event, else EventCode.
                        if (cols.Contains("idlogdata")) orionPrimaryKey = "IdLogData";
                        else if (cols.Contains("idtime")) orionPrimaryKey = "IdTime";
                        else if (cols.Contains("eventindex")) orionPrimaryKey = "EventIndex";
                        else orionPrimaryKey = "TimeVal";

                        if (cols.Contains("event")) orionEventCol = "Event";
                        else if (cols.Contains("eventcode")) orionEventCol = "EventCode";
                        else orionEventCol = "Event";
                    }
                }

                // A key whose name contains time or date is compared as a datetime: IdTime and
                // TimeVal are time-based, IdLogData and EventIndex are not.
                bool isTimeBased = orionPrimaryKey.ToLower().Contains("time") || orionPrimaryKey.ToLower().Contains("date");

                // On the first poll after start with no saved cursor, records the table's current
                // maximum and returns. Events already in the log are therefore not forwarded.
                if (!orionInitDone && (string.IsNullOrEmpty(lastOrionId) || lastOrionId == "0"))
                {
                    orionInitDone = true;
                    using (OleDbCommand cmdMax = new OleDbCommand(string.Format("SELECT MAX({0}) FROM pLogData WITH (NOLOCK)", orionPrimaryKey), conn))
                    {
                        object maxRes = cmdMax.ExecuteScalar();
                        if (maxRes != null && maxRes != DBNull.Value) 
                        {
                            // Datetimes are written as yyyy-MM-dd HH:mm:ss.fff, which the query
                            // below converts back with CONVERT style 121.
                            lastOrionId = maxRes is DateTime dt ? dt.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture) : maxRes.ToString();
                        }
                        else 
                        {
                            // For an empty table, starts from a floor value below any real key.
                            lastOrionId = isTimeBased ? "1990-01-01 00:00:00.000" : "0";
                        }
                    }
                    using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(RegPath)) { if (rk != null) rk.SetValue("LastOrionId", lastOrionId); }
                    return;
                }

                // The cursor is bound as a text parameter; for time-based keys it is converted to
                // datetime in SQL.
                string sqlCondition = isTimeBased ? "CONVERT(datetime, ?, 121)" : "?";
                // Ascending order with TOP 50 moves the cursor row by row, so a backlog drains
                // over several polls.
                string sql = string.Format("SELECT TOP 50 * FROM pLogData p WITH (NOLOCK) WHERE p.{0} > {1} ORDER BY p.{0} ASC", orionPrimaryKey, sqlCondition);

                using (OleDbCommand cmd = new OleDbCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@lastOrionId", lastOrionId);
                    using (OleDbDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            object pkVal = reader[orionPrimaryKey];
                            string rowId = pkVal is DateTime ? ((DateTime)pkVal).ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture) : pkVal.ToString();

                            string codeStr = GetDbString(reader, orionEventCol, "Event", "EventCode");
                            string desc = GetDbString(reader, "EventDesc", "EventName", "Message");
                            string dev = GetDbString(reader, "Computer", "Device", "DeviceName");
                            string zoneStr = GetDbString(reader, "HozOrgan", "Section", "Zone");
                            
                            int sec = 0; 
                            // A non-numeric zone gives section 0.
                            int.TryParse(zoneStr, out sec);
                            
                            DateTime t = DateTime.Now; 
                            // Falls back to the current time when TimeVal is missing or not a
                            // date.
                            try { t = Convert.ToDateTime(reader["TimeVal"]); } catch { }

                            string transCode = TranslateToLanvonixCode(codeStr, "orion", desc);
                            // A network-level failure stops the loop before the cursor moves, so
                            // that row is read again on the next poll.
                            if (!ProcessEventAgent(0, t.ToString("yyyy-MM-dd HH:mm:ss"), transCode, desc, dev, zoneStr, "", sec, "orion")) break;
                            lastOrionId = rowId;
                        }
                    }
                }
                // Saved even after a partial batch, so a restart resumes after the last delivered
                // row.
                using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(RegPath)) { if (rk != null) rk.SetValue("LastOrionId", lastOrionId); }
            }
        }

        void ReadRubezhDatabase()
        {
            // The connection string sets a 5 s timeout and is the only one that uses the port box.
            string connStr = string.Format("Server={0};Port={1};Database={2};User Id={3};Password={4};Timeout=5;", txtDbServer.Text, txtDbPort.Text, txtDbName.Text, txtDbUser.Text, txtDbPass.Text);
            using (var conn = new NpgsqlConnection(connStr))
            {
                conn.Open();
                isDbOk = true;
                dbErrorMsg = "";
                this.Invoke(new Action(() => {
                    lblAgentDbStatus.Text = "БД: Рубеж ОК"; 
                    lblAgentDbStatus.ForeColor = Color.Green;
                }));

                // When the cursor is 0 on the first poll after start, jumps to MAX(id), or stays 0
                // for an empty table, and returns without sending.
                if (!rubezhInitDone && lastRecordId == 0)
                {
                    rubezhInitDone = true;
                    using (var cmdMax = new NpgsqlCommand("SELECT MAX(id) FROM events", conn))
                    {
                        object maxRes = cmdMax.ExecuteScalar();
                        if (maxRes != null && maxRes != DBNull.Value) lastRecordId = Convert.ToInt32(maxRes);
                    }
                    using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(RegPath)) { if (rk != null) rk.SetValue("LastRecordId", lastRecordId); }
                    return;
                }

                // Ascending id order with LIMIT 50 lets the integer cursor advance one event at a
                // time.
                string sql = "SELECT id, event_time, code, description, zone_id, device_name FROM events WHERE id > @lastId ORDER BY id ASC LIMIT 50";
                using (var cmd = new NpgsqlCommand(sql, conn))
                {
                    cmd.Parameters.Add(new NpgsqlParameter("@lastId", lastRecordId));
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            int id = Convert.ToInt32(reader["id"]);
                            string codeStr = reader["code"] != DBNull.Value ? reader["code"].ToString() : "";
                            string desc = reader["description"] != DBNull.Value ? reader["description"].ToString() : "";
                            string dev = reader["device_name"] != DBNull.Value ? reader["device_name"].ToString() : "";
                            int sec = reader["zone_id"] != DBNull.Value ? Convert.ToInt32(reader["zone_id"]) : 0;

                            string transCode = TranslateToLanvonixCode(codeStr, "rubezh", desc);
                            // zone_id is both the section used for filtering and, as text, the
                            // zone field.
                            if (!ProcessEventAgent(id, Convert.ToDateTime(reader["event_time"]).ToString("yyyy-MM-dd HH:mm:ss"), transCode, desc, dev, sec.ToString(), "", sec, "rubezh")) break;
                            // The cursor advances only after delivery was not refused at network
                            // level.
                            lastRecordId = id;
                        }
                    }
                }
                using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(RegPath)) { if (rk != null) rk.SetValue("LastRecordId", lastRecordId); }
            }
        }

        void ReadStreletsDatabase()
        {
            // Firebird connection with UTF8 charset; the port box is not used.
            string connStr = string.Format("Server={0};Database={1};User={2};Password={3};Charset=UTF8;", txtDbServer.Text, txtDbName.Text, txtDbUser.Text, txtDbPass.Text);
            using (var conn = new FbConnection(connStr))
            {
                conn.Open();
                isDbOk = true;
                dbErrorMsg = "";
                this.Invoke(new Action(() => {
                    lblAgentDbStatus.Text = "БД: Стрелец ОК"; 
                    lblAgentDbStatus.ForeColor = Color.Green;
                }));

                // Same one-time jump as the PostgreSQL reader, sharing lastRecordId.
                if (!streletsInitDone && lastRecordId == 0)
                {
                    streletsInitDone = true;
                    using (var cmdMax = new FbCommand("SELECT MAX(ID) FROM JOURNAL", conn))
                    {
                        object maxRes = cmdMax.ExecuteScalar();
                        if (maxRes != null && maxRes != DBNull.Value) lastRecordId = Convert.ToInt32(maxRes);
                    }
                    using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(RegPath)) { if (rk != null) rk.SetValue("LastRecordId", lastRecordId); }
                    return;
                }

                string sql = "SELECT FIRST 50 ID, EVENT_TIME, EVENT_CODE, MESSAGE, OBJECT_ID FROM JOURNAL WHERE ID > @lastId ORDER BY ID ASC";
                using (var cmd = new FbCommand(sql, conn))
                {
                    cmd.Parameters.Add(new FbParameter("@lastId", lastRecordId));
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            int id = Convert.ToInt32(reader["ID"]);
                            string codeStr = reader["EVENT_CODE"] != DBNull.Value ? reader["EVENT_CODE"].ToString() : "";
                            string msg = reader["MESSAGE"] != DBNull.Value ? reader["MESSAGE"].ToString() : "";
                            int sec = reader["OBJECT_ID"] != DBNull.Value ? Convert.ToInt32(reader["OBJECT_ID"]) : 0;

                            string transCode = TranslateToLanvonixCode(codeStr, "strelets", msg);
                            // No device or zone text is sent for this system; OBJECT_ID is the
                            // section used for filtering.
                            if (!ProcessEventAgent(id, Convert.ToDateTime(reader["EVENT_TIME"]).ToString("yyyy-MM-dd HH:mm:ss"), transCode, msg, "", "", "", sec, "strelets")) break;
                            lastRecordId = id;
                        }
                    }
                }
                using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(RegPath)) { if (rk != null) rk.SetValue("LastRecordId", lastRecordId); }
            }
        }

        /// <summary>
        /// Sends one event to every object row whose section filter matches. Returns false only
        /// when a send failed at network level, so the caller stops and retries the event. Server
        /// rejections count as handled. A retry resends the whole event, so accounts that already
        /// got it receive it again.
        /// </summary>
        bool ProcessEventAgent(int eventId, string timeStr, string lanvonixCode, string desc, string dev, string zone, string remark, int sectionId, string systemName)
        {
            // System tag for the packet header: BLD, RBZ or STR.
            string systemTag = systemName == "orion" ? "BLD" : systemName == "rubezh" ? "RBZ" : "STR";
            bool delivered = true;
            foreach (DataGridViewRow row in gridAgentObjects.Rows)
            {
                if (row.IsNewRow) continue;
                
                string cid = row.Cells[0].Value != null ? row.Cells[0].Value.ToString() : "";
                string tok = row.Cells[1].Value != null ? row.Cells[1].Value.ToString() : "";
                string sections = row.Cells[2].Value != null ? row.Cells[2].Value.ToString() : "";
                if (string.IsNullOrEmpty(tok) || string.IsNullOrEmpty(cid)) continue;
                
                // An empty section cell matches everything. Otherwise comma-separated entries are
                // compared as text: "2, 8" matches sectionId 8 but not 3.
                bool match = string.IsNullOrWhiteSpace(sections);
                if (!match) 
                    foreach (string s in sections.Split(',')) 
                        if (s.Trim() == sectionId.ToString()) { match = true; break; }
                
                if (match)
                {
                    List<string> payloadParts = new List<string>();
                    // For id 5 with only a description the payload is
                    // {"raw_id":5,"time":"...","desc":"..."}; empty optional fields are left out.
                    payloadParts.Add(string.Format("\"raw_id\":{0}", eventId));
                    payloadParts.Add(string.Format("\"time\":\"{0}\"", timeStr));
                    if (!string.IsNullOrEmpty(desc)) payloadParts.Add(string.Format("\"desc\":\"{0}\"", EscapeJson(desc)));
                    if (!string.IsNullOrEmpty(dev)) payloadParts.Add(string.Format("\"dev\":\"{0}\"", EscapeJson(dev)));
                    if (!string.IsNullOrEmpty(zone)) payloadParts.Add(string.Format("\"z\":\"{0}\"", EscapeJson(zone)));
                    
                    string pJson = "{" + string.Join(",", payloadParts.ToArray()) + "}";

                    // Sent synchronously on the polling thread, so each matching account adds its
                    // connect and socket time to the poll.
                    string resp = SendNxpPacket(cid, tok, systemTag, lanvonixCode, pJson);
                    // ПЦН не ответил (сеть): событие не передано, позиция не сдвигается, повтор на следующем опросе
                    if (resp.StartsWith("ОШИБКА СЕТИ") || resp == "ОШИБКА: Нет ответа от TCP-сервера") delivered = false;
                    if (resp == "SUCCESS") 
                    {
                        this.Invoke(new Action(() => {
                            lblAgentApiStatus.Text = "ПЦН: Сигнал передан (Код Zalmezo: " + lanvonixCode + ")";
                            lblAgentApiStatus.ForeColor = Color.Blue;
                        }));
                        LogToReports("AGENT", string.Format("Сигнал отправлен [Система: {0}] Код Zalmezo: {1} ({2})", systemTag, lanvonixCode, desc));
                    }
                    else 
                    {
                        this.Invoke(new Action(() => {
                            lblAgentApiStatus.Text = "ОШИБКА NXP: " + resp;
                            lblAgentApiStatus.ForeColor = Color.Red;
                        }));
                    }
                }
            }
            return delivered;
        }

        // --- ЛОГИКА WINCONTROL ---
        void ToggleWC(bool state) {
            // While running, the grid is read-only except the log-button column, and add and
            // delete are disabled so the list stays fixed under the timer. Stopping marks every
            // row Остановлен.
            isWCRunning = state; gridWC.ReadOnly = state; gridWC.Columns["LogBtn"].ReadOnly = false; btnAddWC.Enabled = btnDeleteWC.Enabled = !state;
            if (state) { btnStartWC.Text = "Остановить Мониторинг"; btnStartWC.BackColor = Color.LightSalmon; lblWCStatusTop.Text = "WinControl: РАБОТАЕТ"; lblWCStatusTop.ForeColor = Color.LightGreen; monitorTimer.Start(); LogSystemWC("Мониторинг процессов ЗАПУЩЕН"); }
            else { btnStartWC.Text = "Запустить Мониторинг"; btnStartWC.BackColor = SystemColors.Control; lblWCStatusTop.Text = "WinControl: Выкл"; lblWCStatusTop.ForeColor = Color.LightGray; monitorTimer.Stop(); foreach (DataGridViewRow row in gridWC.Rows) if (!row.IsNewRow) row.Cells["Status"].Value = "Остановлен"; LogSystemWC("Мониторинг процессов ОСТАНОВЛЕН"); }
        }

        /// <summary>
        /// For each row, if no process has that name, starts the file when it exists. If the first
        /// such process is not responding, kills it; the next tick, 5 s later, finds none and
        /// restarts it. Otherwise marks it running.
        /// </summary>
        void MonitorTimer_Tick(object sender, EventArgs e) {
            foreach (DataGridViewRow row in gridWC.Rows) {
                if (row.IsNewRow) continue;
                string path = row.Cells["Path"].Value != null ? row.Cells["Path"].Value.ToString() : "";
                string procName = row.Cells["Process"].Value != null ? row.Cells["Process"].Value.ToString() : "";
                if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(procName)) continue;

                try {
                    Process[] p = Process.GetProcessesByName(procName);
                    if (p.Length == 0) { row.Cells["Status"].Value = "Запуск..."; row.Cells["Status"].Style.BackColor = Color.Yellow; if (File.Exists(path)) { Process.Start(path); LogEventWC(procName, "ПРОЦЕСС ЗАПУЩЕН"); } }
                    else { if (!p[0].Responding) { row.Cells["Status"].Value = "Завис (Убиваем)"; row.Cells["Status"].Style.BackColor = Color.Red; LogEventWC(procName, "ЗАВИСАНИЕ ОБНАРУЖЕНО"); p[0].Kill(); } else { row.Cells["Status"].Value = "Работает"; row.Cells["Status"].Style.BackColor = Color.LightGreen; } }
                } catch (Exception ex) { row.Cells["Status"].Value = "Ошибка"; LogEventWC(procName, "Ошибка: " + ex.Message); }
            }
        }

        /// <summary>
        /// Appends a timestamped line to the process's log and mirrors it to the report tab. Write
        /// failures are ignored.
        /// </summary>
        void LogEventWC(string proc, string msg) { try { if (!Directory.Exists(logsDirWC)) Directory.CreateDirectory(logsDirWC); File.AppendAllText(Path.Combine(logsDirWC, proc + ".log"), string.Format("[{0:dd.MM.yyyy HH:mm:ss}] {1}\r\n", DateTime.Now, msg)); LogToReports("WinControl", string.Format("{0}: {1}", proc, msg)); } catch { } }
        void LogSystemWC(string msg) { try { if (!Directory.Exists(logsDirWC)) Directory.CreateDirectory(logsDirWC); File.AppendAllText(Path.Combine(logsDirWC, "System.log"), string.Format("[{0:dd.MM.yyyy HH:mm:ss}] {1}\r\n", DateTime.Now, msg)); LogToReports("WinControl", msg); } catch { } }

        // --- ЛОГИКА АВТОЗАПУСКА ---
        void ToggleAS(bool state) {
            // Starting resets every row to Ожидание, so ASTimer_Tick launches every entry again.
            isASRunning = state; gridAS.ReadOnly = state;
            if (state) { btnStartAS.Text = "Остановить Автозапуск"; btnStartAS.BackColor = Color.LightSalmon; lblASStatusTop.Text = "Автозапуск: РАБОТАЕТ"; lblASStatusTop.ForeColor = Color.LightGreen; foreach (DataGridViewRow row in gridAS.Rows) if (!row.IsNewRow) row.Cells["Status"].Value = "Ожидание"; LogToReports("Автозапуск", "Служба автозапуска ЗАПУЩЕНА"); asTimer.Start(); }
            else { btnStartAS.Text = "Запустить Автозапуск"; btnStartAS.BackColor = SystemColors.Control; lblASStatusTop.Text = "Автозапуск: Выкл"; lblASStatusTop.ForeColor = Color.LightGray; asTimer.Stop(); foreach (DataGridViewRow row in gridAS.Rows) if (!row.IsNewRow) row.Cells["Status"].Value = "Остановлен"; LogToReports("Автозапуск", "Служба автозапуска ОСТАНОВЛЕНА"); }
        }

        /// <summary>
        /// Launches each entry once per run: rows already marked Запущено are skipped, and this
        /// timer leaves sound rows alone.
        /// </summary>
        void ASTimer_Tick(object sender, EventArgs e) {
            if (!isASRunning) return;
            foreach (DataGridViewRow row in gridAS.Rows) {
                if (row.IsNewRow) continue;
                string path = row.Cells["Path"].Value != null ? row.Cells["Path"].Value.ToString() : "";
                string procName = row.Cells["Process"].Value != null ? row.Cells["Process"].Value.ToString() : "";
                if (string.IsNullOrEmpty(path)) continue;
                
                string status = row.Cells["Status"].Value != null ? row.Cells["Status"].Value.ToString() : "";
                if (path.StartsWith("sound:")) continue;
                if (status == "Запущено") continue; // Не запускать дважды
                
                try {
                    // ms- URIs and existing folders are opened through the shell, with no process
                    // to check, whenever their status is not yet Запущено.
                    bool isFolderOrUri = path.StartsWith("ms-") || Directory.Exists(path);
                    if (isFolderOrUri) {
                        Process.Start(path); row.Cells["Status"].Value = "Запущено";
                    } else {
                        // An executable counts as launched when a process with the row's name
                        // already exists. If none runs and the file is missing, the status stays
                        // unchanged and the next tick tries again.
                        Process[] p = Process.GetProcessesByName(procName);
                        if (p.Length == 0 && File.Exists(path)) { Process.Start(path); row.Cells["Status"].Value = "Запущено"; }
                        else if (p.Length > 0) row.Cells["Status"].Value = "Запущено"; // Уже запущено
                    }
                } catch { row.Cells["Status"].Value = "Ошибка"; }
            }
        }

        /// <summary>
        /// True when the registry holds AgentEnabled. Otherwise an existing watchdog file decides
        /// on its own by being non-empty. Only when that file is absent is the launcher file
        /// checked.
        /// </summary>
        bool CheckSavedSettingsExist() { try { using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(RegPath)) { if (rk != null && rk.GetValue("AgentEnabled") != null) return true; } } catch { } if (File.Exists(configPathWC)) return new FileInfo(configPathWC).Length > 0; if (File.Exists(configPathAS)) return new FileInfo(configPathAS).Length > 0; return false; }
        /// <summary>
        /// An agent row counts only with a non-empty token; the other two checks need a non-empty
        /// path.
        /// </summary>
        bool HasAgentObjects() { foreach (DataGridViewRow r in gridAgentObjects.Rows) if (!r.IsNewRow && r.Cells[1].Value != null && !string.IsNullOrEmpty(r.Cells[1].Value.ToString())) return true; return false; }
        bool HasWCObjects() { foreach (DataGridViewRow r in gridWC.Rows) if (!r.IsNewRow && r.Cells["Path"].Value != null && !string.IsNullOrEmpty(r.Cells["Path"].Value.ToString())) return true; return false; }
        bool HasASObjects() { foreach (DataGridViewRow r in gridAS.Rows) if (!r.IsNewRow && r.Cells["Path"].Value != null && !string.IsNullOrEmpty(r.Cells["Path"].Value.ToString())) return true; return false; }

        /// <summary>
        /// Only the Path column is stored; names and statuses are rebuilt on load.
        /// </summary>
        void SaveSettingsWC() { try { List<string> lines = new List<string>(); foreach (DataGridViewRow row in gridWC.Rows) if (!row.IsNewRow && row.Cells["Path"].Value != null) lines.Add(row.Cells["Path"].Value.ToString()); File.WriteAllLines(configPathWC, lines.ToArray()); } catch { } }
        void SaveSettingsAS() { try { List<string> lines = new List<string>(); foreach (DataGridViewRow row in gridAS.Rows) if (!row.IsNewRow && row.Cells["Path"].Value != null) lines.Add(row.Cells["Path"].Value.ToString()); File.WriteAllLines(configPathAS, lines.ToArray()); } catch { } }

        /// <summary>
        /// Accepts a stored bool or text such as True or False, the form SaveSettings writes,
        /// parsed without regard to case. Anything else gives the default.
        /// </summary>
        bool GetBoolFromRegistry(RegistryKey rk, string name, bool defaultValue) { object val = rk.GetValue(name, defaultValue); if (val is bool) return (bool)val; bool result; if (bool.TryParse(val?.ToString() ?? "", out result)) return result; return defaultValue; }

        void LoadSettings() {
            // The flag set here and cleared in finally keeps control change handlers from saving
            // or reloading dictionaries mid-load. A registry error skips the remaining registry
            // values silently.
            isLoadingSettings = true;
            try {
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(RegPath)) {
                    if (rk != null) {
                        chkEnableAgent.Checked = GetBoolFromRegistry(rk, "AgentEnabled", true);
                        chkEnableAutoUpdate.Checked = GetBoolFromRegistry(rk, "AutoUpdateEnabled", true);
                        chkEnableWC.Checked = GetBoolFromRegistry(rk, "WCEnabled", true);
                        chkEnableAS.Checked = GetBoolFromRegistry(rk, "ASEnabled", true);
                        // Setting SelectedIndex fires the combo handler, which the flag keeps from
                        // downloading and loading a dictionary.
                        comboSystem.SelectedIndex = Convert.ToInt32(rk.GetValue("SystemType", 0));
                        txtDbServer.Text = (string)rk.GetValue("DbServer", "127.0.0.1");
                        txtDbPort.Text = (string)rk.GetValue("DbPort", "1433");
                        txtDbName.Text = (string)rk.GetValue("DbName", "orion");
                        txtDbUser.Text = (string)rk.GetValue("DbUser", "sa");
                        txtDbPass.Text = (string)rk.GetValue("DbPass", "1");
                        // Both cursors are restored, so the agent resumes after the last forwarded
                        // event instead of jumping to the maximum.
                        lastRecordId = Convert.ToInt32(rk.GetValue("LastRecordId", 0)); 
                        lastOrionId = rk.GetValue("LastOrionId", "").ToString();
                        int rows = Convert.ToInt32(rk.GetValue("RowsCount", 0));
                        for (int i = 0; i < rows; i++) {
                            string c = (string)rk.GetValue("Row_" + i + "_Cid", ""); 
                            string t = (string)rk.GetValue("Row_" + i + "_Token", ""); 
                            string s = (string)rk.GetValue("Row_" + i + "_Sec", "");
                            // Rows without a token are dropped.
                            if (!string.IsNullOrEmpty(t)) gridAgentObjects.Rows.Add(c, t, s);
                        }
                    }
                }
            } catch { } finally { isLoadingSettings = false; }

            // Watchdog rows take the process name from each path's file name.
            if (File.Exists(configPathWC)) { try { string[] lines = File.ReadAllLines(configPathWC); foreach (var l in lines) if (!string.IsNullOrWhiteSpace(l)) gridWC.Rows.Add(l, Path.GetFileNameWithoutExtension(l), "Остановлен"); } catch { } }
            // Launcher rows use the file name; a line that GetFileNameWithoutExtension rejects
            // keeps the generic name.
            if (File.Exists(configPathAS)) { try { string[] lines = File.ReadAllLines(configPathAS); foreach (var l in lines) if (!string.IsNullOrWhiteSpace(l)) { string name = "Процесс"; try { name = Path.GetFileNameWithoutExtension(l); } catch {} gridAS.Rows.Add(l, name, "Остановлен"); } } catch { } }
        }

        void SaveSettings() {
            // Also blocked while settings load, so handlers fired by LoadSettings cannot overwrite
            // the key.
            if (isLoadingSettings) return;
            try {
                using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(RegPath)) {
                    // Booleans are stored as the strings True and False; GetBoolFromRegistry reads
                    // both forms.
                    rk.SetValue("AgentEnabled", chkEnableAgent.Checked.ToString()); 
                    rk.SetValue("AutoUpdateEnabled", chkEnableAutoUpdate.Checked.ToString()); 
                    rk.SetValue("WCEnabled", chkEnableWC.Checked.ToString());
                    rk.SetValue("ASEnabled", chkEnableAS.Checked.ToString());
                    rk.SetValue("SystemType", comboSystem.SelectedIndex); 
                    rk.SetValue("DbServer", txtDbServer.Text); 
                    rk.SetValue("DbPort", txtDbPort.Text); 
                    rk.SetValue("DbName", txtDbName.Text); 
                    rk.SetValue("DbUser", txtDbUser.Text); 
                    rk.SetValue("DbPass", txtDbPass.Text); 
                    // Rows are renumbered without gaps: if only rows 0 and 2 have tokens, they
                    // become Row_0 and Row_1 with RowsCount 2. Older Row_n entries past the count
                    // stay in the key, but LoadSettings reads only up to RowsCount.
                    int r = 0;
                    for (int i = 0; i < gridAgentObjects.Rows.Count; i++) { 
                        // A row is kept when its token cell is non-null, even if the text is
                        // empty; LoadSettings then drops empty tokens.
                        if (gridAgentObjects.Rows[i].Cells[1].Value != null) { 
                            object cid = gridAgentObjects.Rows[i].Cells[0].Value;
                            object token = gridAgentObjects.Rows[i].Cells[1].Value;
                            object sections = gridAgentObjects.Rows[i].Cells[2].Value;
                            rk.SetValue("Row_" + r + "_Cid", cid != null ? cid.ToString() : ""); 
                            rk.SetValue("Row_" + r + "_Token", token != null ? token.ToString() : ""); 
                            rk.SetValue("Row_" + r + "_Sec", sections != null ? sections.ToString() : ""); 
                            r++; 
                        } 
                    }
                    rk.SetValue("RowsCount", r);
                }
            } catch { }
        }

        /// <summary>
        /// Registers the quoted exe path with -autorun under the per-user Run key, writing only
        /// when the value differs. The next logon then starts the program in autorun mode.
        /// </summary>
        void SetAutoRun() { try { using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true)) { if (rk != null) { string v = string.Format("\"{0}\" -autorun", Application.ExecutablePath); object current = rk.GetValue("ElreVo"); if (current == null || current.ToString() != v) rk.SetValue("ElreVo", v); } } } catch { } }
        
        /// <summary>
        /// Posts JSON to ApiUrl as UTF-8 and returns the response body. On any exception it returns
        /// a {"success":false, "error":...} object, so callers see failure as ordinary text.
        /// </summary>
        string SendPostRequest(string json) {
            try {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                using (WebClient wc = new WebClient()) {
                    wc.Headers[HttpRequestHeader.ContentType] = "application/json"; 
                    wc.Headers.Add("User-Agent", "Lanvonix-Agent/" + CurrentVersion); 
                    wc.Encoding = Encoding.UTF8;
                    return wc.UploadString(ApiUrl, "POST", json);
                }
            } catch (Exception ex) { return "{\"success\":false, \"error\":\"" + EscapeJson(ex.Message) + "\"}"; }
        }
        /// <summary>
        /// Escapes backslash and double quote, turns CR and LF into spaces, drops other control
        /// characters below 32, then trims. a"b followed by a newline becomes a\"b. Null or empty
        /// input gives an empty string.
        /// </summary>
        string EscapeJson(string text) {
            if (string.IsNullOrEmpty(text)) return "";
            StringBuilder sb = new StringBuilder();
            foreach (char c in text) {
                if (c == '\\') sb.Append("\\\\"); else if (c == '"') sb.Append("\\\""); else if (c == '\n' || c == '\r') sb.Append(" "); else if (c < 32) continue; else sb.Append(c);
            }
            return sb.ToString().Trim();
        }
    }
}
