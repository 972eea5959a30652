/*
 * Runs the management server's commands by watching the command folder for *.xml files and turning
 * each file's name into a CommandTypeEnum. It then launches the core client's executable with
 * matching arguments and records progress in the same file through appended times and two renames.
 * The constructor routes FileSystemWatcher Created events, and a replay of files already present,
 * through a FileWatcherTimer into CommandFile_Created. A static lock makes commands run one at a
 * time per process. RunCommand picks the arguments; RunCoreClientAPI launches the program and maps
 * its exit to a result line that ExecuteCoreClientUpdate also reuses.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using ApiClients.SCClientServiceApi.SCClientServiceProxy;
using SC.Common;

namespace DALRITRO.Client.SCComm
{
    /// <summary>
    /// Runs the management server's commands on the core client. ClientCommService writes each
    /// command as RxCmdDir\&lt;CommandType&gt;_&lt;id&gt;.xml: the command ID (followed by '&amp;' when data
    /// follows), then data lines such as exclusion paths. The monitor renames the file to
    /// START_&lt;name&gt; with the start time added, runs the command, then renames it to
    /// FINISHED_&lt;name&gt; with the finish time and a result line; ClientCommService reports both.
    /// </summary>
    internal class ClientCommandMonitor : IDisposable
    {
        /// <summary>
        /// The folder must exist before a monitor is built, because the FileSystemWatcher
        /// constructor throws ArgumentException for a missing directory.
        /// </summary>
        public static readonly string RxCmdDir = Path.Combine(SccommConsts.SccommRootDir, "rxcmd");

        private const string StartPrefix = "START_";
        private const string FinishedPrefix = "FINISHED_";
        /// <summary>
        /// Start and finish times are written in this fixed culture, with month before day and a
        /// 12-hour clock, so whatever reads the file gets the same layout on any machine locale.
        /// </summary>
        private static readonly CultureInfo TimeCulture = CultureInfo.GetCultureInfo("en-US");
        /// <summary>
        /// Static, so two monitor instances in one process still never run commands at the same
        /// time.
        /// </summary>
        private static readonly object _runLock = new object();

        private readonly FileWatcherTimer _commandFileWatcherTimer;
        private readonly FileSystemWatcher _commandFileSystemWatcher;

        public ClientCommandMonitor()
        {
            // The watcher is enabled before the existing files are listed so that no file is lost
            // in between. A file landing in that gap can then arrive twice, and the File.Exists
            // check under the lock drops the second arrival.
            _commandFileWatcherTimer = new FileWatcherTimer(new FileSystemEventHandler(CommandFile_Created));
            _commandFileSystemWatcher = new FileSystemWatcher(RxCmdDir, "*.xml");
            _commandFileSystemWatcher.Created += new FileSystemEventHandler(_commandFileWatcherTimer.OnFileChanged);
            _commandFileSystemWatcher.EnableRaisingEvents = true;

            // Commands written while the agent was not running.
            foreach (string file in Directory.GetFiles(RxCmdDir, "*.xml"))
            {
                // The replay passes this monitor as sender and builds the same event arguments a
                // watcher Created event would carry.
                _commandFileWatcherTimer.OnFileChanged(this, new FileSystemEventArgs(WatcherChangeTypes.Created, RxCmdDir, Path.GetFileName(file)));
            }
        }

        public void Dispose()
        {
            // Events are switched off before disposal so that no new callback starts while the
            // watcher and timer are torn down.
            _commandFileSystemWatcher.EnableRaisingEvents = false;
            _commandFileSystemWatcher.Dispose();
            _commandFileWatcherTimer.Dispose();
        }

        private void CommandFile_Created(object sender, FileSystemEventArgs e)
        {
            // Renames raise no Created event, but leftover START_ and FINISHED_ files still match
            // *.xml and come through the startup replay. This check keeps them from running again.
            if (e.Name.StartsWith(StartPrefix, StringComparison.OrdinalIgnoreCase) || e.Name.StartsWith(FinishedPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Matches a name followed by '_' with case ignored. For example, "full_scan_12.xml"
            // gives "Full_Scan", while "Scan_3.xml" matches nothing and is logged as unparsable.
            string typeName = Enum.GetNames(typeof(CommandTypeEnum)).FirstOrDefault(n => e.Name.StartsWith(n + "_", StringComparison.OrdinalIgnoreCase));
            if (typeName == null)
            {
                Logger.Instance.Error("Cannot parse the command type of command file: {0}", e.FullPath);
                return;
            }
            // The name comes from Enum.GetNames itself, so this parse cannot fail.
            CommandTypeEnum commandType = (CommandTypeEnum)Enum.Parse(typeof(CommandTypeEnum), typeName);

            lock (_runLock)
            {
                // A second event for a file that an earlier run already renamed lands here and is
                // ignored.
                if (!File.Exists(e.FullPath))
                {
                    return;
                }

                // Read before the start time is appended, so the lines hold only the ID line and
                // the data lines.
                string[] lines = File.ReadAllLines(e.FullPath);
                string startFile = Path.Combine(RxCmdDir, StartPrefix + e.Name);
                bool isScan = commandType == CommandTypeEnum.Quick_Scan || commandType == CommandTypeEnum.Full_Scan || commandType == CommandTypeEnum.Flash_Scan;
                if (isScan)
                {
                    // The flag is raised before the scan starts; on success this method leaves it
                    // set.
                    SCCommService.WaitCoreclientScan = true;
                }
                // After this append and the next rename, the file holds the ID line, any data
                // lines and the start time.
                File.AppendAllText(e.FullPath, Environment.NewLine + DateTime.Now.ToString(TimeCulture));
                File.Move(e.FullPath, startFile);
                Logger.Instance.Info("Running command {0}: {1}", commandType, lines.FirstOrDefault());

                string result;
                try
                {
                    // Skip(1) drops the ID line, and blank lines are removed so that RunCommand
                    // sees only real data entries.
                    result = RunCommand(commandType, lines.Skip(1).Where(l => l.Trim().Length > 0).ToArray());
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("Failed to run command {0}: {1}", commandType, ex);
                    // For example, a missing core client gives "Failed: The core client is not
                    // installed.".
                    result = "Failed: " + ex.Message;
                    if (isScan)
                    {
                        // No scan report will come to clear it.
                        SCCommService.WaitCoreclientScan = false;
                    }
                }

                // The finished file then ends with the start time, the finish time and the result
                // line, in that order.
                File.AppendAllText(startFile, Environment.NewLine + DateTime.Now.ToString(TimeCulture) + Environment.NewLine + result);
                // The FINISHED_ file keeps the original name after its prefix, so the type and ID
                // can still be read from it.
                File.Move(startFile, Path.Combine(RxCmdDir, FinishedPrefix + e.Name));
                Logger.Instance.Info("Command {0} finished: {1}", commandType, result);
            }
        }

        /// <summary>
        /// Runs one command on the core client and returns its result line.
        /// </summary>
        private static string RunCommand(CommandTypeEnum commandType, string[] data)
        {
            // Scans wait with Timeout.Infinite and so block the lock until the core client exits;
            // the other commands use ClientConsts.ExecutionTimeout.
            switch (commandType)
            {
                case CommandTypeEnum.Quick_Scan:
                    return RunCoreClientAPI("/scan -quick", Timeout.Infinite);
                case CommandTypeEnum.Full_Scan:
                    return RunCoreClientAPI("/scan -full", Timeout.Infinite);
                case CommandTypeEnum.Flash_Scan:
                    return RunCoreClientAPI("/scan -flash", Timeout.Infinite);
                case CommandTypeEnum.Database_Update:
                    return ExecuteCoreClientUpdate(true) ? "Succeeded" : "Failed";
                case CommandTypeEnum.Security_Protection_Exclusion:
                    // Runs the program once for each path and keeps only distinct result lines.
                    // Three paths that all pass give "Succeeded"; if one exits with 2, the result
                    // is "Succeeded; Failed with exit code 2". With no data lines, the result is
                    // an empty string.
                    return string.Join("; ", data.Select(path => RunCoreClientAPI(string.Format("/exclude \"{0}\"", path), ClientConsts.ExecutionTimeout)).Distinct());
                default:
                    // ExecuteUpgradeClient lands here and returns this text instead of throwing.
                    return string.Format("The command {0} is not supported by this client.", commandType);
            }
        }

        private static string RunCoreClientAPI(string arguments, int timeout)
        {
            // The throw is caught by CommandFile_Created, which turns it into a "Failed:" line, or
            // by ExecuteCoreClientUpdate, which returns false.
            if (ClientConsts.ClientAPIExecFileName.Length == 0)
            {
                throw new InvalidOperationException("The core client is not installed.");
            }

            int exitCode;
            Logger.Instance.Debug("Launch client api, filename: {0}, args: {1}", ClientConsts.ClientAPIExecFileName, arguments);
            // A false return from the launcher is reported as a timeout, and the exit code is then
            // ignored.
            if (!Utility.ExecuteProgramWithExitCode(ClientConsts.ClientAPIExecFileName, arguments, timeout, out exitCode))
            {
                return "Timed out";
            }
            return exitCode == 0 ? "Succeeded" : string.Format("Failed with exit code {0}", exitCode);
        }

        /// <summary>
        /// Runs the core client's database update (silently when asked) and tells whether it
        /// succeeded.
        /// </summary>
        public static bool ExecuteCoreClientUpdate(bool silent)
        {
            try
            {
                // Success means exactly the line "Succeeded"; "Timed out" and any nonzero exit
                // code both give false.
                return RunCoreClientAPI(silent ? "/update /silent" : "/update", ClientConsts.ExecutionTimeout) == "Succeeded";
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Failed to update the core client database: {0}", ex);
                return false;
            }
        }
    }
}
