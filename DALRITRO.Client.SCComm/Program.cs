/*
 * Entry point of the communicator. It points logging at the Logs folder under SccommRootDir,
 * routes unhandled exceptions to the event log, enables the security protocols and picks the
 * configuration file. It then logs machine details on a background thread and creates the folders
 * the monitors work in. With no arguments it hands SCCommService to the service control manager.
 * With the single argument "-console" or "-debug" it runs the same StartWork/StopWork pair
 * interactively until Enter is pressed. Any other argument list is logged, and the process exits
 * without starting work.
 */
using System;
using System.Reflection;
using System.Threading;
using System.ServiceProcess;
using System.Diagnostics;

using SC.Common;
using DALRITRO.WseBase;

namespace DALRITRO.Client.SCComm
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            SC.Common.Logger.Instance.SetLogDirectory(System.IO.Path.Combine(SccommConsts.SccommRootDir, "Logs"));
            AppDomain currentDomain = AppDomain.CurrentDomain;
            // Registered before the rest of startup, so failures in config selection or folder
            // creation still reach the event log.
            currentDomain.UnhandledException += new UnhandledExceptionEventHandler (CurrentDomain_UnhandledException);
            SC.Common.Utility.EnableAllSecurityProtocols();
            var clientVersion = Assembly.GetAssembly(typeof(SC.Common.Utility)).GetName().Version.ToString();
            SC.Common.Logger.Instance.Debug("Client version:  {0}", clientVersion);

            // Runs before anything reads configuration, because the AppDomain's APP_CONFIG_FILE
            // setting is generally honoured only if it is set before the configuration system
            // first loads.
            ResetConfigFilePath();
            // Returns at once; the lookups run on their own thread so slow network queries do not
            // hold up service start.
            LogMachineInfo();
            // The folders must exist before StartWork builds the monitors that use them.
            CreateCommonDirectory();

            if (args.Length > 0)
            {
                string msg = "SCCOMM: " + Environment.CommandLine;
                Trace.WriteLine(msg);
                SC.Common.Logger.Instance.Debug(msg);

                if (args.Length == 1)
                {
                    if (args[0] == "-console" || args[0] == "-debug")
                    {
                        Console.WriteLine("Run in Console mode");

                        SCCommService.StartWork();
                        Console.WriteLine("Started, press ENTER to exit.");
                        Console.ReadLine();
                        SCCommService.StopWork();
                        Console.WriteLine("Stopped.");
                        return;
                    }
                }
                // Unrecognised arguments end the process here, without starting the service or the
                // workers.
                return;
            }

            ServiceBase[] ServicesToRun = new ServiceBase[] { new SCCommService() };
            // Blocks until the service control manager stops the service.
            ServiceBase.Run(ServicesToRun);
        }

        /// <summary>
        /// Order of choice: SCComm.exe.config beside the executable is kept as is, otherwise
        /// SCComm.xml beside the executable, otherwise SCComm.xml in SccommRootDir. For example, if
        /// the executable folder holds only SCComm.xml, APP_CONFIG_FILE is pointed at that file. If
        /// none of the three exist, the default stays in force.
        /// </summary>
        private static void ResetConfigFilePath()
        {
            var path = System.IO.Path.Combine(SccommConsts.SccommExeDirectory, SccommConsts.SCCOMMCONFI_DEFAULT_FILENAME);
            if (!System.IO.File.Exists(path))
            {
                path = System.IO.Path.Combine(SccommConsts.SccommExeDirectory, SccommConsts.SCCOMMCONFI_FILENAME);
                if (System.IO.File.Exists(path))
                {
                    AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", path);
                }
                else
                {
                    path = System.IO.Path.Combine(SccommConsts.SccommRootDir, SccommConsts.SCCOMMCONFI_FILENAME);
                    if (System.IO.File.Exists(path))
                    {
                        AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", path);
                    }
                }
            }
            // The logged path is the last one checked, so when no file is found it names the
            // SccommRootDir candidate even though that file is not in use.
            SC.Common.Logger.Instance.Debug("Set application configuration file: {0}", path);
        }

        /// <summary>
        /// Each Exists check only decides whether a creation line is logged. CreateDirectory also
        /// makes any missing parent folders. Any exception here propagates out of Main.
        /// </summary>
        private static void CreateCommonDirectory()
        {
            if (!System.IO.Directory.Exists(ClientCommandMonitor.RxCmdDir))
            {
                SC.Common.Logger.Instance.Debug("Create command path: {0}", ClientCommandMonitor.RxCmdDir);
                System.IO.Directory.CreateDirectory(ClientCommandMonitor.RxCmdDir);
            }
            if (!System.IO.Directory.Exists(ClientLogMonitor.TxSysLogDir))
            {
                SC.Common.Logger.Instance.Debug("Create system log path: {0}", ClientLogMonitor.TxSysLogDir);
                System.IO.Directory.CreateDirectory(ClientLogMonitor.TxSysLogDir);
            }
            if (!System.IO.Directory.Exists(ClientLogMonitor.MBAESysLogDir))
            {
                SC.Common.Logger.Instance.Debug("Create MBAE system log path: {0}", ClientLogMonitor.MBAESysLogDir);
                System.IO.Directory.CreateDirectory(ClientLogMonitor.MBAESysLogDir);
            }
            if (!System.IO.Directory.Exists(ClientLogMonitor.TxSysLogTempDir))
            {
                SC.Common.Logger.Instance.Debug("Create system log temp path: {0}", ClientLogMonitor.TxSysLogTempDir);
                System.IO.Directory.CreateDirectory(ClientLogMonitor.TxSysLogTempDir);
            }
            if (!System.IO.Directory.Exists(ClientLogMonitor.TxThrLogDir))
            {
                SC.Common.Logger.Instance.Debug("Create security log path: {0}", ClientLogMonitor.TxThrLogDir);
                System.IO.Directory.CreateDirectory(ClientLogMonitor.TxThrLogDir);
            }
            if (!System.IO.Directory.Exists(ClientLogMonitor.MBAEThrLogDir))
            {
                SC.Common.Logger.Instance.Debug("Create security log path: {0}", ClientLogMonitor.MBAEThrLogDir);
                System.IO.Directory.CreateDirectory(ClientLogMonitor.MBAEThrLogDir);
            }
            if (!System.IO.Directory.Exists(ClientLogMonitor.TxThrLogTempDir))
            {
                SC.Common.Logger.Instance.Debug("Create security log temp path: {0}", ClientLogMonitor.TxThrLogTempDir);
                System.IO.Directory.CreateDirectory(ClientLogMonitor.TxThrLogTempDir);
            }
            if (!System.IO.Directory.Exists(ClientLogMonitor.TxScanDir))
            {
                SC.Common.Logger.Instance.Debug("Create scan result path: {0}", ClientLogMonitor.TxScanDir);
                System.IO.Directory.CreateDirectory(ClientLogMonitor.TxScanDir);
            }
            if (!System.IO.Directory.Exists(ClientLogMonitor.TxScanTempDir))
            {
                SC.Common.Logger.Instance.Debug("Create scan result temp path: {0}", ClientLogMonitor.TxScanTempDir);
                System.IO.Directory.CreateDirectory(ClientLogMonitor.TxScanTempDir);
            }
            if(!System.IO.Directory.Exists(ClientLogMonitor.ClientProtectionLogDirectory))
            {
                SC.Common.Logger.Instance.Debug("Create coreclient logs path: {0}", ClientLogMonitor.ClientProtectionLogDirectory);
                System.IO.Directory.CreateDirectory(ClientLogMonitor.ClientProtectionLogDirectory);
            }
            if (!System.IO.Directory.Exists(ClientLogMonitor.ArchivedMBAELogDirectory))
            {
                SC.Common.Logger.Instance.Debug("Create archived MBAE logs path: {0}", ClientLogMonitor.ArchivedMBAELogDirectory);
                System.IO.Directory.CreateDirectory(ClientLogMonitor.ArchivedMBAELogDirectory);
            }
        }

        private static void LogMachineInfo()
        {
            // The whole body is wrapped in a catch so that a failed lookup is only logged. An
            // exception escaping this thread would otherwise reach the unhandled-exception handler
            // and end the process. IsBackground keeps the thread from holding the process open.
            new Thread( () =>
            {
                try
                {
                    var sb = new System.Text.StringBuilder();
                    var addresses = Utility.GetLocalIPV4ArrayAddress();
                    if (addresses != null)
                    {
                        foreach (var address in addresses)
                        {
                            // Every address is followed by a comma, so two addresses A and B build
                            // "A,B,", and the next step trims that to "A,B".
                            sb.AppendFormat("{0},", address);
                        }
                        // Guards the trim: with an empty array the length is zero, and reducing it
                        // would throw.
                        if (sb.Length > 0)
                        {
                            --sb.Length;
                        }
                    }
                    var env = SC.Common.ClientEnviromentInfo.GetEnviromentInfo(true);
                    SC.Common.Logger.Instance.Debug(string.Format("Host name: {0}", env.HostName));
                    SC.Common.Logger.Instance.Debug(string.Format("Domain/workgroup name: {0}", env.Domain));
                    SC.Common.Logger.Instance.Debug(string.Format("DNS Domain name: {0}", ClientHostInfo.GetDNSDomain(false)));
                    SC.Common.Logger.Instance.Debug(string.Format("IP addresses: {0}", sb.ToString()));
                    SC.Common.Logger.Instance.Debug(string.Format("Operating system: {0}", env.OS));
                    SC.Common.Logger.Instance.Debug(string.Format("Service pack: {0}", env.ServicePack));
                    SC.Common.Logger.Instance.Debug(string.Format("System type: {0}-bit Operating System", Utility.Is32OS() ? "32" : "64"));
                }
                catch(Exception e)
                {
                    SC.Common.Logger.Instance.Error(e, "Could not get the local machine information: {0}", e);
                }
            } ) { IsBackground = true }.Start();
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Thrown objects that are not Exceptions cast to null and are not recorded.
            Exception ex = e.ExceptionObject as Exception;
            if (ex != null)
            {
                string msg = string.Format("There was an unhandled exception: {0}", ex);
                // The event log entry comes first. If the logger then throws, the handler records
                // that failure and writes the original message again, so it may appear twice.
                try
                {
                    SC.Common.Utility.WriteEventLogWithNoException("SCComm", msg, EventLogEntryType.Error);
                    SC.Common.Logger.Instance.Error(ex, msg);
                }
                catch (Exception ex2)
                {
                    SC.Common.Utility.WriteEventLogWithNoException("SCComm", String.Format("There was a problem logging an unhandled exception: {0}",ex2), EventLogEntryType.Error);
                    SC.Common.Utility.WriteEventLogWithNoException("SCComm", msg, EventLogEntryType.Error);
                }
            }
        }
    }
}
