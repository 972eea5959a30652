/*
 * Runs the endpoint side of a link to a management server. A background thread loads the saved
 * policy, registers the machine and then sends status heartbeats from a timer that re-arms itself.
 * Six directory watchers pick up command, log and scan-result files written by local components.
 * Their tab-separated records go to the server through ClientCommunicator.Instance, and each file
 * is deleted only after its send returns. Server events (policy, commands, signatures, group
 * change, re-registration) update shared fields such as _policy, _status and _databaseVersion,
 * which the heartbeat reads. A second timer fetches signature files from a share or web server
 * when the policy does not use the server, or when the server cannot be reached.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Timers;
using System.Xml.Linq;

using ApiClients.SCClientServiceApi.SCClientServiceProxy;

using SC.Common;
using SC.Common.SCHelper;
using Timer = System.Timers.Timer;

namespace DALRITRO.Client.SCComm
{
    /// <summary>
    /// One instance owns both timers, the six watcher/FileWatcherTimer pairs and the cached client
    /// state that the heartbeat compares against. It starts itself from the constructor and is
    /// stopped by Dispose.
    /// </summary>
    internal class ClientCommService : IDisposable
    {
        #region Constant definition

        /// <summary>
        /// The same file name is combined with SccommConsts.SccommRootDir in two places.
        /// Communicator_NewPolicyAvailable writes the server's policy there, and
        /// ApplyPolicyOnStartup reads it back on the next start, so both must keep using this name.
        /// </summary>
        private const string POLICY_FILE_NAME = "Policy.xml";
        /// <summary>
        /// Despite its name, this value is only used as the pause before a file handler retries a
        /// failed send, and only when the handler was raised through a watcher (non-null sender).
        /// Each such failure blocks that thread for 900000 ms (15 minutes) before the same file is
        /// tried again.
        /// </summary>
        private const int LOG_DELETE_FREQUENCY = 900000; // 900000 ms = 15 minutes
        /// <summary>
        /// This is the tick of CheckForNewSignaturesTimer once it is enabled. The timer is started
        /// either from the heartbeat's failover path or from the finally block of
        /// CheckForNewSignaturesTimer_Elapsed after ApplyPolicy calls it directly.
        /// </summary>
        private const int AUTO_CHECK_NEW_SIGNATURES_FREQUENCY = 600000; // 600000 ms = 10 minutes
        /// <summary>
        /// The value is in minutes and is added with AddMinutes to _lastReportSignature. Sixty
        /// minutes after the last reported signature date, the heartbeat sends the registry
        /// database date again, even if the version has not changed.
        /// </summary>
        private const int SIGNATURE_REPORT_FREQUENCY = 60; // 60 m = 1 h

        #endregion

        #region Private fields

        /// <summary>
        /// Holds the registry "programversion" value, or empty when it is absent. Empty disables
        /// command handling, signature events and the four MBAM monitors. Each successful heartbeat
        /// replaces it when the registry value differs.
        /// </summary>
        public static string ClientVersion { get; private set; }

        /// <summary>
        /// Holds the product version of the MBAE executable, or empty when the file is missing.
        /// Empty skips the two MBAE monitors and makes IsMbaeActive null in registration and
        /// heartbeat.
        /// </summary>
        public static string MbaeVersion { get; private set; }

        /// <summary>
        /// Only CommandFileSystemWatcher_Renamed takes this lock. That handler is reached from the
        /// command watcher, the startup replay and every heartbeat, so the lock keeps one command
        /// file from being read and reported by two threads at once.
        /// </summary>
        private readonly object _syncRoot = new object();

        private Timer HeartbeatToMeeTimer;
        private Timer CheckForNewSignaturesTimer;
        /// <summary>
        /// Stays true until the first heartbeat runs. That heartbeat swaps the short startup
        /// interval for 5000 ms, or the policy CheckInterval when a policy is loaded.
        /// </summary>
        private bool _randHeartbeat = true;

        /// <summary>
        /// Null until ApplyPolicy receives a policy from disk or from the server. Several members
        /// test it for null before reading Updater or SignatureUpdater.
        /// </summary>
        private PolicyContentInfo _policy;
        /// <summary>
        /// The signature version last accepted as reported. StartCommService sets it to empty, and
        /// later assignments happen only when Utility.CompareSignatureVersion says the new value is
        /// higher, so it only moves forward.
        /// </summary>
        private string _databaseVersion;
        /// <summary>
        /// Remembers the server version already seen, so "Not need to download signatures" is
        /// logged once per version and not on every heartbeat.
        /// </summary>
        private string _lastServerSignatureVersion;
        /// <summary>
        /// Becomes Scanning when a scan command starts. When a command finishes it goes back to
        /// Online, unless a START_ scan file is still present.
        /// </summary>
        private StatusEnum _status;
        private string _logonUser = string.Empty;
        private string _policySummary;
        private DateTime? _lastOverwriteTime;
        /// <summary>
        /// Time the heartbeat or a finished Database_Update last reported a signature date. Null
        /// makes the next heartbeat send the date.
        /// </summary>
        private DateTime? _lastReportSignature;
        /// <summary>
        /// Set on the first failed heartbeat while the policy updates from the server, and cleared
        /// by every successful heartbeat. CheckForNewSignaturesTimer_Elapsed tries other sources
        /// only after CheckMEEInterval hours have passed since this time.
        /// </summary>
        private DateTime? NoConnectMEETime { get; set; }//no connect to mee server, we will try internet ip
        /// <summary>
        /// Dispose sets this event. The heartbeat polls it with WaitOne(0) just before
        /// SendClientStatus, so a heartbeat that is already running stops short of reporting
        /// online.
        /// </summary>
        private readonly ManualResetEvent StopEvent;

        /// <summary>
        /// Group ID sent in registration and heartbeats. It is loaded from ClientConfigTool at
        /// start and replaced by Communicator_ClientGroupChanged.
        /// </summary>
        private Guid? _clientGroupID;
        private string _ouFullPath;
        /// <summary>
        /// The environment snapshot the server last accepted, passed to SendClientStatus as the
        /// previous value beside a fresh one. After a group change it is null, and the first
        /// successful heartbeat leaves it null because _needSendEnviromentInfo is true. The
        /// following heartbeat therefore also passes null, and only the one after that stores a
        /// snapshot.
        /// </summary>
        private SC.Common.ClientEnviromentInfo _clientEnviromentInfo;
        private bool _needSendEnviromentInfo;

        /// <summary>
        /// One shared throttle for all alternative signature checks: server failover, user-defined
        /// path and direct Internet update. Null means "check at the next tick". ApplyPolicy clears
        /// it when the policy switches between server and non-server updates.
        /// </summary>
        private DateTime? _checkInternetTime;

        /// <summary>
        /// These last-reported values only decide whether the heartbeat logs its status summary at
        /// Info or at Debug level. They do not change what is sent. They are all set together, so
        /// _lastWindowsState has a value whenever _lastStatus does.
        /// </summary>
        private StatusEnum? _lastStatus;
        private string _lastLogonUser;
        private WindowsState? _lastWindowsState;
        private string _lastDbVersion;
        private bool? _lastPmEnabled;
        private bool? _isMbaeActive;
        /// <summary>
        /// Passed to SendClientStatus as the previous managed client version. It is updated only
        /// after a send succeeds.
        /// </summary>
        private string _lastManagedClientVersion;

        private bool? _lastUseIEProxy;

        /// <summary>
        /// ThreatName used for MBAE security records whose attack ID is missing from the table
        /// built by GetAttackTypeValue.
        /// </summary>
        private string _unknownTypeName = "Exploit attempt blocked";

        /// <summary>
        /// Maps the numeric field at index 10 of an MBAE system log line to its Description. For
        /// example "4" gives "User-added exclusion", and a value not in the table, such as 9, gives
        /// "Unknown (9)".
        /// </summary>
        private Dictionary<int, string> typeDic = new Dictionary<int, string>()
        {
            { 1, "Start" },
            { 2, "Stop" },
            { 3, "MBAE GUI logs cleared by user" },
            { 4, "User-added exclusion" },
            { 5, "User-deleted exclusion" },
            { 6, "User-added custom shield" },
            { 7, "User-deleted custom shield" }
        };

        #region File monitor

        /// <summary>
        /// Each FileSystemWatcher below forwards its events to OnFileChanged of a FileWatcherTimer
        /// built around the matching handler. Dispose detaches and disposes these pairs together.
        /// The handlers treat a null sender as a one-off call from the startup replay.
        /// </summary>
        private FileWatcherTimer _cmdFileRenameWatcherTimer;
        private FileWatcherTimer _sysLogFileCreateWatcherTimer;
        private FileWatcherTimer _thrFileCreateWatcherTimer;
        private FileWatcherTimer _scanFileCreateWatcherTimer;
        private FileWatcherTimer _MBAESysLogFileCreateWatcherTimer;
        private FileWatcherTimer _MBAESecurityLogFileWatcherTimer;

        private FileSystemWatcher _commandFileSystemWatcher;
        private FileSystemWatcher _systemLogFileSystemWatcher;
        private FileSystemWatcher _securityFileSystemWatcher;
        private FileSystemWatcher _scanFileSystemWatcher;
        private FileSystemWatcher _MBAESystemLogFileSystemWatcher;
        private FileSystemWatcher _MBAESecurityLogFileSystemWatcher;

        #endregion

        #endregion

        #region Constructors

        /// <summary>
        /// Returns at once. All startup work, including registration and the first heartbeat, runs
        /// on a background thread that does not keep the process alive.
        /// </summary>
        public ClientCommService()
        {
            StopEvent = new ManualResetEvent(false);
            var Starter = new Thread(StartCommService);
            Starter.IsBackground = true;
            Starter.Start();
        }

        #endregion

        #region Service control method
        /// <summary>
        /// Dispose the client comm service
        /// </summary>
        public void Dispose()
        {
            // Follows the standard dispose pattern. The suppressed finalizer matters only if a
            // finalizer is added to this class.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        private bool disposed = false;
        private void Dispose(bool disposing)
        {
            // The disposed flag turns a second Dispose call into a no-op, so the watchers and
            // timers are not closed twice.
            if (!this.disposed)
            {
                if (StopEvent != null)
                {
                    // StopEvent is set first, so a heartbeat already in progress sees it at its
                    // WaitOne(0) check and skips sending status.
                    StopEvent.Set();
                }

                // Stop heartbeat and signatures update timer and events.
                HeartbeatToMeeTimer.Enabled = false;
                HeartbeatToMeeTimer.Elapsed -= new ElapsedEventHandler(HeartbeatToMeeTimer_Elapsed);
                HeartbeatToMeeTimer.Close();

                CheckForNewSignaturesTimer.Enabled = false;
                CheckForNewSignaturesTimer.Elapsed -= new ElapsedEventHandler(CheckForNewSignaturesTimer_Elapsed);
                CheckForNewSignaturesTimer.Close();

                // ClientCommunicator.Instance is shared and outlives this object. Without these
                // removals its events would keep invoking handlers on a disposed service.
                ClientCommunicator.Instance.NewPolicyAvailable -= new EventHandler<NewPolicyAvailableEventArgs>(Communicator_NewPolicyAvailable);
                ClientCommunicator.Instance.CommandReceived -= new EventHandler<CommandReceivedEventArgs>(Communicator_CommandReceived);
                ClientCommunicator.Instance.NewSignaturesAvailable -= new EventHandler<NewSignaturesAvailableEventArgs>(Communicator_NewSignaturesAvailable);
                ClientCommunicator.Instance.ClientGroupChanged -= new EventHandler<ClientGroupChangedEventArgs>(Communicator_ClientGroupChanged);
                ClientCommunicator.Instance.RegistrationRequired -= new Action(Communicator_RegistrationRequired);

                // Stop file monitors and events.
                if (_commandFileSystemWatcher != null)
                {
                    _commandFileSystemWatcher.Renamed -= new RenamedEventHandler(_cmdFileRenameWatcherTimer.OnFileChanged);
                    _commandFileSystemWatcher.Dispose();
                    _cmdFileRenameWatcherTimer.Dispose();
                    _cmdFileRenameWatcherTimer = null;
                }

                if (_systemLogFileSystemWatcher != null)
                {
                    _systemLogFileSystemWatcher.Created -= new FileSystemEventHandler(_sysLogFileCreateWatcherTimer.OnFileChanged);
                    _systemLogFileSystemWatcher.Dispose();
                    _sysLogFileCreateWatcherTimer.Dispose();
                    _sysLogFileCreateWatcherTimer = null;
                }
                if (_MBAESystemLogFileSystemWatcher != null)
                {
                    _MBAESystemLogFileSystemWatcher.Created -= new FileSystemEventHandler(_MBAESysLogFileCreateWatcherTimer.OnFileChanged);
                    _MBAESystemLogFileSystemWatcher.Dispose();
                    _MBAESysLogFileCreateWatcherTimer.Dispose();
                    _MBAESysLogFileCreateWatcherTimer = null;
                }

                if (_securityFileSystemWatcher != null)
                {
                    _securityFileSystemWatcher.Created -= new FileSystemEventHandler(_thrFileCreateWatcherTimer.OnFileChanged);
                    _securityFileSystemWatcher.Dispose();
                    _thrFileCreateWatcherTimer.Dispose();
                    _thrFileCreateWatcherTimer = null;
                }
                if (_MBAESecurityLogFileSystemWatcher != null)
                {
                    _MBAESecurityLogFileSystemWatcher.Created -= new FileSystemEventHandler(_MBAESecurityLogFileWatcherTimer.OnFileChanged);
                    _MBAESecurityLogFileSystemWatcher.Dispose();
                    _MBAESecurityLogFileWatcherTimer.Dispose();
                    _MBAESecurityLogFileWatcherTimer = null;
                }

                if (_scanFileSystemWatcher != null)
                {
                    _scanFileSystemWatcher.Created -= new FileSystemEventHandler(_scanFileCreateWatcherTimer.OnFileChanged);
                    _scanFileSystemWatcher.Dispose();
                    _scanFileCreateWatcherTimer.Dispose();
                    _scanFileCreateWatcherTimer = null;
                }

                // The offline status is sent last, after the timers are stopped and the server
                // event handlers are detached.
                ClientCommunicator.Instance.SendOfflineStatus();
                this.disposed = true;
            }
        }
        #endregion

        #region Client command handlers
        /// <summary>
        /// Startup order matters. Timers must exist before ApplyPolicyOnStartup, which sets the
        /// heartbeat interval. The policy must be loaded before RegisterClient, which sends the
        /// policy ID and proxy flag. The monitors start last, because the MBAE security handler
        /// reads shield names from _policy.
        /// </summary>
        public void StartCommService()
        {
            Logger.Instance.Debug("*** Starting SCCOMM for end point {0} ***", Environment.MachineName);
            Logger.Instance.Debug("Remote host: {0}", ClientConfigTool.RemoteHost);

            // Removes leftover remote-install directories before any server contact.
            RemoveRemoteInstallationDirectory();

            // Set client initial status and version and load policy.
            _databaseVersion = string.Empty;
            _status = StatusEnum.Online;
            // A non-empty SID of a logged-on user marks the Windows state as LoggedOn. Otherwise
            // the state is left unchanged and only a debug line is written.
            if (ClientHostInfo.GetUserSID().Length > 0)
            {
                ClientWindowsStateInfo.WindowsState = WindowsState.LoggedOn;
                Logger.Instance.Debug("The current logon user is: {0}", ClientHostInfo.GetUserName());
            }
            else
            {
                Logger.Instance.Debug("Failed to get the current logon user.");
            }

            // Get product versions
            GetProductVersions();

            /**** Configure Timers *****/
            ConfigureTimers();

            // Must follow ConfigureTimers, because ApplyPolicy writes HeartbeatToMeeTimer.Interval
            // and may call CheckForNewSignaturesTimer_Elapsed with the second timer.
            ApplyPolicyOnStartup();

            #region Add Handlers
            ClientCommunicator.Instance.NewPolicyAvailable += new EventHandler<NewPolicyAvailableEventArgs>(Communicator_NewPolicyAvailable);
            ClientCommunicator.Instance.CommandReceived += new EventHandler<CommandReceivedEventArgs>(Communicator_CommandReceived);
            ClientCommunicator.Instance.NewSignaturesAvailable += new EventHandler<NewSignaturesAvailableEventArgs>(Communicator_NewSignaturesAvailable);
            ClientCommunicator.Instance.ClientGroupChanged += new EventHandler<ClientGroupChangedEventArgs>(Communicator_ClientGroupChanged);
            ClientCommunicator.Instance.RegistrationRequired += new Action(Communicator_RegistrationRequired);
            #endregion

            /**** Register the client ****/
            _clientGroupID = ClientConfigTool.ClientGroup;

            Logger.Instance.Debug("Starting up, register");
            Guid clientID;
            // Register this Client and send identification and enviroment information
            RegisterClient(out clientID);

            Logger.Instance.Debug("Tick the timer");
            //start the timer for the first time
            HeartbeatToMeeTimer_Elapsed(null, null);

            Logger.Instance.Debug("Apply policy");
            // Pushes the policy into the local engine after the first heartbeat. At this point
            // _policy is the copy loaded from disk, unless a policy event has already replaced it.
            ApplyPolicyToCoreclient();


            Logger.Instance.Debug("Start monitors and timer");
            // Enables the heartbeat timer and starts the monitors whose product version is
            // non-empty.
            InitCommService();

            Logger.Instance.Debug("*** Complete SCCOMM for end point {0} ***", Environment.MachineName);
        }

        /// <summary>
        /// Both versions are read once here. InitCommService uses them to decide which monitors to
        /// start, and a product installed later gets no monitors until the service starts again.
        /// GetMBAEVersion rethrows when file info cannot be read, and nothing here catches it.
        /// </summary>
        private void GetProductVersions()
        {
            ClientVersion = GetCoreClientVersion();
            if (!String.IsNullOrEmpty(ClientVersion))
            {
                SC.Common.Logger.Instance.Debug("MBAM version found: {0}", ClientVersion);
            }
            else
            {
                SC.Common.Logger.Instance.Debug("MBAM not found");
            }
            MbaeVersion = GetMBAEVersion();
            if (!String.IsNullOrEmpty(MbaeVersion))
            {
                SC.Common.Logger.Instance.Debug("MBAE version found: {0}", MbaeVersion);
            }
            else
            {
                SC.Common.Logger.Instance.Debug("MBAE not found");
            }
        }

        /// <summary>
        /// Both timers are created disabled and their handlers are attached exactly once; Dispose
        /// removes the same handlers.
        /// </summary>
        private void ConfigureTimers()
        {
            HeartbeatToMeeTimer = new System.Timers.Timer();
            CheckForNewSignaturesTimer = new System.Timers.Timer();

            HeartbeatToMeeTimer.Enabled = false;
            // The 5000 ms base is the upper bound for the random first interval chosen below.
            HeartbeatToMeeTimer.Interval = 5000; // Set to five seconds for the first time to check timer.
            HeartbeatToMeeTimer.Elapsed += new ElapsedEventHandler(HeartbeatToMeeTimer_Elapsed);

            CheckForNewSignaturesTimer.Enabled = false;
            CheckForNewSignaturesTimer.Interval = AUTO_CHECK_NEW_SIGNATURES_FREQUENCY; // 10 minutes needed check signatures from network share and internet
            CheckForNewSignaturesTimer.Elapsed += new ElapsedEventHandler(CheckForNewSignaturesTimer_Elapsed);

            // Randomize the first heartbeat within the initial interval.
            int interval = Convert.ToInt32(HeartbeatToMeeTimer.Interval);
            // Seeding from a new Guid's hash gives different sequences on machines that start at
            // the same tick. On .NET Framework the parameterless Random seeds from the tick count.
            Random rand = new Random(Guid.NewGuid().GetHashCode());
            // Random.Next(1, 5000) returns 1 to 4999, so the interval becomes a random value below
            // five seconds.
            int initialSignatureCheck = rand.Next(1, interval);
            HeartbeatToMeeTimer.Interval = initialSignatureCheck;
        }

        /// <summary>
        /// Runs only once at startup, so the set of monitors is fixed by the versions found at that
        /// moment.
        /// </summary>
        private void InitCommService()
        {
            // initial timer for receive command and send heartbeat    
            HeartbeatToMeeTimer.Enabled = true;

            //start file monitors for core client and MBAE if verson number is not null, the service will check the client version in start method.
            if (!String.IsNullOrEmpty(ClientVersion))
            {
                StartCommandMonitor();
                StartSystemLogMonitor();
                StartSecurityLogMonitor();
                StartScanMonitor();
            }
            if (!String.IsNullOrEmpty(MbaeVersion))
            {
                StartMBAESystemLogMonitor();
                StartMBAESecurityLogMonitor();
            }
        }

        /// <summary>
        /// A new table is built on each call. Its keys are boxed ints, so lookups must use an int;
        /// the caller's AttackID is one. A long or a string key would never match.
        /// </summary>
        private Hashtable GetAttackTypeValue()
        {
            Hashtable _appDic = new Hashtable();
            _appDic.Add(150, @"Java exploit attempt blocked");
            _appDic.Add(501, @"Exploit code executing from RW memory blocked");
            _appDic.Add(502, @"Exploit code executing from Heap memory blocked");
            _appDic.Add(503, @"Exploit code executing from stack blocked");
            _appDic.Add(504, @"Exploit memory Stack Pivoting attempt blocked");
            _appDic.Add(505, @"Exploit shellcode copied to memory blocked");
            _appDic.Add(506, @"Exploit attempt to disable DEP blocked");
            _appDic.Add(507, @"Exploit memory HeapSpray attempt blocked");
            _appDic.Add(508, @"Exploit ROP attack blocked");
            _appDic.Add(509, @"Exploit ROP attack blocked");
            _appDic.Add(510, @"Exploit blocked by DEP Enforcement");
            _appDic.Add(511, @"Exploit attempt to bypass ASLR blocked");
            _appDic.Add(601, @"Exploit payload file blocked");
            _appDic.Add(701, @"Exploit payload process blocked");
            _appDic.Add(703, @"Exploit payload from UNC blocked");
            _appDic.Add(704, @"Exploit LoadLibrary attempt blocked");
            _appDic.Add(750, @"Exploit payload URL");

            return _appDic;

        }

        /// <summary>
        /// Maps shield Name to DisplayName from the current policy, keeping the first entry when a
        /// name repeats. A null policy, MBAESetting or Shields gives an empty table. Hashtable
        /// compares keys case-sensitively, and the caller looks up a lowercased file name, so only
        /// lowercase policy names can match.
        /// </summary>
        private Hashtable GetAllShieldApps()
        {
            Hashtable _appDic = new Hashtable();

            foreach (ApplicationName item in this._policy?.MBAESetting?.Shields ?? new ApplicationName[0])
            {
                if (!_appDic.Contains(item.Name))
                {
                    _appDic.Add(item.Name, item.DisplayName);
                }
            }

            return _appDic;
        }

        #endregion

        #region Client registeration
        /// <summary>
        /// Collects environment data into ClientInfo, logs it as XML, registers with the server and
        /// stores the returned ID. It returns true only after the server call succeeded. On any
        /// exception clientID stays Guid.Empty and RegisterResult holds the error message.
        /// </summary>
        private bool RegisterClient(out Guid clientID)
        {
            bool success = false;

            clientID = Guid.Empty;
            try
            {
                SC.Common.ClientEnviromentInfo enviromentInfo = SC.Common.ClientEnviromentInfo.GetEnviromentInfo(true);
                ApiClients.SCClientServiceApi.SCClientServiceProxy.ClientInfo clientInfo = new ApiClients.SCClientServiceApi.SCClientServiceProxy.ClientInfo();
                // Sends the stored ID when one exists, so a re-registering machine keeps its
                // identity on the server.
                if (ClientConfigTool.HasClient())
                {
                    clientInfo.x_ID = ClientConfigTool.ClientID;
                }
                clientInfo.HostName = enviromentInfo.HostName;
                clientInfo.IsDomainOrWorkgroup = enviromentInfo.IsDomainOrWorkgroup;
                clientInfo.Domain = enviromentInfo.Domain;
                clientInfo.DomainHostUUID = enviromentInfo.DomainId;
                clientInfo.MacAddress = enviromentInfo.MacAddress;
                clientInfo.IPAddress = enviromentInfo.IPAddress;
                clientInfo.SubnetMask = enviromentInfo.SubnetMask;
                clientInfo.DefaultGateway = enviromentInfo.DefaultGateway;
                clientInfo.PreferredDNS = enviromentInfo.PreferredDNS;
                clientInfo.AlternateDNS = enviromentInfo.AlternateDNS;
                clientInfo.CurrentLogonUser = ClientHostInfo.GetUserName();
                // Cached versions are used when non-empty; otherwise the value is read again from
                // the registry or the file, which also covers a product installed since startup.
                clientInfo.MbamVersion = clientInfo.ClientVersion = ClientVersion.Length > 0 ? ClientVersion : GetCoreClientVersion();
                clientInfo.MbaeVersion = MbaeVersion.Length > 0 ? MbaeVersion : GetMBAEVersion();
                clientInfo.DatabaseVersion = _databaseVersion.Length > 0 ? _databaseVersion : GetCoreClientDBVersion();
                // The version of this assembly is reported as the managed client version. The
                // heartbeat computes the same value as mccVersion.
                clientInfo.ManagedClientVersion = System.Reflection.Assembly.GetAssembly(this.GetType()).GetName().Version.ToString();
                DateTime databaseUpdateTime;
                // An empty domain triggers a workgroup lookup. If that fails, the error is only
                // logged and registration continues with the empty domain.
                if (clientInfo.Domain.Length == 0)
                {
                    try
                    {
                        clientInfo.Domain = ClientHostInfo.GetDomain(true);
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Error("Failed to get workgroup name: {0}", ex);
                    }
                }
                string dbDate = GetCoreClientDBUpdateDate();
                // DatabaseDate is left unset unless the registry string parses with the current
                // culture.
                if (dbDate.Length > 0 && DateTime.TryParse(dbDate, out databaseUpdateTime))
                {
                    clientInfo.DatabaseDate = databaseUpdateTime;
                }
                clientInfo.OS = enviromentInfo.OS;
                clientInfo.ServicePack = enviromentInfo.ServicePack;
                clientInfo.PMEnabled = ClientConfigTranslator.CoreClientPMIsEnabled();
                // IsMbaeActive is null, not false, when no MBAE version was found, so "not
                // installed" and "inactive" are sent as different values.
                if (!String.IsNullOrEmpty(MbaeVersion))
                {
                    clientInfo.IsMbaeActive = ClientConfigTranslator.MBAEProtectionStatus;
                }
                else
                {
                    clientInfo.IsMbaeActive = null;
                }
                clientInfo.GroupID = _clientGroupID;
                clientInfo.x_LastScanTime = ClientConfigTool.LastScanTime;
                clientInfo.x_LastScanResult = ClientConfigTool.LastScanResult;

                string clientInfoData = ParseObjectHelper.XMLSerializeObject<ApiClients.SCClientServiceApi.SCClientServiceProxy.ClientInfo>(clientInfo);
                Logger.Instance.Debug("Registering client {0}:{1}{2}", clientInfo.HostName, Environment.NewLine, clientInfoData);

                // Without a policy the proxy flag is false. With a policy, Updater is read
                // directly.
                bool useIEProxy = _policy != null ? _policy.Updater.UseIEProxy : false;
                if (!_lastUseIEProxy.HasValue || _lastUseIEProxy.Value != useIEProxy)
                {
                    _lastUseIEProxy = useIEProxy;
                }

                Logger.Instance.Info(useIEProxy ? "Using Windows proxy setting" : "Not using a proxy");

                _ouFullPath = GetOUFullPath();
                Logger.Instance.Info("The organization unit is: {0}", _ouFullPath);

                // Session ID
                clientID = ClientCommunicator.Instance.RegisterClient(clientInfo, _policy == null ? (Guid?)null : _policy.x_ID, _ouFullPath, useIEProxy);

                Logger.Instance.Info("Client registered successfully. Client ID is {0}", clientID);

                // Save client ID
                try
                {
                    ClientConfigTool.ClientID = clientID;
                    Logger.Instance.Info("Client ID was saved to the configuration file.");
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("Failed to save the client ID: {0}", ex);
                }

                success = true;

                _clientEnviromentInfo = enviromentInfo;

                ClientConfigTool.RegisterResult = "Passed";
            }
            catch (System.Web.Services.Protocols.SoapException se)
            {
                SoapExceptionExInfo sei = new SoapExceptionExInfo(se);
                Logger.Instance.Error("Failed to register client on server: {0}; {1}", sei.ErrMessage, se);
                ClientConfigTool.RegisterResult = sei.ErrMessage;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Failed to register client: {0}", ex);
                ClientConfigTool.RegisterResult = ex.Message;
            }
            Logger.Instance.Debug("Exiting Register client");
            return success;
        }
        #endregion

        #region Client monitors
        /// <summary>
        /// File system watcher for command
        /// </summary>
        private void StartCommandMonitor()
        {
            Logger.Instance.Debug("Scan previous commands.");

            string[] filePaths = Directory.GetFiles(ClientCommandMonitor.RxCmdDir, "FINISHED_*");

            if (filePaths.Length > 0)
            {
                IComparer comparer = new CommandFileComparer();
                Array.Sort(filePaths, comparer);

                foreach (string fullPath in filePaths)
                {
                    FileInfo file = new FileInfo(fullPath);
                    CommandFileSystemWatcher_Renamed(this._commandFileSystemWatcher, new RenamedEventArgs(WatcherChangeTypes.Renamed, file.DirectoryName, file.Name, ""));
                }
            }
            Logger.Instance.Debug("Start monitoring command path: {0}", ClientCommandMonitor.RxCmdDir);

            // Files finished between the replay and EnableRaisingEvents are not lost: every
            // heartbeat rescans FINISHED_* in this folder.
            _cmdFileRenameWatcherTimer = new FileWatcherTimer(new RenamedEventHandler(CommandFileSystemWatcher_Renamed));
            _commandFileSystemWatcher = new FileSystemWatcher();
            _commandFileSystemWatcher.Path = ClientCommandMonitor.RxCmdDir;
            _commandFileSystemWatcher.Renamed += new RenamedEventHandler(_cmdFileRenameWatcherTimer.OnFileChanged);
            // Mono's watcher reports a rename as the Created event of the new name.
            _commandFileSystemWatcher.Created += new FileSystemEventHandler(_cmdFileRenameWatcherTimer.OnFileChanged);
            _commandFileSystemWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Every file already in the folder is replayed with a null sender. A failed send is logged
        /// and the file stays on disk with no retry until a new Created event names it.
        /// Directory.GetFiles gives no ordering guarantee.
        /// </summary>
        private void StartSystemLogMonitor()
        {
            Logger.Instance.Debug("Scan previous system log files.");

            foreach (string fullPath in Directory.GetFiles(ClientLogMonitor.TxSysLogDir))
            {
                FileInfo file = new FileInfo(fullPath);
                SystemLogFileSystemWatcher_Created(null, new FileSystemEventArgs(WatcherChangeTypes.Created, file.DirectoryName, file.Name));
            }
            Logger.Instance.Debug("Start monitoring system log path: {0}", ClientLogMonitor.TxSysLogDir);

            _sysLogFileCreateWatcherTimer = new FileWatcherTimer(new FileSystemEventHandler(SystemLogFileSystemWatcher_Created));
            _systemLogFileSystemWatcher = new FileSystemWatcher();
            _systemLogFileSystemWatcher.Path = ClientLogMonitor.TxSysLogDir;
            _systemLogFileSystemWatcher.Created += new FileSystemEventHandler(_sysLogFileCreateWatcherTimer.OnFileChanged);
            _systemLogFileSystemWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Same replay-then-watch pattern as the system log monitor, for the MBAE system log
        /// folder.
        /// </summary>
        private void StartMBAESystemLogMonitor()
        {
            Logger.Instance.Debug("Previous MBAE system log files.");

            foreach (string fullPath in Directory.GetFiles(ClientLogMonitor.MBAESysLogDir))
            {
                FileInfo file = new FileInfo(fullPath);
                MBAESystemLogFileSystemWatcher_Created(null, new System.IO.FileSystemEventArgs(System.IO.WatcherChangeTypes.Created, file.DirectoryName, file.Name));
            }
            Logger.Instance.Debug("Start monitoring MBAE system log path: {0}", ClientLogMonitor.MBAESysLogDir);

            _MBAESysLogFileCreateWatcherTimer = new FileWatcherTimer(new FileSystemEventHandler(MBAESystemLogFileSystemWatcher_Created));
            _MBAESystemLogFileSystemWatcher = new FileSystemWatcher();
            _MBAESystemLogFileSystemWatcher.Path = ClientLogMonitor.MBAESysLogDir;
            _MBAESystemLogFileSystemWatcher.Created += new FileSystemEventHandler(_MBAESysLogFileCreateWatcherTimer.OnFileChanged);
            _MBAESystemLogFileSystemWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Same replay-then-watch pattern for the MBAM security log folder. Replayed files that
        /// fail to send remain in place.
        /// </summary>
        private void StartSecurityLogMonitor()
        {
            Logger.Instance.Debug("Scan previous security log files.");

            foreach (string fullPath in Directory.GetFiles(ClientLogMonitor.TxThrLogDir))
            {
                FileInfo file = new FileInfo(fullPath);
                SecurityFileSystemWatcher_Created(null, new System.IO.FileSystemEventArgs(System.IO.WatcherChangeTypes.Created, file.DirectoryName, file.Name));
            }
            Logger.Instance.Debug("Start monitoring security log path: {0}", ClientLogMonitor.TxThrLogDir);

            _thrFileCreateWatcherTimer = new FileWatcherTimer(new FileSystemEventHandler(SecurityFileSystemWatcher_Created));
            _securityFileSystemWatcher = new FileSystemWatcher();
            _securityFileSystemWatcher.Path = ClientLogMonitor.TxThrLogDir;
            _securityFileSystemWatcher.Created += new FileSystemEventHandler(_thrFileCreateWatcherTimer.OnFileChanged);
            _securityFileSystemWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Same replay-then-watch pattern for the MBAE security log folder. It needs _policy
        /// loaded, because the handler reads shield names from it.
        /// </summary>
        private void StartMBAESecurityLogMonitor()
        {
            Logger.Instance.Debug("Previous MBAE security log files.");

            foreach (string fullPath in Directory.GetFiles(ClientLogMonitor.MBAEThrLogDir))
            {
                FileInfo file = new FileInfo(fullPath);
                MBAESecurityFileSystemWatcher_Created(null, new System.IO.FileSystemEventArgs(System.IO.WatcherChangeTypes.Created, file.DirectoryName, file.Name));
            }
            Logger.Instance.Debug("Start monitoring MBAE security log path: " + ClientLogMonitor.MBAEThrLogDir);

            _MBAESecurityLogFileWatcherTimer = new FileWatcherTimer(new FileSystemEventHandler(MBAESecurityFileSystemWatcher_Created));
            _MBAESecurityLogFileSystemWatcher = new FileSystemWatcher();
            _MBAESecurityLogFileSystemWatcher.Path = ClientLogMonitor.MBAEThrLogDir;
            _MBAESecurityLogFileSystemWatcher.Created += new FileSystemEventHandler(_MBAESecurityLogFileWatcherTimer.OnFileChanged);
            _MBAESecurityLogFileSystemWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Results are replayed oldest first, by creation time, so ClientConfigTool.LastScanTime
        /// and LastScanResult end up holding the newest result.
        /// </summary>
        private void StartScanMonitor()
        {
            Logger.Instance.Debug("Scan previous scan result files.");

            string[] filePaths = Directory.GetFiles(ClientLogMonitor.TxScanDir);

            if (filePaths.Length > 0)
            {
                IComparer comparer = new FileCreationTimeComparer();
                Array.Sort(filePaths, comparer);

                foreach (string fullPath in filePaths)
                {
                    FileInfo file = new FileInfo(fullPath);
                    ScanFileSystemWatcher_Created(null, new FileSystemEventArgs(WatcherChangeTypes.Created, file.DirectoryName, file.Name));
                }
            }
            Logger.Instance.Debug("Start monitoring scan path: " + ClientLogMonitor.TxScanDir);

            _scanFileCreateWatcherTimer = new FileWatcherTimer(new FileSystemEventHandler(ScanFileSystemWatcher_Created));
            _scanFileSystemWatcher = new FileSystemWatcher();
            _scanFileSystemWatcher.Path = ClientLogMonitor.TxScanDir;
            _scanFileSystemWatcher.Created += new FileSystemEventHandler(_scanFileCreateWatcherTimer.OnFileChanged);
            _scanFileSystemWatcher.EnableRaisingEvents = true;
        }

        #endregion

        #region Client monitor event handler
        private void CommandFileSystemWatcher_Renamed(object sender, RenamedEventArgs e)
        {
            bool isStart = true;
            if (e.Name.StartsWith("START_", StringComparison.OrdinalIgnoreCase))
            {
                isStart = true;
            }
            else if (e.Name.StartsWith("FINISHED_", StringComparison.OrdinalIgnoreCase))
            {
                isStart = false;
            }
            else
            {
                return;
            }

            CommandTypeEnum commandType;
            try
            {
                // A name whose remainder matches no CommandTypeEnum name throws. The error is
                // logged and the file is left where it is.
                commandType = ParseCommandTypeByFileName(isStart, e.Name);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex.ToString());
                return;
            }
            // The first File.Exists avoids taking the lock for files already gone. The check is
            // repeated under the lock because another caller may have reported and deleted the
            // same file while this one waited.
            if (File.Exists(e.FullPath))
            {
                // Both times default to now, so a file without date lines still reports current
                // times.
                DateTime commandStartTime = DateTime.Now;
                DateTime signatureUpdateTime = DateTime.Now;

                lock (this._syncRoot)
                {
                    if (File.Exists(e.FullPath))
                    {
                        long commandID = 0;      // command ID
                        string commandResult = string.Empty;
                        using (StreamReader command = new StreamReader(e.FullPath))
                        {
                            string commandInfo = command.ReadLine();

                            if (commandInfo.EndsWith("&"))
                            {
                                commandInfo = commandInfo.Substring(0, commandInfo.Length - 1);
                            }

                            // If the ID does not parse, commandID stays 0 and the block below that
                            // reports and deletes is skipped.
                            long.TryParse(commandInfo, out commandID);
                            while (command.Peek() >= 0)
                            {
                                commandInfo = command.ReadLine();

                                if (DateTime.TryParse(commandInfo, CultureInfo.GetCultureInfo("en-US"), DateTimeStyles.None, out commandStartTime))
                                {
                                    break;
                                }
                            }
                            if (command.Peek() >= 0)
                            {
                                signatureUpdateTime = DateTime.Parse(command.ReadLine(), CultureInfo.GetCultureInfo("en-US"));
                            }
                            if (command.Peek() >= 0)
                            {
                                commandResult = command.ReadLine();
                            }

                            command.Close();
                        }

                        try
                        {
                            // START files are never deleted here. Only a successfully reported
                            // FINISHED file is removed.
                            if (commandID > 0)
                            {
                                if (isStart)
                                {
                                    Logger.Instance.Info("Reporting starting command: {0}; start time: {1:yyyy-MM-dd hh:mm:ss.fff}", Enum.GetName(typeof(CommandTypeEnum), commandType), commandStartTime);
                                    // Only the three scan types switch the status to Scanning when
                                    // they start.
                                    if (commandType == CommandTypeEnum.Flash_Scan || commandType == CommandTypeEnum.Quick_Scan || commandType == CommandTypeEnum.Full_Scan)
                                    {
                                        _status = StatusEnum.Scanning;
                                    }

                                    ClientCommunicator.Instance.StartCommand(commandType, commandID, commandStartTime);
                                    Logger.Instance.Info("Reported starting command: {0}; start time: {1:yyyy-MM-dd hh:mm:ss.fff}", Enum.GetName(typeof(CommandTypeEnum), commandType), commandStartTime);
                                }
                                else // Command finished
                                {
                                    Logger.Instance.Info("Reporting finishing command: {0}; start time: {1:yyyy-MM-dd hh:mm:ss.fff}", Enum.GetName(typeof(CommandTypeEnum), commandType), commandStartTime);
                                    string databaseVersion = string.Empty;
                                    string databaseDate = string.Empty;
                                    // For a database update the file's result line is discarded.
                                    // The registry database version becomes the result, and the
                                    // registry date replaces the signature time when it parses.
                                    if (commandType == CommandTypeEnum.Database_Update)
                                    {
                                        commandResult = string.Empty;
                                        databaseVersion = GetCoreClientDBVersion();
                                        databaseDate = GetCoreClientDBUpdateDate();
                                        DateTime databaseUpdateTime;
                                        if (databaseDate.Length > 0 && DateTime.TryParse(databaseDate, out databaseUpdateTime))
                                        {
                                            signatureUpdateTime = databaseUpdateTime;
                                        }
                                        commandResult = databaseVersion;
                                    }
                                    ClientCommunicator.Instance.FinishCommand(commandType, commandID, commandStartTime, signatureUpdateTime, 0, commandResult);
                                    Logger.Instance.Info("Reported finishing command: {0}; start time: {1:yyyy-MM-dd hh:mm:ss.fff}", Enum.GetName(typeof(CommandTypeEnum), commandType), commandStartTime);
                                    // The file is deleted only after FinishCommand returns. A
                                    // failure keeps it, and the next heartbeat's FINISHED_* rescan
                                    // retries it.
                                    File.Delete(e.FullPath);
                                    // _databaseVersion only advances. Setting _lastReportSignature
                                    // starts the 60-minute window in which the heartbeat does not
                                    // resend the date for an unchanged version.
                                    if (commandType == CommandTypeEnum.Database_Update && Utility.CompareSignatureVersion(databaseVersion, _databaseVersion) > 0)
                                    {
                                        _databaseVersion = databaseVersion;
                                        _lastReportSignature = DateTime.Now;
                                    }

                                    // Another scan may still be running when this command
                                    // finishes. Any remaining START_*Scan*.xml keeps the status at
                                    // Scanning, otherwise it returns to Online.
                                    string[] filePath = Directory.GetFiles(ClientCommandMonitor.RxCmdDir, "START_*Scan*.xml");
                                    if (filePath != null && filePath.Length > 0)
                                    {
                                        _status = StatusEnum.Scanning;
                                    }
                                    else
                                    {
                                        _status = StatusEnum.Online;
                                    }
                                }
                            }
                        }
                        catch (System.Web.Services.Protocols.SoapException soapEx)
                        {
                            SoapExceptionExInfo ex = new SoapExceptionExInfo(soapEx);
                            Logger.Instance.Error("Failed to report {0} command: {1}; {2}", isStart ? "start" : "finish", ex.ErrMessage, soapEx);
                        }
                        catch (Exception ex)
                        {
                            Logger.Instance.Error("Failed to repoprt {0} command: {1}", isStart ? "start" : "finish", ex);
                        }
                        finally
                        {
                            MemoryManagement.FlushMemory();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the whole file, parses tab-separated records and sends them in one call. The
        /// exclusive open (FileShare.None) fails while another process still has the file open. Any
        /// error breaks out for a null sender (startup replay); otherwise the thread sleeps 15
        /// minutes and retries the same path.
        /// </summary>
        private void SystemLogFileSystemWatcher_Created(object sender, FileSystemEventArgs e)
        {
            while (true)
            {
                try
                {
                    // A file already removed ends the loop quietly at the break below.
                    if (File.Exists(e.FullPath))
                    {
                        Logger.Instance.Info("Processing MBAM system log: " + e.FullPath);
                        string line = string.Empty;
                        List<string> logLines = new List<string>();
                        using (FileStream logFile = new FileStream(e.FullPath, FileMode.Open, FileAccess.Read, FileShare.None))
                        {
                            using (StreamReader logStream = new StreamReader(logFile))
                            {
                                while (logStream.Peek() >= 0)
                                {
                                    line = logStream.ReadLine();

                                    if (line.Length > 0)
                                    {
                                        logLines.Add(line);
                                    }
                                }
                            }
                        }

                        List<ApiClients.SCClientServiceApi.SCClientServiceProxy.ClientSystemLogInfo> systemLogs = new List<ApiClients.SCClientServiceApi.SCClientServiceProxy.ClientSystemLogInfo>();
                        for (int i = 0; i < logLines.Count; i++)
                        {
                            // A record needs exactly 12 fields. Lines with an empty host, a type
                            // outside 0–255 or an unparsable time are dropped without logging.
                            // Lines with the wrong field count are logged as wrong.
                            string[] logInfo = logLines[i].Split('\t');
                            if (logInfo != null && logInfo.Length == 12)
                            {
                                byte LogType = 0;
                                DateTime Time;
                                if (!(string.IsNullOrEmpty(logInfo[0]) || !byte.TryParse(logInfo[2], out LogType) || !DateTime.TryParse(logInfo[6], out Time)))
                                {
                                    ApiClients.SCClientServiceApi.SCClientServiceProxy.ClientSystemLogInfo systemLog = new ApiClients.SCClientServiceApi.SCClientServiceProxy.ClientSystemLogInfo();
                                    systemLog.HostName = logInfo[0];
                                    systemLog.Domain = logInfo[1];
                                    systemLog.LogType = LogType;
                                    systemLog.Source = logInfo[3];
                                    systemLog.Event = logInfo[4];
                                    systemLog.Results = logInfo[5];
                                    systemLog.Time = Time;
                                    systemLog.LogonUser = logInfo[7];
                                    systemLog.IPAddress = logInfo[8];
                                    systemLog.MacAddress = logInfo[9];
                                    systemLog.Description = logInfo[10];
                                    systemLog.Data = logInfo[11];
                                    systemLogs.Add(systemLog);
                                }
                            }
                            else
                            {
                                Logger.Instance.Error("MBAM system log record is wrong: \"{0}\"", logLines[i]);
                            }
                        }
                        Logger.Instance.Info("About to send MBAM system log: {0}", e.FullPath);
                        // When no record is valid, nothing is sent and the file is not deleted.
                        if (systemLogs.Count > 0)
                        {
                            ClientCommunicator.Instance.SendSystemLog(systemLogs);
                            File.Delete(e.FullPath);
                        }
                    }
                    break;
                }
                catch (System.Web.Services.Protocols.SoapException soapEx)
                {
                    SoapExceptionExInfo ex = new SoapExceptionExInfo(soapEx);
                    Logger.Instance.Error("Failed to send system log: {0}; {1}", ex.ErrMessage, soapEx);
                    if (sender == null)
                    {
                        break;
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(LOG_DELETE_FREQUENCY);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("Failed to send system log: {0}", ex);
                    if (sender == null)
                    {
                        break;
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(LOG_DELETE_FREQUENCY);
                    }
                }
                finally
                {
                    MemoryManagement.FlushMemory();
                }
            }
        }

        /// <summary>
        /// Same flow as the MBAM system log handler. Field 10 must also parse as an int, and
        /// typeDic turns it into the Description. Records failing any check are dropped.
        /// </summary>
        private void MBAESystemLogFileSystemWatcher_Created(object sender, FileSystemEventArgs e)
        {
            while (true)
            {
                try
                {
                    if (File.Exists(e.FullPath))
                    {
                        SC.Common.Logger.Instance.Info("Processing MBAE system log: " + e.FullPath);
                        string line = string.Empty;
                        List<string> logLines = new List<string>();
                        FileStream logFile = new FileStream(e.FullPath, FileMode.Open, FileAccess.Read, FileShare.None);
                        StreamReader logStream = new StreamReader(logFile);
                        while (logStream.Peek() >= 0)
                        {
                            line = logStream.ReadLine();

                            if (line.Length > 0)
                            {
                                logLines.Add(line);
                            }
                        }
                        logStream.Close();
                        logFile.Close();

                        List<ApiClients.SCClientServiceApi.SCClientServiceProxy.ClientSystemLogInfo> systemLogs = new List<ApiClients.SCClientServiceApi.SCClientServiceProxy.ClientSystemLogInfo>();
                        for (int i = 0; i < logLines.Count; i++)
                        {
                            string[] logInfo = logLines[i].Split('\t');
                            if (logInfo != null && logInfo.Length == 12)
                            {
                                byte LogType = 0;
                                DateTime Time;
                                int type;
                                // All four parses must succeed. For example, field 10 = "3" gives
                                // the Description "MBAE GUI logs cleared by user".
                                if (!(string.IsNullOrEmpty(logInfo[0]) || !byte.TryParse(logInfo[2], out LogType) || !DateTime.TryParse(logInfo[6], out Time)) && int.TryParse(logInfo[10], out type))
                                {
                                    ApiClients.SCClientServiceApi.SCClientServiceProxy.ClientSystemLogInfo systemLog = new ApiClients.SCClientServiceApi.SCClientServiceProxy.ClientSystemLogInfo();
                                    systemLog.HostName = logInfo[0];
                                    systemLog.Domain = logInfo[1];
                                    systemLog.LogType = LogType;
                                    systemLog.Source = logInfo[3];
                                    systemLog.Event = logInfo[4];
                                    systemLog.Results = logInfo[5];
                                    systemLog.Time = Time;
                                    systemLog.LogonUser = logInfo[7];
                                    systemLog.IPAddress = logInfo[8];
                                    systemLog.MacAddress = logInfo[9];
                                    systemLog.Description = typeDic.ContainsKey(type) ? typeDic[type] : string.Format("Unknown ({0})", type);
                                    systemLog.Data = logInfo[11];
                                    systemLogs.Add(systemLog);
                                }
                            }
                            else
                            {
                                SC.Common.Logger.Instance.Error("MBAE system log record is wrong: \"{0}\"", logLines[i]);
                            }
                        }
                        SC.Common.Logger.Instance.Debug("About to send MBAE system log: " + e.FullPath);
                        if (systemLogs.Count > 0)
                        {
                            ClientCommunicator.Instance.SendSystemLog(systemLogs);
                            File.Delete(e.FullPath);
                        }
                    }
                    break;
                }
                catch (System.Web.Services.Protocols.SoapException soapEx)
                {
                    SoapExceptionExInfo ex = new SoapExceptionExInfo(soapEx);
                    SC.Common.Logger.Instance.Error("Failed to send MBAE system log: {0}; {1}", ex.ErrMessage, soapEx);
                    if (sender == null)
                    {
                        break;
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(LOG_DELETE_FREQUENCY);
                    }
                }
                catch (Exception ex)
                {
                    SC.Common.Logger.Instance.Error("Failed to send MBAE system log: {0}", ex);
                    if (sender == null)
                    {
                        break;
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(LOG_DELETE_FREQUENCY);
                    }
                }
                finally
                {
                    MemoryManagement.FlushMemory();
                }
            }
        }

        /// <summary>
        /// Same read, send and retry flow for MBAM security records of exactly 17 tab-separated
        /// fields. Host and threat name must be non-empty, and fields 3, 6 and 7 must parse as int,
        /// byte and date. Fields 8 (bool) and 14 (byte) are checked next, and lines failing any
        /// check are dropped without logging.
        /// </summary>
        private void SecurityFileSystemWatcher_Created(object sender, FileSystemEventArgs e)
        {
            while (true)
            {
                try
                {
                    if (File.Exists(e.FullPath))
                    {
                        SC.Common.Logger.Instance.Info("Processing MBAM security log: " + e.FullPath);
                        string line = string.Empty;
                        List<string> logLines = new List<string>();
                        FileStream logFile = new FileStream(e.FullPath, FileMode.Open, FileAccess.Read, FileShare.None);
                        StreamReader logStream = new StreamReader(logFile);
                        while (logStream.Peek() >= 0)
                        {
                            line = logStream.ReadLine();
                            if (line.Length > 0)
                            {
                                logLines.Add(line);
                            }
                        }
                        logStream.Close();
                        logFile.Close();

                        List<ApiClients.SCClientServiceApi.SCClientServiceProxy.ClientSecurityLogInfo> securityLogs = new List<ApiClients.SCClientServiceApi.SCClientServiceProxy.ClientSecurityLogInfo>();
                        for (int i = 0; i < logLines.Count; i++)
                        {
                            string[] logInfo = logLines[i].Split('\t');
                            byte ThreatLevel, Action;
                            int ObjectTypeScanned;
                            DateTime time;
                            if (logInfo != null && logInfo.Length == 17
                                && !string.IsNullOrEmpty(logInfo[0]) && !string.IsNullOrEmpty(logInfo[5])
                                && int.TryParse(logInfo[3], out ObjectTypeScanned) && byte.TryParse(logInfo[6], out ThreatLevel) && DateTime.TryParse(logInfo[7], out time))
                            {
                                // Treat a time without a kind as local time.
                                if (time.Kind == DateTimeKind.Unspecified)
                                {
                                    // Rebuilding the value with Kind Local keeps year through
                                    // seconds and drops any milliseconds. For example 10:15:30.250
                                    // becomes 10:15:30 local.
                                    time = new DateTime(time.Year, time.Month, time.Day, time.Hour, time.Minute, time.Second, DateTimeKind.Local);
                                }

                                bool IsResolved = false;
                                // bool.TryParse accepts only "True" or "False", in any letter
                                // case; anything else drops the record.
                                if (bool.TryParse(logInfo[8], out IsResolved) && byte.TryParse(logInfo[14], out Action))
                                {
                                    ApiClients.SCClientServiceApi.SCClientServiceProxy.ClientSecurityLogInfo securityLog = new ApiClients.SCClientServiceApi.SCClientServiceProxy.ClientSecurityLogInfo
                                    {
                                        HostName = logInfo[0],
                                        Domain = logInfo[1],
                                        ObjectScanned = logInfo[2],
                                        ObjectTypeScanned = ObjectTypeScanned,
                                        Operation = logInfo[4],
                                        ThreatName = logInfo[5],
                                        ThreatLevel = ThreatLevel,
                                        Time = time,
                                        IsResolved = IsResolved,
                                        LogonUser = logInfo[9],
                                        IPAddress = logInfo[10],
                                        MacAddress = logInfo[11],
                                        Description = logInfo[12],
                                        Event = logInfo[13],
                                        Action = Action,
                                        Data = logInfo[15],
                                        Source = logInfo[16]
                                    };
                                    securityLogs.Add(securityLog);
                                }
                            }
                        }
                        SC.Common.Logger.Instance.Info("About to send MBAM security log: {0}", e.FullPath);
                        if (securityLogs.Count > 0)
                        {
                            ClientCommunicator.Instance.SendSecurityLog(securityLogs);
                            File.Delete(e.FullPath);
                        }
                    }
                    break;
                }
                catch (System.Web.Services.Protocols.SoapException soapEx)
                {
                    SoapExceptionExInfo ex = new SoapExceptionExInfo(soapEx);
                    SC.Common.Logger.Instance.Error("Failed to send MBAM security log: {0}; {1}", ex.ErrMessage, soapEx);
                    if (sender == null)
                    {
                        break;
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(LOG_DELETE_FREQUENCY);
                    }
                }
                catch (Exception ex)
                {
                    SC.Common.Logger.Instance.Error("Failed to send MBAM security log: {0}", ex);
                    if (sender == null)
                    {
                        break;
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(LOG_DELETE_FREQUENCY);
                    }
                }
                finally
                {
                    MemoryManagement.FlushMemory();
                }
            }
        }

        /// <summary>
        /// Same read, send and retry flow for MBAE security records of exactly 21 fields. The
        /// attack and shield tables are built once per call, before the retry loop. A retry after
        /// 15 minutes therefore still uses the shield names from the first attempt.
        /// </summary>
        private void MBAESecurityFileSystemWatcher_Created(object sender, FileSystemEventArgs e)
        {
            Hashtable appDic = GetAttackTypeValue();
            Hashtable allShieldApps = GetAllShieldApps();
            while (true)
            {
                try
                {
                    if (File.Exists(e.FullPath))
                    {
                        SC.Common.Logger.Instance.Info("Processing MBAE security log: {0}", e.FullPath);
                        string line = string.Empty;
                        List<string> logLines = new List<string>();
                        FileStream logFile = new FileStream(e.FullPath, FileMode.Open, FileAccess.Read, FileShare.None);
                        StreamReader logStream = new StreamReader(logFile);
                        while (logStream.Peek() >= 0)
                        {
                            line = logStream.ReadLine();
                            if (line.Length > 0)
                            {
                                logLines.Add(line);
                            }
                        }
                        logStream.Close();
                        logFile.Close();

                        List<ApiClients.SCClientServiceApi.SCClientServiceProxy.ClientSecurityLogInfo> securityLogs = new List<ApiClients.SCClientServiceApi.SCClientServiceProxy.ClientSecurityLogInfo>();
                        for (int i = 0; i < logLines.Count; i++)
                        {
                            string[] logInfo = logLines[i].Split('\t');
                            byte ThreatLevel, Action;
                            int ObjectTypeScanned;
                            int AttackID;
                            DateTime time;
                            bool IsResolved;
                            if (logInfo != null && logInfo.Length == 21
                                && !string.IsNullOrEmpty(logInfo[0])
                                && int.TryParse(logInfo[3], out ObjectTypeScanned) && byte.TryParse(logInfo[5], out ThreatLevel) && DateTime.TryParse(logInfo[6], out time) && bool.TryParse(logInfo[7], out IsResolved)
                                && byte.TryParse(logInfo[13], out Action) && int.TryParse(logInfo[20], out AttackID))
                            {
                                ApiClients.SCClientServiceApi.SCClientServiceProxy.ClientSecurityLogInfo securityLog = new ApiClients.SCClientServiceApi.SCClientServiceProxy.ClientSecurityLogInfo();
                                securityLog.HostName = logInfo[0];
                                securityLog.Domain = logInfo[1];
                                //Real name of appllication
                                String appName = Path.GetFileNameWithoutExtension(logInfo[2]).ToLower();
                                securityLog.ApplicationFullPath = logInfo[2];
                                securityLog.Application = allShieldApps[appName] != null ? allShieldApps[appName].ToString() : Path.GetFileName(logInfo[2]);

                                securityLog.ObjectTypeScanned = ObjectTypeScanned;
                                securityLog.Operation = logInfo[4];
                                // AttackID comes from field 20. For example 508 maps to "Exploit
                                // ROP attack blocked"; unknown IDs are logged and get
                                // _unknownTypeName.
                                if (appDic[AttackID] != null)
                                {
                                    securityLog.ThreatName = appDic[AttackID].ToString();
                                }
                                else
                                {
                                    SC.Common.Logger.Instance.Debug("Unknown MBAE type, type id: {0}, use the generic name.", AttackID);
                                    securityLog.ThreatName = _unknownTypeName;
                                }
                                securityLog.ThreatLevel = ThreatLevel;
                                securityLog.Time = time;
                                securityLog.IsResolved = IsResolved;
                                securityLog.LogonUser = logInfo[8];
                                securityLog.IPAddress = logInfo[9];
                                securityLog.MacAddress = logInfo[10];
                                securityLog.Description = logInfo[11];
                                securityLog.Event = logInfo[12];
                                securityLog.Action = Action;
                                securityLog.Data = logInfo[14];
                                securityLog.Source = logInfo[15];

                                // Field 16 fills both ObjectScanned and Payload. Unlike the MBAM
                                // handler, the time keeps whatever Kind DateTime.TryParse gave it.
                                securityLog.ObjectScanned = securityLog.Payload = logInfo[16];
                                securityLog.PayloadChecksum = logInfo[17];
                                securityLog.PayloadUrl = logInfo[18];
                                securityLog.PayloadProc = logInfo[19];

                                securityLogs.Add(securityLog);
                            }
                        }
                        SC.Common.Logger.Instance.Info("About to send MBAE security log: {0}", e.FullPath);
                        if (securityLogs.Count > 0)
                        {
                            ClientCommunicator.Instance.SendSecurityLog(securityLogs);
                            File.Delete(e.FullPath);
                        }
                    }
                    break;
                }
                catch (System.Web.Services.Protocols.SoapException soapEx)
                {
                    SoapExceptionExInfo ex = new SoapExceptionExInfo(soapEx);
                    SC.Common.Logger.Instance.Error("Failed to send MBAE security log: {0}; {1}", ex.ErrMessage, soapEx);
                    if (sender == null)
                    {
                        break;
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(LOG_DELETE_FREQUENCY);
                    }
                }
                catch (Exception ex)
                {
                    SC.Common.Logger.Instance.Error("Failed to send MBAE security log: {0}", ex);
                    if (sender == null)
                    {
                        break;
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(LOG_DELETE_FREQUENCY);
                    }
                }
                finally
                {
                    MemoryManagement.FlushMemory();
                }
            }
        }

        /// <summary>
        /// Only the last non-empty line counts. It must hold exactly two tab-separated fields: a
        /// non-empty result text, then a parsable time. Success reports the result, saves it in
        /// ClientConfigTool for the next registration, and deletes the file. Empty or invalid files
        /// are logged and left on disk.
        /// </summary>
        private void ScanFileSystemWatcher_Created(object sender, FileSystemEventArgs e)
        {
            while (true)
            {
                try
                {
                    if (File.Exists(e.FullPath))
                    {
                        Logger.Instance.Info("Processing scan result: {0}", e.FullPath);
                        string line = string.Empty;
                        List<string> logLines = new List<string>();
                        FileStream logFile = new FileStream(e.FullPath, FileMode.Open, FileAccess.Read, FileShare.None);
                        StreamReader logStream = new StreamReader(logFile);
                        while (logStream.Peek() >= 0)
                        {
                            line = logStream.ReadLine();

                            if (line.Length > 0)
                            {
                                logLines.Add(line);
                            }
                        }
                        logStream.Close();
                        logFile.Close();

                        if (logLines.Count > 0)
                        {
                            string[] logInfo = logLines[logLines.Count - 1].Split('\t');
                            if (logInfo != null && logInfo.Length == 2)
                            {
                                DateTime time;
                                if (!string.IsNullOrEmpty(logInfo[0]) && DateTime.TryParse(logInfo[1], out time))
                                {
                                    Logger.Instance.Info("About to send scan result: {0}", e.FullPath);
                                    ClientCommunicator.Instance.ReportScanResult(time, logInfo[0]);
                                    ClientConfigTool.LastScanTime = time;
                                    ClientConfigTool.LastScanResult = logInfo[0];
                                    File.Delete(e.FullPath);
                                }
                                else
                                {
                                    Logger.Instance.Error("Scan result file is invalid.");
                                }
                            }
                            else
                            {
                                Logger.Instance.Error("Scan result file is invalid.");
                            }
                        }
                        else
                        {
                            Logger.Instance.Error("Scan result file is empty.");
                        }
                    }
                    break;
                }
                catch (System.Web.Services.Protocols.SoapException soapEx)
                {
                    SoapExceptionExInfo ex = new SoapExceptionExInfo(soapEx);
                    Logger.Instance.Error("Failed to send scan result: {0}; {1}", ex.ErrMessage, soapEx);
                    if (sender == null)
                    {
                        break;
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(LOG_DELETE_FREQUENCY);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("Failed to send scan result: {0}", ex);
                    if (sender == null)
                    {
                        break;
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(LOG_DELETE_FREQUENCY);
                    }
                }
                finally
                {
                    MemoryManagement.FlushMemory();
                }
            }
        }
        #endregion

        #region Client status change handler
        /// <summary>
        /// Fetches the full policy, writes it to the policy file before applying it so a restart
        /// loads the same one, then updates the cached policy and summary, pushes the policy to the
        /// engine and sends a heartbeat at once. Any failure leaves the previous policy in force.
        /// </summary>
        private void Communicator_NewPolicyAvailable(object sender, NewPolicyAvailableEventArgs e)
        {
            try
            {
                // This is triggered when the client receives a heartbeat from the management server
                // with a latest policy summary different than the client's.
                // It happens after the client restarts and it also can happen if IT admin makes policy changes at run-time.

                Logger.Instance.Info("Policy changed from: {0} to {1}", _policySummary, e.PolicySummary);

                // Download policy from server and persist to disk.
                Logger.Instance.Info("Need to get the latest policy from the server");

                PolicyContentInfo policy = ClientCommunicator.Instance.GetPolicy();

                Logger.Instance.Info("The latest policy is: {0} ver: {1}", policy.Name, policy.x_Version);

                string policyFilePath = Path.Combine(SccommConsts.SccommRootDir, POLICY_FILE_NAME);

                Logger.Instance.Debug("I am about to write the policy");
                ParseObjectHelper.XMLSerializeObjectToFile<PolicyContentInfo>(policy, policyFilePath);

                // Use new client policy.
                ApplyPolicy(policy, e.PolicySummary);

                // Modify client engine configuration to use new policy
                ApplyPolicyToCoreclient();

                // The direct heartbeat sends the new summary without waiting a full interval. Its
                // finally block also resets the timer interval from the new policy.
                HeartbeatToMeeTimer_Elapsed(null, null);
            }
            catch (System.Web.Services.Protocols.SoapException soapEx)
            {
                SoapExceptionExInfo ex = new SoapExceptionExInfo(soapEx);
                Logger.Instance.Error("Failed to get policy: {0}; {1}", ex.ErrMessage, soapEx);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Failed to get policy {0}", ex);
            }
            finally
            {
                MemoryManagement.FlushMemory();
            }
        }

        /// <summary>
        /// Returns without action when no MBAM version was found. With server updates, it compares
        /// e.Version with the first line of the version.check file, or with the registry version
        /// when that file is empty or missing. Only a higher server version is downloaded. Without
        /// server updates, every event starts an Internet update of the core client.
        /// </summary>
        private void Communicator_NewSignaturesAvailable(object sender, NewSignaturesAvailableEventArgs e)
        {
            if (string.IsNullOrEmpty(ClientVersion))
                return;

            try
            {
                if (_policy.SignatureUpdater.IsFromMEEServer)
                {
                    // Update client signatures from the management server.

                    // This is triggered when the client receives a heartbeat from the
                    // management server with a signature version different than the client's.
                    Logger.Instance.Info("The latest signatures version is: {0}", e.Version);

                    //added so we don't just keep logging this after the first time we see the new version, will help keep logs small.
                    bool firstDownload = _lastServerSignatureVersion == null || _lastServerSignatureVersion != e.Version;
                    // firstDownload is true only for a version not seen before. It limits the "Not
                    // need to download" debug line to once per version.
                    if (firstDownload)
                        _lastServerSignatureVersion = e.Version;

                    // Compare signature version with local install.
                    string currentVer = GetSCCommDBVersion();
                    if (string.IsNullOrEmpty(currentVer))
                    {
                        currentVer = GetCoreClientDBVersion();
                    }

                    if (Utility.CompareSignatureVersion(e.Version, currentVer) > 0)
                    {
                        // Download and install signatures from management server.
                        Logger.Instance.Info("Download the latest signatures from server.");
                        using (WebClientWithDecompression webClient = new WebClientWithDecompression())
                        {
                            ProxyServerInfo info = _policy.Updater.ProxyServer;
                            if (info != null && info.IsUseProxyServer)
                            {
                                Logger.Instance.Info("Use proxy to get signatures.");
                                webClient.Proxy = GetProxyBySignatureConfigInfo(info);
                            }
                            else
                            {
                                Logger.Instance.Info("Not using a proxy to get signatures.");
                            }

                            webClient.Encoding = Encoding.Default;
                            string remoteHost = ClientConfigTool.RemoteHost;

                            remoteHost = remoteHost.Substring(0, remoteHost.IndexOf(@"/", "https://".Length));
                            string signaturePath = ClientCommunicator.Instance.SignaturePath;

                            signaturePath = signaturePath.Trim("/".ToCharArray());
                            // download signature file
                            string signatureFile = String.Format("{0}/{1}/rules.ref", remoteHost, signaturePath);
                            Logger.Instance.Debug("Download signature file: {0}", signatureFile);

                            webClient.DownloadFile(signatureFile, ClientConfigTool.SignatureFilePath);
                            Logger.Instance.Debug("Check rules.new file size: {0}", new FileInfo(ClientConfigTool.SignatureFilePath).Length);

                            // download meta data file
                            signatureFile = String.Format("{0}/{1}/rules.ref.yaml", remoteHost, signaturePath);
                            Logger.Instance.Debug("Download meta file: " + signatureFile);
                            webClient.DownloadFile(signatureFile, ClientConfigTool.SignatureMetaPath);
                            Logger.Instance.Debug("Check rules.new.yaml file size: {0}", new FileInfo(ClientConfigTool.SignatureMetaPath).Length);


                            // download version file.
                            signatureFile = String.Format("{0}/{1}/mbam.check.database", remoteHost, signaturePath);
                            Logger.Instance.Debug("Download version file: {0}", signatureFile);
                            // The version file is written last and in display form.
                            // GetSCCommDBVersion therefore reports a version only after both
                            // signature files have been downloaded.
                            string versionContent = SCHelper.GetSignatureDisplayVersion(webClient.DownloadString(signatureFile));
                            File.WriteAllText(ClientConfigTool.SignatureVersionFilePath, versionContent, Encoding.ASCII);
                            Logger.Instance.Debug("Check version.check file content: {0}", versionContent);
                        }

                        // Check whether need to execute this function.
                        if (e.ExecuteUpgrade)
                        {
                            // Tell PELMEZA to re-read signatures by writing a log file.
                            // PELMEZA exports a message when signatures become available.
                            // Need to make sure an update ran without problems.
                            if (ClientCommandMonitor.ExecuteCoreClientUpdate(true))
                            {
                                // A successful engine update is announced by writing one
                                // tab-separated MESSAGE line, in Unicode, to an unused GUI log
                                // file name.
                                string guiLogFilePath = ClientLogMonitor.GetUnUsedLogFileName();

                                string lines = string.Format("{0}\t{1}\tMESSAGE\tDatabase is upgraded to version {2}. Source: Management Server"
                                    , DateTime.Now.ToLongTimeString(), ClientHostInfo.GetUserName(), SCHelper.GetSignatureDisplayVersion(e.Version));
                                File.WriteAllText(guiLogFilePath, lines, Encoding.Unicode);
                            }
                        }
                    }
                    else if (firstDownload)
                    {
                        Logger.Instance.Debug("Not need to download signatures.");
                    }
                }
                else
                {
                    // Update client signatures from the Internet.
                    Logger.Instance.Debug("Download the latest signatures from Internet.");

                    ClientCommandMonitor.ExecuteCoreClientUpdate(true);
                }
            }
            catch (System.Web.Services.Protocols.SoapException soapEx)
            {
                SoapExceptionExInfo ex = new SoapExceptionExInfo(soapEx);
                Logger.Instance.Error("Failed to get signatures: {0}; {1}", ex.ErrMessage, soapEx);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Failed to get signatures: {0}", ex);
            }
            finally
            {
                MemoryManagement.FlushMemory();
            }
        }

        /// <summary>
        /// Responds to commands issued by the management server. 
        /// </summary>
        private void Communicator_CommandReceived(object sender, CommandReceivedEventArgs e)
        {
            // Commands are ignored when no MBAM version was found or when the command folder is
            // missing.
            if (String.IsNullOrEmpty(ClientVersion))
                return;

            try
            {
                if (!Directory.Exists(ClientCommandMonitor.RxCmdDir))
                {
                    return;
                }
                string prefix = e.CommandType.ToString();

                Logger.Instance.Debug("Receive command: {0}", prefix);

                // Except for exclusions, a command is dropped when any *<type>*.xml file already
                // exists. That match includes pending, START_ and FINISHED_ files of the same
                // type, so a duplicate request is not queued while one is outstanding.
                if (e.CommandType != CommandTypeEnum.Security_Protection_Exclusion)
                {
                    string[] filePaths = Directory.GetFiles(ClientCommandMonitor.RxCmdDir, string.Format("*{0}*.xml", prefix));
                    if (filePaths.Length == 0)
                    {
                        if (e.CommandType == CommandTypeEnum.Database_Update)
                        {
                            // A database update first pulls signatures from the server without
                            // running the engine update. The command file written next then
                            // triggers the update locally.
                            Communicator_NewSignaturesAvailable(this, new NewSignaturesAvailableEventArgs(e.CommandData, false)); // update signatures from sc server firstly
                        }
                        using (StreamWriter resultFile = new StreamWriter(GetUnUsedCommandFileName(prefix), false))
                        {
                            // The file holds only the ID when there is no data or for a database
                            // update. Otherwise "&" is appended, for example "42&", which
                            // CommandFileSystemWatcher_Renamed strips when it reads the ID.
                            if (string.IsNullOrEmpty(e.CommandData) || e.CommandType == CommandTypeEnum.Database_Update)
                            {
                                resultFile.Write(e.CommandID);
                            }
                            else
                            {
                                resultFile.Write(e.CommandID.ToString() + "&");
                            }

                            resultFile.Close();
                        }
                    }
                }
                else
                {
                    // Exclusion commands always get a new file: the ID, then the value of each
                    // Path element of CommandData on its own line. Malformed XML throws after the
                    // ID is already written, so the file keeps only the ID and the error is
                    // logged.
                    using (StreamWriter resultFile = new StreamWriter(GetUnUsedCommandFileName(prefix), false))
                    {
                        if (string.IsNullOrEmpty(e.CommandData))
                        {
                            resultFile.Write(e.CommandID);
                        }
                        else
                        {
                            resultFile.Write(e.CommandID.ToString());

                            XElement commands = XElement.Parse(e.CommandData);

                            if (commands != null)
                            {
                                foreach (XElement element in commands.Elements("Path"))
                                {
                                    resultFile.Write("{0}{1}", resultFile.NewLine, element.Value);
                                }
                            }
                        }

                        resultFile.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Failed to process command: {0}", ex);
            }
        }

        /// <summary>
        /// Move the client to a new group, which may come with a new policy.
        /// </summary>
        private void Communicator_ClientGroupChanged(object sender, ClientGroupChangedEventArgs e)
        {
            // Clearing _ouFullPath makes the next heartbeat's comparison differ, so it sends the
            // OU path even if unchanged. Clearing the environment snapshot and setting
            // _needSendEnviromentInfo sends null as the previous environment info.
            Logger.Instance.Info("New client group client group: {0}", e.GroupID);

            ClientConfigTool.ClientGroup = e.GroupID; // ClientGroup
            _clientGroupID = e.GroupID;
            _ouFullPath = null;
            _clientEnviromentInfo = null;    // force to send enviroment info
            _needSendEnviromentInfo = true;
        }

        /// <summary>
        /// re-register client with the management server if client id/guid does not exist
        /// </summary>
        private void Communicator_RegistrationRequired()
        {
            // Registers again with the stored client ID, if any, and logs the outcome. Failure is
            // only logged.
            Logger.Instance.Info("About to register the client with the management server");

            // Register this Client and send identification and enviroment information
            Guid clientID;
            bool registrationResult = RegisterClient(out clientID);

            Logger.Instance.Info("Finished registering the client with the management server: {0}", registrationResult ? "Success" : "Failed");
        }
        #endregion

        #region Policy Appliance
        /// <summary>
        /// isPolicyUpdated is true on the first policy, and when IsFromMEEServer flips; a flip also
        /// clears _checkInternetTime so other sources are checked at once. CheckInterval is in
        /// seconds, so 300 gives 300000 ms. A value of 0 makes the Interval setter throw, because
        /// System.Timers.Timer requires a positive interval.
        /// </summary>
        private void ApplyPolicy(PolicyContentInfo policy, string policySummary)
        {
            bool isPolicyUpdated = _policy == null;

            if (_policy != null && policy != null
                && _policy.SignatureUpdater.IsFromMEEServer != policy.SignatureUpdater.IsFromMEEServer)
            {
                isPolicyUpdated = true;
                _checkInternetTime = null;
            }
            _policy = policy;

            _policySummary = policySummary;

            if (ClientConfigTool.PolicySummary != policySummary)
            {
                ClientConfigTool.PolicySummary = policySummary;
            }

            // Set the heartbeat interval
            double heartbeatInterval = TimeSpan.FromSeconds(_policy.Updater.CheckInterval).TotalMilliseconds;
            if (HeartbeatToMeeTimer.Interval != heartbeatInterval)
            {
                HeartbeatToMeeTimer.Interval = heartbeatInterval;
            }
            Logger.Instance.Info("Heartbeat interval: {0:c}", TimeSpan.FromMilliseconds(HeartbeatToMeeTimer.Interval));

            // Use policy signature updater setting to handle signatures.
            if (_policy.SignatureUpdater.IsFromMEEServer && !_policy.SignatureUpdater.IsFromInternet)
            {
                // Use MEE server only, disable the CheckForNewSignaturesTimer
                CheckForNewSignaturesTimer.Enabled = false;
            }
            else if (_policy.SignatureUpdater.IsFromMEEServer == false)
            {
                // MEE server is not enabled and enable specific functions on server only
                if (isPolicyUpdated)
                {
                    // Check signatures from user defined place.
                    CheckForNewSignaturesTimer_Elapsed(CheckForNewSignaturesTimer, null);
                }
            }
        }

        /// <summary>
        /// Modify the client engine configuration to implement the policy.
        /// </summary>
        public void ApplyPolicyToCoreclient()
        {
            Logger.Instance.Info("Applying policy.");

            if (_policy == null)
            {
                Logger.Instance.Warn("No policy to apply.");
                return;
            }
            try
            {
                ClientConfigTranslator.UsePolicy(_policy);
                _lastOverwriteTime = DateTime.Now;

                if (!String.IsNullOrEmpty(ClientVersion))
                {
                    if (_policy.SignatureUpdater.IsFromMEEServer || _policy.SignatureUpdater.IsFromUserDefinedPath)
                    {
                        // Execute signature update when policy changes if signatures are different.
                        string policyVersion = GetSCCommDBVersion();
                        string clientVersion = GetCoreClientDBVersion();

                        // && short-circuits, so ExecuteCoreClientUpdate runs only when the staged
                        // version is newer. The GUI message is written only when that update
                        // returns true.
                        if (Utility.CompareSignatureVersion(policyVersion, clientVersion) > 0 && ClientCommandMonitor.ExecuteCoreClientUpdate(false))
                        {
                            // Tell PELMEZA to re-read signatures by writing a log file. 
                            string guiLogFilePath = ClientLogMonitor.GetUnUsedLogFileName();

                            string lines = string.Format("{0}\t{1}\tMESSAGE\tDatabase is upgraded to version {2}. Source: pending update"
                                , DateTime.Now.ToLongTimeString(), ClientHostInfo.GetUserName(), SCHelper.GetSignatureDisplayVersion(policyVersion));
                            File.WriteAllText(guiLogFilePath, lines, Encoding.Unicode);
                        }
                    }
                    else
                    {
                        Logger.Instance.Debug("Deleting custom.conf - doing updates from the internet.");
                        ClientConfigTranslator.DeleteSignatureUpdater();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Failed to use new policy: {0}", ex);
            }
        }

        /// <summary>
        /// Restores the last policy written by Communicator_NewPolicyAvailable, together with the
        /// summary saved in ClientConfigTool. A missing or unreadable file leaves _policy null
        /// until the server sends one.
        /// </summary>
        private void ApplyPolicyOnStartup()
        {
            string policyFilePath = Path.Combine(SccommConsts.SccommRootDir, POLICY_FILE_NAME);

            if (File.Exists(policyFilePath))
            {
                try
                {
                    Logger.Instance.Info("Open policy file: {0}", policyFilePath);
                    PolicyContentInfo policy = ParseObjectHelper.XMLDeserializeObjectFromFile<ApiClients.SCClientServiceApi.SCClientServiceProxy.PolicyContentInfo>(policyFilePath);

                    if (policy != null)
                    {
                        string policySummary = ClientConfigTool.PolicySummary;

                        Logger.Instance.Info("Policy summary: {0}", policySummary);

                        // Use client policy.
                        ApplyPolicy(policy, policySummary);
                    }
                    else
                    {
                        Logger.Instance.Info("Failed to load policy.");
                    }

                }
                catch (Exception ex)
                {
                    Logger.Instance.Error(ex, "Failed to apply new policy file: {0}", ex);
                }
            }
            else
            {
                Logger.Instance.Info("Policy file does not exist: {0}", policyFilePath);
            }
        }

        /// <summary>
        /// Returns the first line of the version.check file written by the signature downloads, or
        /// empty when the file is missing. An empty file returns null from ReadLine. FileShare.Read
        /// lets other readers open it at the same time.
        /// </summary>
        private string GetSCCommDBVersion()
        {
            string signatureVersion = string.Empty;
            if (File.Exists(ClientConfigTool.SignatureVersionFilePath))
            {
                using (FileStream fileStream = new FileStream(ClientConfigTool.SignatureVersionFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    using (StreamReader reader = new StreamReader(fileStream))
                    {
                        signatureVersion = reader.ReadLine();
                        reader.Close();
                    }

                    fileStream.Close();
                }
            }
            return signatureVersion;
        }

        /// <summary>
        /// Gets the core client version.
        /// </summary>
        /// <returns></returns>
        private string GetCoreClientVersion()
        {
            string version = string.Empty;
            // Registry.GetValue returns null when the key does not exist, and the empty default
            // when the value is missing; both end as empty here.
            object obj = Microsoft.Win32.Registry.GetValue(ClientConsts.ClientHLMKey, "programversion", string.Empty);
            if (obj != null)
            {
                version = obj.ToString();
            }
            return version;
        }

        /// <summary>
        /// Gets the MBAE verion if it exists
        /// </summary>
        /// <returns></returns>
        private string GetMBAEVersion()
        {
            // A missing executable gives an empty version. A failure reading its version info is
            // logged and rethrown to the caller.
            string version = string.Empty;
            String mbaeExeFile = MBAEPathConsts.MBAEExecFileName;
            if (!File.Exists(mbaeExeFile))
                return version;

            try
            {
                System.Diagnostics.FileVersionInfo versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(mbaeExeFile);
                version = versionInfo.ProductVersion;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Failed to obtain file info, file: " + mbaeExeFile + ", exception: " + e.ToString());
                throw;
            }
            return version;
        }

        private string GetCoreClientDBVersion()
        {
            string registryKey = "dbversion";
            string version = string.Empty;

            // A non-empty registry value is converted with SCHelper.GetSignatureRealVersion; an
            // empty one is logged and gives empty.
            object obj = Microsoft.Win32.Registry.GetValue(ClientConsts.ClientHLMKey, registryKey, string.Empty);

            // Make sure the registry value is not empty before using it.
            if (obj != null && !string.IsNullOrEmpty(obj.ToString()))
            {
                version = SCHelper.GetSignatureRealVersion(obj.ToString());
            }
            else if (obj != null)
            {
                Logger.Instance.Debug(GlobalStrings.MBAMRegistryKeyDetectedFormat, registryKey);
            }
            return version;
        }

        private string GetCoreClientDBUpdateDate()
        {
            // Returns the raw registry string. Callers parse it with DateTime.TryParse and skip it
            // when it does not parse.
            string registryKey = "dbdate";
            string date = string.Empty;
            object obj = Microsoft.Win32.Registry.GetValue(ClientConsts.ClientHLMKey, registryKey, string.Empty);

            // Make sure the registry value is not empty before using it.
            if (obj != null && !string.IsNullOrEmpty(obj.ToString()))
            {
                date = obj.ToString();
            }
            else if (obj != null)
            {
                Logger.Instance.Debug(GlobalStrings.MBAMRegistryKeyDetectedFormat, registryKey);
            }
            return date;
        }

        /// <summary>
        /// Reads the machine's distinguished name from the Group Policy state key, only when the
        /// host is in a domain; otherwise it returns empty. A name such as
        /// "CN=PC1,OU=Sales,DC=corp,DC=local" contains ",OU=" and goes through GetOUFullPathFromDN.
        /// One without an OU goes through ConvertDNToDnsName.
        /// </summary>
        private string GetOUFullPath()
        {
            string ouFullPath = string.Empty;

            // Only look up the organization unit if the host is in an Active Directory domain.
            if (ClientHostInfo.IsInDomain())
            {
                Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Group Policy\State\Machine");
                if (key != null)
                {
                    string ouDistinguishedName = key.GetValue("Distinguished-Name", "").ToString();
                    if (ouDistinguishedName.Length > 0)
                    {
                        // Format of the gpresult output has changed between OS versions.
                        if (ouDistinguishedName.IndexOf(",OU=", StringComparison.CurrentCultureIgnoreCase) > 0)
                        {
                            // Normal format
                            ouFullPath = ADHelper.GetOUFullPathFromDN(ouDistinguishedName);
                        }
                        else // that being said, only distinguished name is in the registry now
                        {
                            ouFullPath = ADHelper.ConvertDNToDnsName(ouDistinguishedName);
                        }
                    }
                }
            }
            return ouFullPath;
        }

        #endregion


        #region Heartbeat
        /// <summary>
        /// Sends one status report and re-arms itself. The timer is disabled at entry and
        /// re-enabled in finally, so timer ticks never overlap. Direct calls from startup, the
        /// policy event and the ClientNotFound path run outside that guard. Cached "last" values
        /// change only after SendClientStatus succeeds, so a failed send repeats the same
        /// previous/current pairs next time.
        /// </summary>
        private void HeartbeatToMeeTimer_Elapsed(object source, ElapsedEventArgs e)
        {
            bool isToRetryHearbeat = false;
            try
            {
                HeartbeatToMeeTimer.Enabled = false;
                Logger.Instance.Debug("Heartbeat timer elapsed and is now disabled");
                // Runs once: the random startup interval is replaced by 5000 ms, or by the policy
                // interval when a policy exists.
                if (_randHeartbeat)
                {
                    HeartbeatToMeeTimer.Interval = 5000;
                    if (_policy != null && _policy.Updater != null)
                    {
                        HeartbeatToMeeTimer.Interval = TimeSpan.FromSeconds(_policy.Updater.CheckInterval).TotalMilliseconds;
                    }
                    _randHeartbeat = false;
                }

                // Resend finished command files that could not be reported before.
                string[] filePaths = Directory.GetFiles(ClientCommandMonitor.RxCmdDir, "FINISHED_*");
                if (filePaths != null && filePaths.Length > 0)
                {
                    Logger.Instance.Debug(string.Format("Got {0} files from \"{1}\"", filePaths.Length, ClientCommandMonitor.RxCmdDir));

                    IComparer comparer = new CommandFileComparer();
                    Array.Sort(filePaths, comparer);

                    foreach (string fullPath in filePaths)
                    {
                        FileInfo file = new FileInfo(fullPath);
                        CommandFileSystemWatcher_Renamed(_commandFileSystemWatcher, new RenamedEventArgs(WatcherChangeTypes.Renamed, file.DirectoryName, file.Name, string.Empty));
                    }
                }
                else
                {
                    Logger.Instance.Debug("No files ready for processing in \"{0}\"", ClientCommandMonitor.RxCmdDir);
                }


                string userName = ClientHostInfo.GetUserName();

                // The user name is sent only when it changed or the server shows the client
                // offline; otherwise it is sent as empty. For example, the same user on two
                // heartbeats with the server showing Online sends "" the second time.
                if (_logonUser != userName)
                {
                    _logonUser = userName;
                }
                else if (ClientCommunicator.Instance.ClientStatusOnServer != StatusEnum.Offline)
                {
                    userName = string.Empty;
                }
                StringBuilder statusLog = new StringBuilder();
                statusLog.AppendFormat("Send client status: {0},", Enum.GetName(typeof(StatusEnum), _status));
                statusLog.AppendFormat("Logon user: {0},", _logonUser);

                WindowsState state = ClientWindowsStateInfo.WindowsState;
                statusLog.AppendFormat("Windows state: {0},", state == WindowsState.LoggedOn ? "Logged on" : state == WindowsState.LoggedOff ? "Not logged on" : "Logged off");

                //Get version from CORE client registry key
                string scVersion = String.Empty;
                Logger.Instance.Debug("Get MBAM version");
                // Versions are read fresh on each beat and sent next to the cached statics. The
                // statics are updated after a successful send.
                scVersion = GetCoreClientVersion();

                String mbaeVersion = String.Empty;
                Logger.Instance.Debug("Get MBAE version");
                mbaeVersion = GetMBAEVersion();

                string dbVersion = string.Empty;
                Logger.Instance.Debug("Get MBAM database version");
                dbVersion = GetCoreClientDBVersion();

                Logger.Instance.Debug("Get SCCOMM version");
                string mccVersion = System.Reflection.Assembly.GetAssembly(this.GetType()).GetName().Version.ToString();

                string dbDate = string.Empty;
                // The database date is sent when no date was reported yet, when 60 minutes have
                // passed, or when the registry version is newer than _databaseVersion. For
                // example, with a report at 10:00 and no version change, 10:30 sends no date and
                // 11:01 sends it.
                if (_lastReportSignature != null)
                {
                    Logger.Instance.Debug(string.Format("Last signature reported as {0}", _lastReportSignature.Value));
                    if (_lastReportSignature.Value.AddMinutes(SIGNATURE_REPORT_FREQUENCY) > DateTime.Now)
                    {
                        if (Utility.CompareSignatureVersion(dbVersion, _databaseVersion) > 0)
                        {
                            dbDate = GetCoreClientDBUpdateDate();
                        }
                        else
                        {
                            Logger.Instance.Debug("Signature file up-to-date");
                        }
                    }
                    else
                    {
                        Logger.Instance.Debug("It has been an hour since last signature update, force update");
                        dbDate = GetCoreClientDBUpdateDate();
                    }
                }
                else
                {
                    Logger.Instance.Debug("Unable to determine last signature date, download");
                    dbDate = GetCoreClientDBUpdateDate();
                }

                statusLog.AppendFormat("db version: {0},", dbVersion);
                bool? isPMEnabled = null;
                isPMEnabled = ClientConfigTranslator.CoreClientPMIsEnabled();
                statusLog.AppendFormat("PM Enabled: {0},", isPMEnabled);

                bool? isMbaeActive = null;
                if (!String.IsNullOrEmpty(MbaeVersion))
                {
                    isMbaeActive = ClientConfigTranslator.MBAEProtectionStatus;
                }
                statusLog.AppendFormat("MBAE Active: {0},", isMbaeActive);
                statusLog.AppendFormat("MBAM Version: {0},", scVersion);
                statusLog.AppendFormat("MBAE Version: {0}", mbaeVersion);

                // Check status changing.
                bool hasChanged = true;
                if (_lastStatus != null)
                {
                    hasChanged = _lastStatus.Value != _status
                        || _lastLogonUser != _logonUser
                        || _lastWindowsState.Value != state
                        || _lastDbVersion != dbVersion
                        || _lastPmEnabled != isPMEnabled
                        || _isMbaeActive != isMbaeActive;
                }
                else
                {
                    Logger.Instance.Debug("Last status is null, write the log");
                }

                if (hasChanged)
                {
                    Logger.Instance.Debug("Something has changed since last status so we will write the log");
                    _lastStatus = _status;
                    _lastLogonUser = _logonUser;
                    _lastWindowsState = state;
                    _lastDbVersion = dbVersion;
                    _lastPmEnabled = isPMEnabled;
                    _isMbaeActive = isMbaeActive;

                    Logger.Instance.Info("Status summary: {0}", statusLog);
                }
                else
                {
                    Logger.Instance.Debug("WRITE LOG IS FALSE forcing for Debug - Status summary: {0}", statusLog);
                }

                string policySummary = _policySummary;
                Logger.Instance.Debug(string.Format("Policy Summary: {0}", _policySummary));

                SC.Common.ClientEnviromentInfo clientEnviromentInfo = SC.Common.ClientEnviromentInfo.GetEnviromentInfo(true);

                bool useIEProxy = _policy != null ? _policy.Updater.UseIEProxy : false;
                if (!_lastUseIEProxy.HasValue || _lastUseIEProxy.Value != useIEProxy)
                {
                    _lastUseIEProxy = useIEProxy;
                }
                Logger.Instance.Trace(useIEProxy ? "Use Windows proxy setting." : "Do not use proxy.");

                // The OU path is sent only when it differs from the cached one, and is null
                // otherwise.
                string ouFullPath = GetOUFullPath();
                if (!string.Equals(_ouFullPath, ouFullPath, StringComparison.InvariantCulture))
                {
                    _ouFullPath = ouFullPath;
                    Logger.Instance.Info("The organization unit is: {0}", _ouFullPath);
                }
                else
                {
                    ouFullPath = null;
                }

                // A Dispose already in progress makes this return before any server call. The
                // finally block still runs.
                if (StopEvent.WaitOne(0))
                {
                    Logger.Instance.Info("The service is stopping. Not sending client status.");
                    return;
                }

                Logger.Instance.Debug("About to send client status to server");
                Logger.Instance.Debug(string.Format("Policy summary: {0}", policySummary));

                // Send heart beat
                ClientCommunicator.Instance.SendClientStatus(
                        ClientWindowsStateInfo.WindowsState == WindowsState.LoggedOn,
                        _status,
                        _lastManagedClientVersion,
                        mccVersion,
                        userName,
                        policySummary,
                        _databaseVersion,
                        ClientVersion,
                        dbVersion,
                        dbDate,
                        scVersion,
                        _clientEnviromentInfo,
                        clientEnviromentInfo,
                        isPMEnabled,
                        isMbaeActive,
                        _clientGroupID,
                        useIEProxy,
                        ouFullPath,
                        MbaeVersion,
                        mbaeVersion,
                        "HeartbeatToMeeTimer_Elapsed");

                Logger.Instance.Debug("Sent client status successfully.");
                // Each cached value advances only after a successful send. _databaseVersion only
                // moves upward, and any date sent restarts the 60-minute window.
                if (Utility.CompareSignatureVersion(dbVersion, _databaseVersion) > 0)
                {
                    _databaseVersion = dbVersion;
                }

                if (dbDate.Length > 0)
                {
                    _lastReportSignature = DateTime.Now;
                }

                if (Utility.CompareVersionAutoPadding(ClientVersion, scVersion) != 0)
                {
                    ClientVersion = scVersion;
                }

                if (Utility.CompareVersionAutoPadding(MbaeVersion, mbaeVersion) != 0)
                {
                    MbaeVersion = mbaeVersion;
                }

                // Right after a group change the flag is consumed and _clientEnviromentInfo stays
                // null, so the next heartbeat again sends no previous snapshot.
                if (!_needSendEnviromentInfo)
                {
                    _clientEnviromentInfo = clientEnviromentInfo;
                }
                else
                {
                    _needSendEnviromentInfo = false;
                }

                if (mccVersion != _lastManagedClientVersion)
                {
                    _lastManagedClientVersion = mccVersion;
                }

                // A successful send clears the failover start time, so the next failure begins a
                // new CheckMEEInterval wait.
                NoConnectMEETime = null;
                if (hasChanged)
                {
                    Logger.Instance.Info("Sent client status: {0}", statusLog);
                }
                else
                {
                    Logger.Instance.Debug("Sent client status: {0}", statusLog);
                }
            }
            catch (System.Web.Services.Protocols.SoapException sex)
            {
                SoapExceptionExInfo soapEx = new SoapExceptionExInfo(sex);
                Logger.Instance.Error("Failed to send client status: {0}; {1}", soapEx.ErrMessage, sex);
                // When the server no longer knows this client, it registers again. A heartbeat is
                // re-run only when this call came from the timer (both arguments non-null). The
                // nested call passes nulls, so it cannot recurse a second time.
                if (soapEx.ErrNumber == SoapExceptionExInfo.ClientNotFound)
                {
                    Guid clientID;
                    bool registrationResult = RegisterClient(out clientID);

                    //added a sender check to avoid loops
                    if (source != null && e != null)
                    {
                        HeartbeatToMeeTimer_Elapsed(null, null);
                    }

                }
                isToRetryHearbeat = true;//retry on all soap errors, may need to implement more specific logic
            }
            catch (Exception ex)
            {
                // Only an exception of exactly type WebException clears _logonUser, so the next
                // beat treats the user as changed and sends the name. Subclasses do not match.
                if (ex.GetType() == typeof(System.Net.WebException))
                {
                    _logonUser = string.Empty;
                }
                Logger.Instance.Error("Failed to send client status: {0}", ex);
                isToRetryHearbeat = true;
            }
            finally
            {
                // Enable failover signature checks when the management server cannot be reached.
                if (isToRetryHearbeat && _policy != null && _policy.SignatureUpdater.IsFromMEEServer)
                {
                    if (this.NoConnectMEETime == null)
                    {
                        this.NoConnectMEETime = DateTime.Now;
                        CheckForNewSignaturesTimer.Enabled = true;
                        Logger.Instance.Warn("Unable to connect to MEE Server, failover is now enabled");
                    }
                }

                // The interval is reset from the policy on every beat, so a changed CheckInterval
                // takes effect at the next re-arm.
                if (_policy != null && _policy.Updater != null)
                {
                    HeartbeatToMeeTimer.Interval = TimeSpan.FromSeconds(_policy.Updater.CheckInterval).TotalMilliseconds;
                }
                Logger.Instance.Info("Heartbeat timer interval: {0:c}", TimeSpan.FromMilliseconds(HeartbeatToMeeTimer.Interval));

                // Reenable timer
                Logger.Instance.Debug("Reenable timer");
                HeartbeatToMeeTimer.Enabled = true;
            }
        }

        /// <summary>
        /// Looks for directories at the root of C: matching scclient*install_*, and acts only while
        /// ManagedClientInstallService is not running. Only directories at least one day old are
        /// deleted. If the service's path equals one of them (case-insensitive), the service is
        /// first removed with "sc delete".
        /// </summary>
        private void RemoveRemoteInstallationDirectory()
        {
            string[] installRootDirs = Directory.GetDirectories("C:\\", "scclient*install_*");

            if (installRootDirs.Length > 0 && !Utility.ServiceIsRunning("ManagedClientInstallService"))
            {
                // Remove scclient installation files that were created remotely.
                string installServicePath = Utility.GetServicePath("ManagedClientInstallService");
                foreach (string installRootDir in installRootDirs)
                {
                    DateTime creationTime = new DirectoryInfo(installRootDir).CreationTime;
                    if (creationTime.AddDays(1) <= DateTime.Now)
                    {
                        string message = string.Format("Delete directory: {0}, time: {1}", installRootDir, creationTime);
                        Utility.WriteEventLogWithNoException("SCComm", message, System.Diagnostics.EventLogEntryType.Information);
                        Logger.Instance.Debug(message);

                        if (string.Compare(installServicePath, installRootDir, true) == 0)
                        {
                            Utility.ExecuteProgram("sc", "delete ManagedClientInstallService");
                        }
                        Utility.DeleteDirectoryWithNoException(installRootDir, true, false);     // delete the scclient*install_ if it exists.
                    }
                }
            }
        }
        #endregion

        #region Alternative Repository
        /// <summary>
        /// Needs a Timer as source; any other caller gets a warning and returns. The timer is
        /// stopped while the check runs and restarted in finally, so once called it ticks every 10
        /// minutes until ApplyPolicy disables it. Every branch is throttled through the shared
        /// _checkInternetTime.
        /// </summary>
        private void CheckForNewSignaturesTimer_Elapsed(object source, ElapsedEventArgs e)
        {
            Timer stimer = source as Timer;
            Logger.Instance.Debug("Checking for signatures");
            if (stimer == null)
            {
                Logger.Instance.Warn("Invalid method call, caller source is not a timer. {0}", source == null ? "NULL calling source" : source.GetType().ToString());
                return;
            }
            stimer.Enabled = false;

            try
            {
                string version = String.Empty;
                if (_policy == null)
                    Logger.Instance.Warn("Policy is not set, unable set signature updater.");
                else if (String.IsNullOrEmpty(ClientVersion))
                    Logger.Instance.Warn("Client version is null, unable to set signature updater.");

                else
                {
                    SignatureUpdater updater = _policy.SignatureUpdater;
                    if (updater.IsFromMEEServer)
                    {
                        // Server plus Internet acts only after the failover wait, and at most once
                        // per CheckInternetInterval hours. For example, with CheckMEEInterval 2
                        // and a failed heartbeat at 09:00, the first attempt comes at the first
                        // tick at or after 11:00.
                        if (updater.IsFromInternet)
                        {
                            // The management server has been unreachable long enough, try the alternative sources.
                            if (this.NoConnectMEETime != null && this.NoConnectMEETime.Value.AddHours(updater.CheckMEEInterval) <= DateTime.Now)
                            {
                                bool success = false;

                                if (this._checkInternetTime == null || this._checkInternetTime.Value.AddHours(updater.CheckInternetInterval) <= DateTime.Now)
                                {
                                    Logger.Instance.Warn("Communication with the Management Server is unavailable,  attempting to update from alternative sources");
                                    this._checkInternetTime = DateTime.Now;

                                    //custom path first
                                    if (updater.IsFromShareNetwork)
                                    {
                                        // A path starting with two backslashes is treated as a
                                        // share and copied; anything else is downloaded over the
                                        // web.
                                        SignatureDownloadSource source1 = updater.ShareNetwork.StartsWith(@"\\") ? SignatureDownloadSource.Custom : SignatureDownloadSource.Internet;
                                        success = DownloadSignatures(updater.ShareNetwork, source1, out version);
                                        if (success)
                                        {
                                            if (String.IsNullOrEmpty(version))
                                            {
                                                Logger.Instance.Info("PELMEZA failover from custom path completed, no new signatures available");
                                            }
                                            else
                                            {
                                                Logger.Instance.Info("PELMEZA failover from custom path completed, new version: {0}", version);
                                            }
                                        }
                                    }
                                    //internet path if custom wasn't new version
                                    if (updater.IsCustomizedURL && String.IsNullOrEmpty(version))
                                    {
                                        SignatureDownloadSource source2 = SignatureDownloadSource.Internet;
                                        success = DownloadSignatures(ClientConfigTool.DefaultInternetUpdateServer, source2, out version);
                                        if (success)
                                        {
                                            if (String.IsNullOrEmpty(version))
                                            {
                                                Logger.Instance.Info("PELMEZA failover from internet completed, no new signatures available");
                                            }
                                            else
                                            {
                                                Logger.Instance.Info("PELMEZA failover from internet completed, new version: {0}", version);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Not from the server: the user defined path is checked first, otherwise update from the Internet.
                        if (updater.IsFromUserDefinedPath
                            && (this._checkInternetTime == null || this._checkInternetTime.Value.AddHours(updater.CheckUserDefinedPathInterval) <= DateTime.Now))
                        {
                            this._checkInternetTime = DateTime.Now;

                            SignatureDownloadSource source3 = updater.UserDefinedPath.StartsWith(@"\\") ? SignatureDownloadSource.Custom :
                                SignatureDownloadSource.Internet;
                            DownloadSignatures(updater.UserDefinedPath, source3, out version);
                            if (String.IsNullOrEmpty(version))
                            {
                                Logger.Instance.Info("Update from user defined source completed, no new signatures available");
                            }
                            else
                            {
                                Logger.Instance.Info("Update from user defined source completed, new version: {0}", version);
                            }
                        }
                        else if (this._checkInternetTime == null || this._checkInternetTime.Value.AddHours(updater.CheckInternetIntervalDirectly) <= DateTime.Now)
                        {
                            this._checkInternetTime = DateTime.Now;
                            ClientCommandMonitor.ExecuteCoreClientUpdate(true);    // Update from Internet.
                        }
                        else
                        {
                            Logger.Instance.Debug("No update scheduled or available at this time");
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Logger.Instance.Error("An unexpected error occurred while updating signature settings. {0}", ex);

            }
            finally
            {
                if (stimer != null)
                {
                    stimer.Enabled = true;
                }
            }
        }


        /// <summary>
        /// Fetches and applies signatures only when CheckLatestSignature finds a higher remote
        /// version. newVersion keeps the version CheckLatestSignature read and is set to null only
        /// when a newer version failed to download. A successful copy triggers the engine update
        /// and a GUI message naming the source.
        /// </summary>
        private bool DownloadSignatures(string location, SignatureDownloadSource source, out string newVersion)
        {
            bool downloaded = false;
            newVersion = null;

            Logger.Instance.Debug("Attempting to download signatures from {0} - \"{1}\"", source, location);
            if (CheckLatestSignature(location, source, out newVersion))
            {
                switch (source)
                {
                    case SignatureDownloadSource.Custom:
                        downloaded = DownloadSignatureFromNetworkShare(location, newVersion);
                        break;
                    case SignatureDownloadSource.Internet:
                        downloaded = DownloadSignatureFromInternet(location, newVersion);
                        break;
                    default:
                        throw new Exception(string.Format("Invalid signature download source {0}", source));
                }

                if (downloaded)
                {
                    Logger.Instance.Info("Applying new signatures to the managed client");
                    if (ClientCommandMonitor.ExecuteCoreClientUpdate(true))
                    {
                        string guiLogFilePath = ClientLogMonitor.GetUnUsedLogFileName();

                        string lines = string.Format("{0}\t{1}\tMESSAGE\tDatabase is upgraded to version {2}. Source: {3}"
                            , DateTime.Now.ToLongTimeString(), ClientHostInfo.GetUserName(), SCHelper.GetSignatureDisplayVersion(newVersion), location);
                        File.WriteAllText(guiLogFilePath, lines, Encoding.Unicode);

                    }
                }
                else
                {
                    newVersion = null;
                }
            }

            return downloaded;
        }

        /// <summary>
        /// Reports a newer version only when both the registry version and the remote version are
        /// non-empty and the remote one compares higher. An empty local version therefore never
        /// triggers a download.
        /// </summary>
        private bool CheckLatestSignature(string server, SignatureDownloadSource source, out string newVersion)
        {
            bool hasNewVersion = false;
            string oldVersion = GetCoreClientDBVersion();

            switch (source)
            {
                case SignatureDownloadSource.Custom:
                    newVersion = GetSignatureVersionFromNetworkShare(server);
                    break;
                case SignatureDownloadSource.Internet:
                    newVersion = GetSignatureVersionFromInternet(server);
                    break;
                default:
                    throw new Exception(string.Format("Invalid signature download source {0}", source));
            }

            if (oldVersion.Length > 0 && newVersion.Length > 0)
            {
                hasNewVersion = Utility.CompareSignatureVersion(newVersion, oldVersion) > 0;
            }

            Logger.Instance.Debug("Checked signature version. Current: \"{0}\" Source Version: \"{1}\"", oldVersion, newVersion);
            return hasNewVersion;
        }

        /// <summary>
        /// Builds the proxy address as Address plus ":Port" when a port is given, for example
        /// "proxy.local" and "8080" give "proxy.local:8080". Local addresses are not bypassed.
        /// Without authentication the process's default credentials are used. With authentication,
        /// the stored password is AES-decrypted, or empty when none is stored.
        /// </summary>
        private static WebProxy GetProxyBySignatureConfigInfo(ProxyServerInfo proxy)
        {
            WebProxy wb = new WebProxy((proxy.Address + (string.IsNullOrEmpty(proxy.Port) ? "" : (":" + proxy.Port))), false);
            if (!proxy.IsNeedAuthentication)
            {
                wb.Credentials = System.Net.CredentialCache.DefaultCredentials;
            }
            else
            {
                string password = string.Empty;
                if (!string.IsNullOrEmpty(proxy.Password))
                {
                    password = new SC.Common.AESEncryption().Decrypt(proxy.Password);
                }
                wb.Credentials = new NetworkCredential(proxy.UserName, password);

            }
            return wb;
        }

        /// <summary>
        /// Returns the first line of the remote check file, using the policy's proxy when one is
        /// configured. Any error is logged and returns empty, which CheckLatestSignature treats as
        /// no new version.
        /// </summary>
        private string GetSignatureVersionFromInternet(string server)
        {
            string checkTime = string.Empty;
            try
            {
                using (WebClientWithDecompression webClient = new WebClientWithDecompression())
                {

                    ProxyServerInfo proxy = _policy.Updater.ProxyServer;
                    if (proxy != null && proxy.IsUseProxyServer)
                    {
                        Logger.Instance.Info("Using proxy to get signature version");
                        webClient.Proxy = GetProxyBySignatureConfigInfo(proxy);
                    }
                    else
                    {
                        Logger.Instance.Info("Not using proxy to get signature version");
                    }

                    webClient.Encoding = Encoding.Default;

                    string address = ClientConfigTool.GetInternetSignatureCheckFile(server);
                    Logger.Instance.Info("The signature version file address: " + address);
                    using (Stream streamFormServer = webClient.OpenRead(address))
                    {
                        using (StreamReader reader = new StreamReader(streamFormServer))
                        {
                            checkTime = reader.ReadLine();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Failed to get signature version: {0}", ex);
            }
            return checkTime;
        }

        /// <summary>
        /// Downloads the data and meta files to fixed local paths, then writes the version file
        /// last. If either download throws, version.check keeps its old value and the method
        /// returns false.
        /// </summary>
        private bool DownloadSignatureFromInternet(string server, string version)
        {
            bool bDownload = false;
            try
            {
                using (WebClientWithDecompression webClient = new WebClientWithDecompression())
                {
                    ProxyServerInfo proxy = _policy.Updater.ProxyServer;
                    if (proxy != null && proxy.IsUseProxyServer)
                    {

                        Logger.Instance.Info("Using proxy to get signatures");
                        webClient.Proxy = GetProxyBySignatureConfigInfo(proxy);
                    }
                    else
                    {
                        Logger.Instance.Info("Not using proxy to get signatures");
                    }

                    webClient.Encoding = Encoding.Default;

                    // Download signature file.
                    string signatureAddress = ClientConfigTool.GetInternetSignatureDataFile(server, version);
                    Logger.Instance.Info("Download signature file: " + signatureAddress);
                    webClient.DownloadFile(signatureAddress, ClientConfigTool.SignatureFilePath);
                    Logger.Instance.Info("Check rules.new file size: " + new FileInfo(ClientConfigTool.SignatureFilePath).Length);

                    // Download meta data file.
                    signatureAddress = ClientConfigTool.GetInternetSignatureMetaFile(server, version);
                    Logger.Instance.Info("Download meta file: " + signatureAddress);
                    webClient.DownloadFile(signatureAddress, ClientConfigTool.SignatureMetaPath);

                    Logger.Instance.Info("Check rules.new.yaml file size: " + new FileInfo(ClientConfigTool.SignatureMetaPath).Length);

                    // Write version file.
                    string versionFileContent = SCHelper.GetSignatureDisplayVersion(version);
                    File.WriteAllText(ClientConfigTool.SignatureVersionFilePath, versionFileContent, Encoding.ASCII);

                    Logger.Instance.Info("Check version.check file content: " + versionFileContent);

                    bDownload = true;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex.ToString());
            }
            return bDownload;
        }

        /// <summary>
        /// Splits the check-file path on backslashes, dropping empty parts, so "\\srv\share\file"
        /// gives "srv", "share", "file"; the first part is the server. At least two parts are
        /// required. For a remote server the read runs inside LogonIdentityScope first and is
        /// repeated outside it when that throws. A local server is read directly. Any failure
        /// returns empty.
        /// </summary>
        private string GetSignatureVersionFromNetworkShare(string path)
        {
            string checkTime = string.Empty;
            try
            {
                string signatureAddress = ClientConfigTool.GetNetworkShareSignatureCheckFile(path);

                string[] checkStrs = signatureAddress.Split(@"\".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                if (checkStrs != null && checkStrs.Length > 1)
                {
                    string serverName = checkStrs[0];
                    // Get version
                    if (!Utility.IsLocalIPAddress(serverName))
                    {
                        try
                        {
                            Logger.Instance.Debug("Try to use logon user to check signature.");
                            using (new LogonIdentityScope())
                            {
                                if (System.IO.File.Exists(signatureAddress))
                                {
                                    using (FileStream fileStream = new FileStream(signatureAddress, FileMode.Open, FileAccess.Read, FileShare.Read))
                                    {
                                        using (StreamReader reader = new StreamReader(fileStream))
                                        {
                                            checkTime = reader.ReadLine();
                                            reader.Close();
                                        }

                                        fileStream.Close();
                                    }
                                }
                                else
                                {
                                    Logger.Instance.Error("File: " + signatureAddress + " does not exist.");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Instance.Error("Failed to use logged on user to get signatures from network share: {0}", ex);
                            Logger.Instance.Info("Try to use system user to check signature.");
                            if (System.IO.File.Exists(signatureAddress))
                            {
                                using (FileStream fileStream = new FileStream(signatureAddress, FileMode.Open, FileAccess.Read, FileShare.Read))
                                {
                                    using (StreamReader reader = new StreamReader(fileStream))
                                    {
                                        checkTime = reader.ReadLine();
                                        reader.Close();
                                    }

                                    fileStream.Close();
                                }
                            }
                            else
                            {
                                Logger.Instance.Error("File: " + signatureAddress + " does not exist.");
                            }
                        }
                    }
                    else
                    {
                        Logger.Instance.Info("Try to use system user to check signature.");
                        if (System.IO.File.Exists(signatureAddress))
                        {
                            using (FileStream fileStream = new FileStream(signatureAddress, FileMode.Open, FileAccess.Read, FileShare.Read))
                            {
                                using (StreamReader reader = new StreamReader(fileStream))
                                {
                                    checkTime = reader.ReadLine();
                                    reader.Close();
                                }

                                fileStream.Close();
                            }
                        }
                        else
                        {
                            Logger.Instance.Error("File: " + signatureAddress + " does not exist.");
                        }
                    }
                }
                else
                {
                    Logger.Instance.Error("Path: " + signatureAddress + " is invalid.");
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Failed to get signatures from network share: {0}", ex);
            }
            return checkTime;
        }

        /// <summary>
        /// Uses the same server test and two attempts as the version check. Both files must exist;
        /// they are copied over the staged ones, and the version file is written last. Returns true
        /// only when all three steps completed in one attempt.
        /// </summary>
        private bool DownloadSignatureFromNetworkShare(string path, string version)
        {
            bool downloaded = false;

            try
            {
                string signatureDataFile = ClientConfigTool.GetNetworkShareSignatureDataFile(path, version);
                string signatureMetaFile = ClientConfigTool.GetNetworkShareSignatureMetaFile(path, version);

                string[] checkStrs = signatureDataFile.Split(@"\".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                if (checkStrs != null && checkStrs.Length > 1)
                {
                    string serverName = checkStrs[0];
                    // Get version
                    if (!Utility.IsLocalIPAddress(serverName))
                    {
                        try
                        {
                            Logger.Instance.Debug("Try to use logon user to download signature.");
                            using (new LogonIdentityScope())
                            {
                                if (System.IO.File.Exists(signatureDataFile) && System.IO.File.Exists(signatureMetaFile))
                                {
                                    Logger.Instance.Debug("Use logon user to download signature file: " + signatureDataFile);
                                    File.Copy(signatureDataFile, ClientConfigTool.SignatureFilePath, true);
                                    Logger.Instance.Debug("Check rules.new file size: " + new FileInfo(ClientConfigTool.SignatureFilePath).Length);

                                    Logger.Instance.Debug("Use logon user to download meta file: " + signatureMetaFile);
                                    File.Copy(signatureMetaFile, ClientConfigTool.SignatureMetaPath, true);
                                    Logger.Instance.Debug("Check rules.new.yaml file size: " + new FileInfo(ClientConfigTool.SignatureMetaPath).Length);

                                    string versionFileContent = SCHelper.GetSignatureDisplayVersion(version);
                                    File.WriteAllText(ClientConfigTool.SignatureVersionFilePath, versionFileContent, Encoding.ASCII);

                                    Logger.Instance.Debug("Check version.check file content: " + versionFileContent);
                                    downloaded = true;
                                }
                                else
                                {
                                    if (!System.IO.File.Exists(signatureDataFile))
                                    {
                                        Logger.Instance.Error("File: " + signatureDataFile + " does not exists.");
                                    }
                                    if (!System.IO.File.Exists(signatureMetaFile))
                                    {
                                        Logger.Instance.Error("File: " + signatureMetaFile + " does not exists.");
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Instance.Error(ex.ToString());
                            Logger.Instance.Debug("Try to use system user to download signature.");
                            if (System.IO.File.Exists(signatureDataFile) && System.IO.File.Exists(signatureMetaFile))
                            {
                                Logger.Instance.Debug("Use system user to download signature file: " + signatureDataFile);
                                File.Copy(signatureDataFile, ClientConfigTool.SignatureFilePath, true);
                                Logger.Instance.Debug("Check rules.new file size: " + new FileInfo(ClientConfigTool.SignatureFilePath).Length);

                                Logger.Instance.Debug("Use system user to download meta file: " + signatureMetaFile);
                                File.Copy(signatureMetaFile, ClientConfigTool.SignatureMetaPath, true);
                                Logger.Instance.Debug("Check rules.new.yaml file size: " + new FileInfo(ClientConfigTool.SignatureMetaPath).Length);

                                string versionFileContent = SCHelper.GetSignatureDisplayVersion(version);
                                File.WriteAllText(ClientConfigTool.SignatureVersionFilePath, versionFileContent, Encoding.ASCII);

                                Logger.Instance.Debug("Check version.check file content: " + versionFileContent);

                                downloaded = true;
                            }
                            else
                            {
                                if (!System.IO.File.Exists(signatureDataFile))
                                {
                                    Logger.Instance.Error("File: " + signatureDataFile + " does not exists.");
                                }
                                if (!System.IO.File.Exists(signatureMetaFile))
                                {
                                    Logger.Instance.Error("File: " + signatureMetaFile + " does not exists.");
                                }
                            }
                        }
                    }
                    else
                    {
                        Logger.Instance.Debug("Try to use system user to download signature.");
                        if (System.IO.File.Exists(signatureDataFile) && System.IO.File.Exists(signatureMetaFile))
                        {
                            Logger.Instance.Debug("Use system user to download signature file: " + signatureDataFile);
                            File.Copy(signatureDataFile, ClientConfigTool.SignatureFilePath, true);
                            Logger.Instance.Debug("Check rules.new file size: " + new FileInfo(ClientConfigTool.SignatureFilePath).Length);

                            Logger.Instance.Debug("Use system user to download meta file: " + signatureMetaFile);
                            File.Copy(signatureMetaFile, ClientConfigTool.SignatureMetaPath, true);
                            Logger.Instance.Debug("Check rules.new.yaml file size: " + new FileInfo(ClientConfigTool.SignatureMetaPath).Length);

                            string versionFileContent = SCHelper.GetSignatureDisplayVersion(version);
                            File.WriteAllText(ClientConfigTool.SignatureVersionFilePath, versionFileContent, Encoding.ASCII);

                            Logger.Instance.Debug("Check version.check file content: " + versionFileContent);

                            downloaded = true;
                        }
                        else
                        {
                            if (!System.IO.File.Exists(signatureDataFile))
                            {
                                Logger.Instance.Error("File: " + signatureDataFile + " does not exists.");
                            }
                            if (!System.IO.File.Exists(signatureMetaFile))
                            {
                                Logger.Instance.Error("File: " + signatureMetaFile + " does not exists.");
                            }
                        }
                    }
                }
                else
                {
                    Logger.Instance.Error("Path: " + signatureDataFile + " is invalid.");
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex.ToString());
            }
            return downloaded;
        }

        /// <summary>
        /// Get a unused command file name by prefix.
        /// </summary>
        private string GetUnUsedCommandFileName(string prefix)
        {
            // Produces "<prefix>_<first 6 Guid chars>.xml" in the command folder, for example
            // "Quick_Scan_3f2a9c.xml", drawing again until the name is free.
            string commandFileName = string.Empty;
            do
            {
                commandFileName = Path.Combine(ClientCommandMonitor.RxCmdDir, string.Format("{0}_{1}.xml", prefix, Guid.NewGuid().ToString().Substring(0, 6)));
            }
            while (File.Exists(commandFileName));

            return commandFileName;
        }

        /// <summary>
        /// Strips the START_ or FINISHED_ prefix and returns the first CommandTypeEnum name that
        /// the remainder starts with, ignoring case. For example "FINISHED_Full_Scan_ab12cd.xml"
        /// gives Full_Scan. Names are tried in Enum.GetNames order, so when one name is a prefix of
        /// another, the one listed first wins. No match throws ArgumentException.
        /// </summary>
        private CommandTypeEnum ParseCommandTypeByFileName(bool isStart, string fileName)
        {
            string temp;
            if (isStart)
            {
                temp = fileName.Substring("START_".Length);
            }
            else
            {
                temp = fileName.Substring("FINISHED_".Length);
            }

            string[] names = Enum.GetNames(typeof(CommandTypeEnum));
            int count = names.Length;
            for (int i = 0; i < count; i++)
            {
                if (temp.StartsWith(names[i], StringComparison.CurrentCultureIgnoreCase))
                {
                    return (CommandTypeEnum)Enum.Parse(typeof(CommandTypeEnum), names[i], true);
                }
            }

            throw new ArgumentException(string.Format("Failed to parse command type by file name: {0}", fileName));
        }



        /// <summary>
        /// Signature download sources.
        /// </summary>
        private enum SignatureDownloadSource
        {
            /// <summary>
            /// Custom means a share path starting with two backslashes, read with file APIs;
            /// Internet means a web address fetched with WebClientWithDecompression.
            /// </summary>
            Custom,
            Internet
        }

        #endregion

    }
}
