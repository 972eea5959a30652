/*
 * Windows service wrapper that owns the three workers (communicator service, command monitor and
 * log monitor) as static fields. Because they are static, console mode in Program can drive the
 * same StartWork/StopWork pair without a service instance. Start resets the DB file permissions
 * and then creates the workers. Stop waits up to about a minute for WaitCoreclientScan to clear
 * and then disposes them. Session change notifications update ClientWindowsStateInfo.WindowsState
 * and clear the cached per-user registry key on logoff.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using ApiClients.SCClientServiceApi;

namespace DALRITRO.Client.SCComm
{
    public class SCCommService : ServiceBase
    {
        /// <summary>
        /// StopWork polls this flag once a second; while it is true, shutdown is held back for up
        /// to about one minute.
        /// </summary>
        public static bool WaitCoreclientScan;

        /// <summary>
        /// Null while the service is not running; StopWork resets each worker to null after
        /// disposing it.
        /// </summary>
        static ClientCommandMonitor CommandMonitor;
        static ClientLogMonitor LogMonitor;
        static ClientCommService CommService;

        private System.ComponentModel.IContainer components;

        public SCCommService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            // StartWork runs synchronously inside OnStart, so the service control manager is asked
            // for five extra minutes (300000 ms) before it treats the start as hung.
            this.RequestAdditionalTime((int)TimeSpan.FromMinutes(5).TotalMilliseconds);
            StartWork();
        }

        protected override void OnStop()
        {
            SC.Common.Logger.Instance.Info("Stopping service");
            StopWork();
        }

        protected override void OnShutdown()
        {
            SC.Common.Logger.Instance.Info("Stopping service for system shutdown");
            StopWork();
        }

        public static void StopWork()
        {
            SC.Common.Logger.Instance.Debug("Client service stopping...");
            var t = DateTime.Now;
            while (WaitCoreclientScan)
            {
                SC.Common.Logger.Instance.Debug("Wait for completing coreclient scan...");
                Thread.Sleep(1000);
                // The deadline is checked after each one-second sleep, so in the worst case the
                // wait lasts about 61 seconds before disposal goes ahead with the flag still set.
                if (t.AddMinutes(1) < DateTime.Now)
                    break;
            }
            // Workers are disposed as command monitor, log monitor, then communicator. Nulling
            // each one means a second call, for example OnShutdown after OnStop, disposes nothing
            // twice.
            if (CommandMonitor != null)
            {
                CommandMonitor.Dispose();
                CommandMonitor = null;
            }
            if (LogMonitor != null)
            {
                LogMonitor.Dispose();
                LogMonitor = null;
            }
            if(CommService != null)
            {
                CommService.Dispose();
                CommService = null;
            }
            SC.Common.Logger.Instance.Debug("Client service stopped.");
        }

        public static void StartWork()
        {
            SC.Common.Logger.Instance.Debug("Client service starting...");
            SC.Common.Logger.Instance.Debug("Reset DB files...");
            try
            {
                // A permission failure is logged, and startup carries on to create the workers.
                ClientConfigTranslator.ResetDBFileAccessToEveryone();
            }
            catch (Exception e)
            {
                SC.Common.Logger.Instance.Error("Failed to change signature file permissions: {0}", e);
            }
            SC.Common.Logger.Instance.Debug("Initializing communicator service...");
            // The communicator is created before the two monitors and disposed after them in
            // StopWork.
            CommService = new ClientCommService();
            SC.Common.Logger.Instance.Debug("Initializing command monitor...");
            CommandMonitor = new ClientCommandMonitor();
            SC.Common.Logger.Instance.Debug("Initializing log monitor...");
            LogMonitor = new ClientLogMonitor();
            SC.Common.Logger.Instance.Debug("Initialization completed.");
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            // The user name is read once, before the switch. A value of "(null)" is taken to mean
            // no interactive user, so logoff, lock or remote disconnect sets LoggedOff only in
            // that case; otherwise the state stays as it was.
            string user = SC.Common.ClientHostInfo.GetUserName();
            switch (changeDescription.Reason)
            {
                case SessionChangeReason.SessionLogon:
                    ClientWindowsStateInfo.WindowsState = WindowsState.LoggedOn;
                    SC.Common.Logger.Instance.Debug("Windows session logged on. Session: {0}", changeDescription.SessionId);
                    break;
                case SessionChangeReason.SessionLogoff:
                    if (user == "(null)")
                    {
                        ClientWindowsStateInfo.WindowsState = WindowsState.LoggedOff;
                    }
                    // Clearing the cached key makes the next read of ClientConsts.ClientHCUKey
                    // rebuild it from the SID of whoever is then logged on.
                    ClientConsts.ClientHCUKey = string.Empty;
                    SC.Common.Logger.Instance.Debug("Windows session logged off. Session: {0}", changeDescription.SessionId);
                    break;
                case SessionChangeReason.SessionLock:
                    if (user == "(null)")
                    {
                        ClientWindowsStateInfo.WindowsState = WindowsState.LoggedOff;
                    }
                    SC.Common.Logger.Instance.Debug("Windows session lock. Session: {0}", changeDescription.SessionId);
                    break;
                case SessionChangeReason.SessionUnlock:
                    ClientWindowsStateInfo.WindowsState = WindowsState.LoggedOn;
                    SC.Common.Logger.Instance.Debug("Windows session unlock. Session: {0}", changeDescription.SessionId);
                    break;
                // Console connect and disconnect, and remote control, are only logged; they do not
                // change WindowsState.
                case SessionChangeReason.ConsoleConnect:
                    SC.Common.Logger.Instance.Debug("Windows console connect. Session: {0}", changeDescription.SessionId);
                    break;
                case SessionChangeReason.ConsoleDisconnect:
                    SC.Common.Logger.Instance.Debug("Windows console disconnect. Session: {0}", changeDescription.SessionId);
                    break;
                case SessionChangeReason.RemoteConnect:
                    ClientWindowsStateInfo.WindowsState = WindowsState.LoggedOn;
                    SC.Common.Logger.Instance.Debug("Windows remote connect. Session: {0}", changeDescription.SessionId);
                    break;
                case SessionChangeReason.RemoteDisconnect:
                    if (user == "(null)")
                    {
                        ClientWindowsStateInfo.WindowsState = WindowsState.LoggedOff;
                    }
                    SC.Common.Logger.Instance.Debug("Windows remote disconnect. Session: {0}", changeDescription.SessionId);
                    break;
                case SessionChangeReason.SessionRemoteControl:
                    SC.Common.Logger.Instance.Debug("Windows session remote control. Session: {0}", changeDescription.SessionId);
                    break;
            }
            SC.Common.Logger.Instance.Debug("Current logon user: {0}", user);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// CanHandleSessionChangeEvent and CanShutdown must be true, or the service control manager
        /// would never call OnSessionChange and OnShutdown.
        /// </summary>
        private void InitializeComponent()
        {
            this.CanHandleSessionChangeEvent = true;
            this.CanShutdown = true;
            this.ServiceName = "Service1";
        }
    }
}
