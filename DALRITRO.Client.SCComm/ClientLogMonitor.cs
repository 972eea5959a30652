/*
 * Runs a background thread that, about every five seconds, turns client protection logs, scan XML
 * logs and the two MBAE logs into tab-separated records and hands them to the SCComm outbox
 * folders. The constructor starts the thread, and each pass calls PerformMonitor when
 * ClientCommService.ClientVersion is set, then CollectMBAESysLog and CollectMBAEThrLog when
 * ClientCommService.MbaeVersion is set. Each converter builds its text in memory and appends it to
 * a GUID-named temp file. MoveFileTo moves that file into its outbox, and the source is renamed
 * with an "archived" prefix so later passes skip it. The list of profile log folders is cached in
 * static fields and shared by every instance. Dispose signals StopEvent and waits for the running
 * pass to end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using System.Globalization;
using SC.Common;
using System.ServiceProcess;

namespace DALRITRO.Client.SCComm
{
    /// <summary>
    /// Owns one background thread that starts in the constructor, so each instance must be disposed
    /// to stop its polling.
    /// </summary>
    class ClientLogMonitor: IDisposable
    {
        /// <summary>
        /// Folder names that are joined to SccommConsts.SccommRootDir below to form the outbox and
        /// temp paths.
        /// </summary>
        private const string SCCOMMTXSYSLOG_DIR_NAME = "txsyslog";
        private const string SCCOMMTXTEMP_DIR_NAME = "temp";
        private const string SCCOMMTXSTHRLOG_DIR_NAME = "txthrlog";
        private const string SCCOMMSCAN_DIR_NAME = "txscan";
        private const string SCCOMMMBAESYSLOG_DIR_NAME = "mbaesyslog";
        private const string SCCOMMMBAETHRLOG_DIR_NAME = "mbaethrlog";

        /// <summary>
        /// Outbox folders that receive the converted files: system records go to TxSysLogDir,
        /// threat records to TxThrLogDir, scan results to TxScanDir, and MBAE records to
        /// MBAESysLogDir and MBAEThrLogDir. MoveFileTo does not create them, and File.Move throws
        /// when the target folder is absent.
        /// </summary>
        public static readonly string TxSysLogDir = Path.Combine(SccommConsts.SccommRootDir, SCCOMMTXSYSLOG_DIR_NAME);
        public static readonly string TxSysLogTempDir = Path.Combine(TxSysLogDir, SCCOMMTXTEMP_DIR_NAME);
        public static readonly string TxThrLogDir = Path.Combine(SccommConsts.SccommRootDir, SCCOMMTXSTHRLOG_DIR_NAME);
        public static readonly string TxThrLogTempDir = Path.Combine(TxThrLogDir, SCCOMMTXTEMP_DIR_NAME);
        public static readonly string TxScanDir = Path.Combine(SccommConsts.SccommRootDir, SCCOMMSCAN_DIR_NAME);
        public static readonly string TxScanTempDir = Path.Combine(TxScanDir, SCCOMMTXTEMP_DIR_NAME);
        public static readonly string MBAESysLogDir = Path.Combine(SccommConsts.SccommRootDir, SCCOMMMBAESYSLOG_DIR_NAME);
        public static readonly string MBAEThrLogDir = Path.Combine(SccommConsts.SccommRootDir, SCCOMMMBAETHRLOG_DIR_NAME);

        /// <summary>
        /// The directory where the Client logs reside
        /// </summary>
        public static readonly string ClientProtectionLogDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            ClientConsts.DirName, "Logs");

        /// <summary>
        /// Folder searched by CollectMBAESysLog and CollectMBAEThrLog for the exact names
        /// mbae-service.log and mbae-alert.log.
        /// </summary>
        public static readonly string MBAELogDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            MBAEPathConsts.DirName);

        /// <summary>
        /// Archive folder for both MBAE logs, the Logs subfolder of MBAELogDirectory. The archive
        /// step moves files into it without creating it first.
        /// </summary>
        public static readonly string ArchivedMBAELogDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            MBAEPathConsts.DirName, "Logs");

        private static readonly string ClientScanLogDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
            + @"\" + ClientConsts.DirName + @"\Logs";
        // For protection log check interval
        private const int CheckFrequency = 5000;
        /// <summary>
        /// Only the length of this text matters: its 25 characters are used to cut a protection log
        /// file name down to "protection-log-" plus a ten-character date.
        /// </summary>
        private const string ProtectionFileNameTemplate = @"protection-log-yyyy-MM-dd";

        /// <summary>
        /// Static cache of the folders that PerformMonitor scans for mbam-log*.xml files, filled by
        /// GetAllClientLogDirectory and shared by all instances.
        /// </summary>
        private static string[] AllClientLogPath = null;
        /// <summary>
        /// Number of profile folders found when AllClientLogPath was last built; this count alone
        /// decides whether the cache is reused.
        /// </summary>
        private static int AllUserDataPathCount = 0;
        /// <summary>
        /// Message of the last exception logged by the monitor loop. The same message repeating
        /// every five seconds is logged only once, and the field is never cleared, so an error that
        /// returns after clean passes stays silent.
        /// </summary>
        private string _lastExceptionInfo = null;
        /// <summary>
        /// Last message from reading the current user's ApplicationData path; it is cleared on
        /// success, so a repeat after a clean read is logged again.
        /// </summary>
        private string _lastGetCurUserExceptionInfo = null;
        /// <summary>
        /// Last message from listing the profile folders, cleared on success in the same way as
        /// _lastGetCurUserExceptionInfo.
        /// </summary>
        private string _lastGetAllUserExceptionInfo = null;
        /// <summary>
        /// Labels chosen by the integer in field 6 of an mbae-alert.log line. The order matters
        /// because the value is used as an index from 0 to 3.
        /// </summary>
        private string[] layerTypeValue = {
            "Application Hardening", // WindowsDefenses
            "Protection Against OS Security Bypass", // OSBypassMitigations
            "Malicious Memory Protection", // MemCorruptionMitigations
            "Application Behavior Protection" // AppBehaviorMitigations
        };

        /// <summary>
        /// The thread of monitoring logs
        /// </summary>
        private Thread MonitorThread;

        /// <summary>
        /// The event to notify monitor thread to stop monitoring
        /// </summary>
        private ManualResetEvent StopEvent;

        /// <summary>
        /// Dispose flag
        /// </summary>
        private bool disposed;

        /// <summary>
        /// The thread starts before the constructor returns, so a first pass may begin right away.
        /// </summary>
        public ClientLogMonitor()
        {
            // create the stop event
            this.StopEvent = new ManualResetEvent(false);

            // start monitor thread
            this.MonitorThread = new Thread(this.MonitorThreadEntry);
            // A background thread does not keep the process alive, so the process can exit without
            // Dispose.
            this.MonitorThread.IsBackground = true;
            this.MonitorThread.Start();
        }

        #region IDisposable 成员

        /// <summary>
        /// Clean up
        /// </summary>
        public void Dispose()
        {
            // GC.SuppressFinalize is called even though the class declares no finalizer, so it has
            // no effect beyond the Dispose(true) call.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Clean up according to whether current process is shutting down.
        /// IMPORTANT: When system is shutting down, leave any possible running thread as is without waiting.
        /// </summary>
        /// <param name="disposing"></param>
        private void Dispose(bool disposing)
        {
            // A second Dispose call finds disposed already set and does nothing.
            if (!this.disposed)
            {
                if (this.StopEvent != null)
                {
                    // Setting the event ends the WaitOne in MonitorThreadEntry early, so the loop
                    // exits after the current pass instead of waiting up to five seconds.
                    this.StopEvent.Set();
                }

                if (this.MonitorThread != null)
                {
                    // Join runs whatever the value of disposing, so Dispose blocks until a pass in
                    // progress, including any file conversion, has finished.
                    this.MonitorThread.Join();
                }

                // Both references are cleared only after Join, because the monitor loop still
                // reads StopEvent until it exits.
                this.MonitorThread = null;
                this.StopEvent = null;

                this.disposed = true;
            }
        }

        #endregion

        /// <summary>
        /// Body of the monitor thread. It uses do-while, so one pass runs at once, and the loop
        /// then waits CheckFrequency (5000 ms) on StopEvent between passes.
        /// </summary>
        private void MonitorThreadEntry()
        {
            Logger.Instance.Debug("Log Monitor Thread Entry.");

            do
            {
                // monitor client log and every x seconds
                try
                {
                    // The protection and scan log work runs only while a client version is known.
                    // An empty or null version skips it for this pass, and it is checked again on
                    // every pass.
                    if (!String.IsNullOrEmpty(ClientCommService.ClientVersion))
                    {
                        this.PerformMonitor();
                    }

                    // The MBAE system log is read before the alert log. If the system log step
                    // throws (for example because MBAELogDirectory is missing), the alert log is
                    // not read in that pass.
                    if (!String.IsNullOrEmpty(ClientCommService.MbaeVersion))
                    {
                        this.CollectMBAESysLog();
                        this.CollectMBAEThrLog();
                    }
                }
                catch (Exception e)
                {
                    // An exception ends only the current pass. The loop continues, and the full
                    // exception is logged only when its message differs from the previous one.
                    if (_lastExceptionInfo == null || _lastExceptionInfo != e.Message)
                    {
                        Logger.Instance.Error(e.ToString());
                        _lastExceptionInfo = e.Message;
                    }
                }
            } while (!this.StopEvent.WaitOne(CheckFrequency, false));

            // Reached only after StopEvent is set, because WaitOne returns true only then.
            Logger.Instance.Debug("Stop event received, exit monitor thread.");

            Logger.Instance.Debug("Log Monitor Thread exit.");
        }

        /// <summary>
        /// Converts every pending protection log and scan XML log, sorted together, into temp files
        /// and moves those into the outboxes. If the common protection log folder is missing, it
        /// returns at once, so scan logs in profile folders are not read in that case either.
        /// </summary>
        private void PerformMonitor()
        {
            // whether protection log dir exist
            if (!Directory.Exists(ClientProtectionLogDirectory))
            {
                // ClientProtectionLogDirectory is the same path as the common Logs folder that
                // GetAllClientLogDirectory adds to its list, so it is scanned for protection-log*
                // here and for mbam-log*.xml in the loop below.
                return;
            }

            // get protection log files
            // for client version 1.1.0.17 or upper , the protection log file name is 'protection-log-2013-03-15-28cf08.txt etc.'.
            // for client version 1.0.x, the protection log file name is 'protection-log-2013-03-15.txt etc'
            string[] files = Directory.GetFiles(ClientProtectionLogDirectory, "protection-log*");

            string[] scanLogFiles;
            // Scan logs are gathered from every cached folder. The profile folders are listed
            // whether or not they exist, hence the Directory.Exists check.
            string[] clientlogDirs = GetAllClientLogDirectory();
            if (clientlogDirs != null)
            {
                foreach (string dir in clientlogDirs)
                {
                    // A missing folder adds nothing. Concat keeps duplicates, so a path that
                    // appears twice in the list would give the same file twice.
                    scanLogFiles = Directory.Exists(dir) ? Directory.GetFiles(dir, "mbam-log*.xml") : new string[0];
                    files = files.Concat(scanLogFiles).ToArray();
                }
            }
            // With no files this pass ends without writing anything.
            if (files.Length == 0)
            {
                return;
            }

            Logger.Instance.Debug("Client log file detected, number: " + files.Length);

            // sorted by create time
            IComparer sorter = new FileCreationTimeComparer();
            // Protection and scan files from different folders are handled in one sequence, in the
            // order set by FileCreationTimeComparer.
            Array.Sort(files, sorter);

            // Files are handled one at a time; each has its own temp outputs, moved just after it
            // is processed.
            foreach (string eachFile in files)
            {
                // One GUID is shared by the three temp names of this file, so they never collide
                // with the outputs of another file. The name is kept when the file is moved, so it
                // also stays unique in the outbox.
                string uniqueId = Guid.NewGuid().ToString();
                string tempSysLogFile = Path.Combine(Path.GetTempPath(), "tempSysLog_" + uniqueId + ".txt");
                string tempThreatLogFile = Path.Combine(Path.GetTempPath(), "tempThreatLog_" + uniqueId + ".txt");
                string tempScanFile = Path.Combine(Path.GetTempPath(), "tempScan_" + uniqueId + ".txt");

                // The FileInfo is read before the rename, so DirectoryName and Name still describe
                // the source file.
                FileInfo fileInfo = new FileInfo(eachFile);

                Logger.Instance.Debug(String.Format("Converting Client Log File: {0}, time: {1}",
                    eachFile, fileInfo.CreationTime));

                try
                {
                    // The name prefix chooses the converter. Files that start with "mbam" (any
                    // case) are scan XML logs. Everything else matched "protection-log*" and is
                    // parsed as a tab-separated text log.
                    if (!fileInfo.Name.StartsWith("mbam", StringComparison.CurrentCultureIgnoreCase))
                    {
                        // convert it - replace with new format 
                        this.ConvertClientLogToScComm(eachFile, tempSysLogFile, tempThreatLogFile);

                        // archive the file - rename it
                        
                        string archivedFileName = Path.Combine(fileInfo.DirectoryName, String.Format(@"archived-{0}", fileInfo.Name));
                        // The archive name is tried as "archived-<name>" first, and then as
                        // "archived<NNNN>-<name>" with NNNN from 1000 to 9998 until a free name is
                        // found. For example, protection-log-2013-03-15-28cf08.txt becomes
                        // archived-protection-log-2013-03-15-28cf08.txt, or
                        // archived4821-protection-log-2013-03-15-28cf08.txt if that name is taken.
                        // The new name no longer matches "protection-log*", so the file is not
                        // read again.
                        Random rnd = new Random(Guid.NewGuid().GetHashCode());
                        // use random number to avoid conflict
                        while (File.Exists(archivedFileName))
                        {
                            Logger.Instance.Debug("Protection log file can not be renamed, file exists: " + archivedFileName);
                            int num = rnd.Next(1000, 9999);
                            archivedFileName = Path.Combine(fileInfo.DirectoryName, String.Format(@"archived{1}-{0}", fileInfo.Name, num));
                        }

                        // The rename happens only after conversion returns. If the converter
                        // throws, the source keeps its name and is read again on the next pass,
                        // while any text the converter already wrote in its finally block is still
                        // moved below.
                        File.Move(eachFile, archivedFileName);
                        Logger.Instance.Debug("Protection log file converted, rename it. New file name: " + archivedFileName);

                    }
                    else
                    {
                        // ProcessSchedulerLogFile catches its own parse and write errors, so a
                        // malformed XML file is still archived and yields an "invalid format" scan
                        // line rather than being retried.
                        ProcessSchedulerLogFile(eachFile, tempSysLogFile, tempThreatLogFile, tempScanFile);
                        string archivedFileName = Path.Combine(fileInfo.DirectoryName, String.Format(@"archived-{0}", fileInfo.Name));
                        // Same naming scheme as for protection logs. The "archived" prefix stops
                        // the file from matching "mbam-log*.xml" on later passes.
                        Random rnd = new Random(Guid.NewGuid().GetHashCode());
                        // use random number to avoid conflict
                        while (File.Exists(archivedFileName))
                        {
                            Logger.Instance.Debug("Mbam log file can not be renamed, file exists: " + archivedFileName);
                            int num = rnd.Next(1000, 9999);
                            archivedFileName = Path.Combine(fileInfo.DirectoryName, String.Format(@"archived{1}-{0}", fileInfo.Name, num));
                        }

                        // The rename is done before WaitCoreclientScan is cleared, so the flag is
                        // reset only for a scan log that has been fully handed off.
                        File.Move(eachFile, archivedFileName);
                        Logger.Instance.Debug("Mbam log file converted, rename it. New file name: " + archivedFileName);

                        // set scan result status to false after scan log file created.
                        if (SCCommService.WaitCoreclientScan == true)
                        {
                            SCCommService.WaitCoreclientScan = false;
                        }
                    }

                }
                catch (Exception ex)
                {
                    // Errors from conversion or the rename are logged for each file, and the loop
                    // goes on to the next file.
                    Logger.Instance.Error("Failed to convert file: " + eachFile);
                    Logger.Instance.Error(ex.ToString());
                }

                // A temp file exists only if its converter had text to write, so an input with no
                // convertible lines sends nothing. These moves are outside the try, so a failing
                // move ends the whole pass and leaves the remaining files for the next one.
                if (File.Exists(tempSysLogFile))
                {
                    Logger.Instance.Debug("Move System Log file to SCCOMM, file: " + tempSysLogFile);
                    MoveFileTo(tempSysLogFile, TxSysLogDir);
                }

                if (File.Exists(tempThreatLogFile))
                {
                    Logger.Instance.Debug("Move Threat Log file to SCCOMM, file: " + tempThreatLogFile);
                    MoveFileTo(tempThreatLogFile, TxThrLogDir);
                }
                if (File.Exists(tempScanFile))
                {
                    Logger.Instance.Debug("Move Scan file to SCCOMM, file: " + tempScanFile);
                    MoveFileTo(tempScanFile, TxScanDir);
                }
            }

            // let the Garbage Collection thread clean Streams
            GC.Collect();
        }


        /// <summary>
        /// Converts mbae-service.log into system records for MBAESysLogDir and moves the source
        /// into the archive folder. An empty MBAEPathConsts.MBAERootDir turns the step off.
        /// </summary>
        private void CollectMBAESysLog()
        {
            //if directory of MBAE not exist, then return 
            if (string.IsNullOrEmpty(MBAEPathConsts.MBAERootDir))
            {
                // Only the root setting is checked. A missing MBAELogDirectory makes
                // Directory.GetFiles throw, and the monitor loop catches and logs that.
                return;
            }

            //log name: mbae-service.log
            string[] files = Directory.GetFiles(MBAELogDirectory, "mbae-service.log");
            // The search pattern is a full file name, so the array holds at most one file.
            if (files.Length == 0)
            {
                return;
            }

            Logger.Instance.Debug("MBAE system log file detected.");

            // The conversion and the archive move share one try, so a file that cannot be read or
            // moved stays in place for the next pass.
            foreach (string eachFile in files)
            {
                // The GUID keeps temp output names unique across passes and across the two MBAE
                // collectors.
                string uniqueId = Guid.NewGuid().ToString();
                string tempMBAESysLogFile = Path.Combine(Path.GetTempPath(), "tempMBAESysLog_" + uniqueId + ".txt");

                // The FileInfo gives the file's name for the archive name and its creation time
                // for the debug line.
                FileInfo fileInfo = new FileInfo(eachFile);

                Logger.Instance.Debug(String.Format("Converting MBAE System Log File: {0}, time: {1}",
                    eachFile, fileInfo.CreationTime));

                try
                {
                    // convert it - replace with new format 
                    this.ConvertMBAESysLogToScComm(eachFile, tempMBAESysLogFile);

                    // archive the file - rename it
                    Random rnd = new Random(Guid.NewGuid().GetHashCode());
                    // Unlike the protection log path, the first archive name already carries a
                    // number ("archived-4821-mbae-service.log"). Retries switch to the form
                    // without the dash after "archived".
                    int num = rnd.Next(1000, 9999);
                    // The archive goes to ArchivedMBAELogDirectory, not next to the source, so the
                    // exact name mbae-service.log is no longer found there.
                    string archivedFileName = Path.Combine(ArchivedMBAELogDirectory, String.Format(@"archived-{1}-{0}", fileInfo.Name, num));

                    // use random number to avoid conflict
                    while (File.Exists(archivedFileName))
                    {
                        Logger.Instance.Debug("MBAE system log file can not be renamed, file exists: " + archivedFileName);
                        num = rnd.Next(1000, 9999);
                        archivedFileName = Path.Combine(ArchivedMBAELogDirectory, String.Format(@"archived{1}-{0}", fileInfo.Name, num));
                    }

                    // Moving the file away means the next pass converts only what has been written
                    // to a new mbae-service.log since.
                    File.Move(eachFile, archivedFileName);
                    Logger.Instance.Debug("MBAE system log file converted, rename it. New file name: " + archivedFileName);
                }
                catch (IOException IOe)
                {
                    //this is for the bug that mbae.js.log is being used by browser 
                    Logger.Instance.Debug("Warning: the file is being used by other process, will read it later. File: " + eachFile);
                    // An IOException, such as a sharing violation, is logged at debug level only.
                    // The file keeps its name and is read again on the next pass.
                    Logger.Instance.Debug("Stack: " + IOe.ToString());
                }
                catch (Exception ex)
                {
                    // Other failures are logged as errors, and the file likewise stays to be read
                    // again.
                    Logger.Instance.Error("Failed to convert file: " + eachFile);
                    Logger.Instance.Error(ex.ToString());
                }

                // Text that the converter wrote in its finally block is moved even when the
                // archive step failed.
                if (File.Exists(tempMBAESysLogFile))
                {
                    Logger.Instance.Debug("Move MBAE System Log file to SCCOMM, file: " + tempMBAESysLogFile);
                    MoveFileTo(tempMBAESysLogFile, MBAESysLogDir);
                }
            }

            // let the Garbage Collection thread clean Streams
            GC.Collect();
        }

        /// <summary>
        /// Same flow as CollectMBAESysLog, but it reads mbae-alert.log, calls
        /// ConvertMBAEThrLogToScComm and moves the output to MBAEThrLogDir.
        /// </summary>
        private void CollectMBAEThrLog()
        {
            //if directory of MBAE not exist, then return 
            if (string.IsNullOrEmpty(MBAEPathConsts.MBAERootDir))
            {
                // The same root check as the system log step. The folder's existence is not
                // checked before GetFiles.
                return;
            }

            //log name: mbae-alert.log
            string[] files = Directory.GetFiles(MBAELogDirectory, "mbae-alert.log");
            // At most one file matches, because the pattern is a full name.
            if (files.Length == 0)
            {
                return;
            }

            Logger.Instance.Debug("MBAE security log file detected.");

            // Each file gets its own temp name, built from a new GUID.
            foreach (string eachFile in files)
            {
                string uniqueId = Guid.NewGuid().ToString();
                string tempMBAEThrLogFile = Path.Combine(Path.GetTempPath(), "tempMBAEThrLog_" + uniqueId + ".txt");

                FileInfo fileInfo = new FileInfo(eachFile);

                Logger.Instance.Debug(String.Format("Converting MBAE Security Log File: {0}, time: {1}",
                    eachFile, fileInfo.CreationTime));

                try
                {
                    // convert it - replace with new format 
                    this.ConvertMBAEThrLogToScComm(eachFile, tempMBAEThrLogFile);

                    // archive the file - rename it
                    Random rnd = new Random(Guid.NewGuid().GetHashCode());
                    // The first archive name here is also numbered, as
                    // "archived-NNNN-mbae-alert.log".
                    int num = rnd.Next(1000, 9999);
                    string archivedFileName = Path.Combine(ArchivedMBAELogDirectory, String.Format(@"archived-{1}-{0}", fileInfo.Name, num));

                    // use random number to avoid conflict
                    while (File.Exists(archivedFileName))
                    {
                        Logger.Instance.Debug("MBAE security log file can not be renamed, file exists: " + archivedFileName);
                        num = rnd.Next(1000, 9999);
                        archivedFileName = Path.Combine(ArchivedMBAELogDirectory, String.Format(@"archived{1}-{0}", fileInfo.Name, num));
                    }

                    // The source leaves MBAELogDirectory, so later passes see only a newly written
                    // alert log.
                    File.Move(eachFile, archivedFileName);
                    Logger.Instance.Debug("MBAE security log file converted, rename it. New file name: " + archivedFileName);
                }
                catch (IOException IOe)
                {
                    //this is for the bug that mbae.js.log is being used by browser 
                    Logger.Instance.Debug("Warning: the file is being used by other process, will read it later. File: " + eachFile);
                    // A locked file is left in place and tried again after the next wait.
                    Logger.Instance.Debug("Stack: " + IOe.ToString());
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("Failed to convert file: " + eachFile);
                    Logger.Instance.Error(ex.ToString());
                }

                // Output is moved only if the converter wrote any records.
                if (File.Exists(tempMBAEThrLogFile))
                {
                    Logger.Instance.Debug("Move MBAE Security Log file to SCCOMM, file: " + tempMBAEThrLogFile);
                    MoveFileTo(tempMBAEThrLogFile, MBAEThrLogDir);
                }
            }

            // let the Garbage Collection thread clean Streams
            GC.Collect();
        }

        /// <summary>
        /// Moves a finished temp file into an outbox and keeps its file name. File.Move throws if a
        /// file of that name already exists there; the GUID in every temp name keeps that from
        /// happening in normal use.
        /// </summary>
        private void MoveFileTo(string file, string dstDirectory)
        {
            // Access is widened while the file is still in the temp folder, before it becomes
            // visible in the outbox.
            Utility.SetFileAccessToAnyone(file); // Give access to 'Users'
            string fileName = Path.GetFileName(file);
            string dstFile = Path.Combine(dstDirectory, fileName);
            // The exception is not caught here. Callers in this class call it outside their try
            // blocks, so a failure ends the current pass.
            File.Move(file, dstFile);
        }

        private DateTime ParseDateTimeString(string datestr, string timestr)
        {
            string[] tempstr = datestr.Split(new Char[] { '-' });
            int year = int.Parse(tempstr[0]);
            int month = int.Parse(tempstr[1]);
            int day = int.Parse(tempstr[2]);
            tempstr = timestr.Split(new Char[] { ':' });
            int hour = int.Parse(tempstr[0]);
            int minute = int.Parse(tempstr[1]);
            int second = int.Parse(tempstr[2]);
            return new DateTime(year, month, day, hour, minute, second);
        }

        /// <summary>
        /// convert log to new format
        /// </summary>
        /// <param name="srcFile"></param>
        /// <param name="dstSysLogFile"></param>
        /// <param name="dstThreatLogFile"></param>
        private void ConvertClientLogToScComm(string srcFile, string dstSysLogFile, string dstThreatLogFile)
        {
            // The stream is read as UTF-16. With the detection flag set to true, a byte order mark
            // for another encoding takes priority.
            StreamReader reader = new StreamReader(srcFile, Encoding.Unicode, true);

            // .../protection-log-2013-01-17-yyb.txt
            // --> protection-log-2013-01-17-yyb
            string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(srcFile);
            // --> protection-log-2013-01-17
            if (fileNameWithoutExtension.Length > ProtectionFileNameTemplate.Length)
            {
                // Names longer than 25 characters lose their suffix, for example
                // "protection-log-2013-01-17-yyb" becomes "protection-log-2013-01-17". A shorter
                // name is left as is.
                fileNameWithoutExtension = fileNameWithoutExtension.Substring(0, ProtectionFileNameTemplate.Length);
            }

            // --> 2013-01-17
            string dateString = fileNameWithoutExtension.Substring(fileNameWithoutExtension.Length - @"yyyy-MM-dd".Length);

            // Only the last ten characters are parsed, with the current culture. For
            // "protection-log-2013-01-17" that is "2013-01-17"; the parsed value is not used
            // afterwards, only the success of the parse.
            DateTime logTime;
            // A name whose last ten characters are not a date throws, after the reader is closed.
            // PerformMonitor then logs the error and leaves the file unarchived, so it fails again
            // on every pass.
            if (!DateTime.TryParse(dateString, out logTime))
            {
                // The reader is closed here because the try/finally below has not yet been
                // entered.
                reader.Close();
                throw new ArgumentException(GlobalStrings.LogFileNameNotMeetRequirements_Message);
            }

            // Every output line is collected in memory, and both destination files are written
            // only once, in the finally block.
            StringBuilder dstSysLog = new StringBuilder();
            StringBuilder dstThreatLog = new StringBuilder();
            try
            {
                string line;
                // ReadLine returns null at the end of the file, which ends the loop normally.
                while ((line = reader.ReadLine()) != null)
                {
                    // The first empty line stops reading, and the lines after it are not
                    // converted. The finally block still writes what was gathered, and the caller
                    // archives the file.
                    if (string.IsNullOrEmpty(line))
                    {
                        return;
                    }

                    // convert line; a line with too few columns or an unreadable time is skipped,
                    // so the rest is still sent and the file is archived once.
                    try
                    {
                        // The builders are passed by ref, and ConvertLineToScComm appends to the
                        // one that matches the line type.
                        ConvertLineToScComm(dateString, line, ref dstSysLog, ref dstThreatLog);
                    }
                    catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException)
                    {
                        // Any exception other than these two ends the loop. The finally block
                        // still writes the gathered text, and the file is not archived.
                        Logger.Instance.Warn("Skipped protection log line: {0}", line);
                    }
                }
            }
            finally
            {
                // The reader is closed before writing, so the source is not held open while the
                // outputs are created.
                reader.Close();

                // AppendAllText creates the file when it does not exist. An empty builder leaves
                // no file, so the caller's File.Exists test finds nothing to move.
                if (dstSysLog.Length != 0)
                {
                    File.AppendAllText(dstSysLogFile, dstSysLog.ToString(), Encoding.UTF8);
                }

                if (dstThreatLog.Length != 0)
                {
                    File.AppendAllText(dstThreatLogFile, dstThreatLog.ToString(), Encoding.UTF8);
                }
            }
        }

        private void ConvertMBAESysLogToScComm(string srcFile, string dstSysLogFile)
        {
            // The log is read as UTF-16, with byte order mark detection as in
            // ConvertClientLogToScComm.
            StreamReader reader = new StreamReader(srcFile, Encoding.Unicode, true);

            // All records go into one builder, which the finally block writes.
            StringBuilder dstSysLog = new StringBuilder();
            try
            {
                string line;
                // Each line becomes one record.
                while ((line = reader.ReadLine()) != null)
                {
                    // A line that is empty or only whitespace stops reading. The gathered text is
                    // still written, and the caller archives the file.
                    if (string.IsNullOrEmpty(line.Trim()))
                    {
                        return;
                    }

                    // Double quotes are removed before splitting on ';'. A line with fewer than
                    // three fields is skipped.
                    string[] data = line.Replace("\"", "").Split(new char[] { ';' });
                    if (data.Length < 3)
                    {
                        Logger.Instance.Warn("Skipped MBAE system log line: {0}", line);
                        continue;
                    }

                    // Network details are fetched again for every line.
                    NetworkInfo networkInfo = ClientHostInfo.GetNetworkInfo();
                    // An empty IP address ends the method normally, not with an exception, so the
                    // caller archives the source and the lines from this one on are never
                    // converted.
                    if (networkInfo.IPAddress.Length == 0)
                    {
                        Logger.Instance.Error("Failed to get the IP address.");
                        return;
                    }

                    //E.g.: DESKTOP01    SECURITYCODE3    0    MESSAGE    normal    2013 - 10 - 10T07: 35:27.758Z    dddd    127.0.0.1    strInject("msxml2.xmlhttp") = \"{Microsoft.XMLHTTP}\";strInject("word.document") = \"mshtml.document\""
                    StringBuilder lineBuilder = dstSysLog;
                    // Each record has 12 tab-separated columns: host, domain, "0", "MBAE",
                    // "event", "normal", field 0, field 1, IP, MAC, field 2 and "data". Fields
                    // after index 2 are dropped, and a ';' inside the message would cut field 2 at
                    // that point.
                    lineBuilder.Append(ClientHostInfo.GetHostName());
                    lineBuilder.Append('\t');
                    lineBuilder.Append(ClientHostInfo.GetDomain());
                    lineBuilder.Append('\t');
                    lineBuilder.Append("0");
                    lineBuilder.Append('\t');
                    lineBuilder.Append("MBAE");
                    lineBuilder.Append('\t');
                    lineBuilder.Append("event");
                    lineBuilder.Append('\t');
                    lineBuilder.Append("normal");
                    lineBuilder.Append('\t');
                    // Fields 0 and 1 are copied as they are, without any date parsing.
                    lineBuilder.Append(data[0]);
                    lineBuilder.Append('\t');
                    lineBuilder.Append(data[1]);
                    lineBuilder.Append('\t');
                    // IP and MAC come from the local host, not from the log line.
                    lineBuilder.Append(networkInfo.IPAddress);
                    lineBuilder.Append('\t');
                    lineBuilder.Append(networkInfo.MacAddress);
                    lineBuilder.Append('\t');
                    // Field 2 ends up in the eleventh column, the message column.
                    lineBuilder.Append(data[2]);
                    lineBuilder.Append('\t');
                    // The last column is the constant "data", and AppendLine ends the record with
                    // the platform newline.
                    lineBuilder.Append("data");
                    lineBuilder.AppendLine();
                }
            }
            finally
            {
                reader.Close();

                if (dstSysLog.Length != 0)
                {
                    File.AppendAllText(dstSysLogFile, dstSysLog.ToString(), Encoding.UTF8);
                }
            }
        }

        private void ConvertMBAEThrLogToScComm(string srcFile, string dstThrLogFile)
        {
            // The alert log is read as UTF-16 with byte order mark detection, as the system log
            // is.
            StreamReader reader = new StreamReader(srcFile, Encoding.Unicode, true);

            StringBuilder dstThreatLog = new StringBuilder();
            try
            {
                string line;
                // Each accepted line becomes one 21-column threat record.
                while ((line = reader.ReadLine()) != null)
                {
                    // A blank line ends reading, as in the system log converter.
                    if (string.IsNullOrEmpty(line.Trim()))
                    {
                        return;
                    }

                    // Double quotes are removed before splitting on ';'. A line with fewer than 20
                    // fields, or whose layer is not an index of layerTypeValue, is skipped.
                    string[] data = line.Replace("\"", "").Split(new char[] { ';' });
                    // layer is set by TryParse in the condition below and is only used after that
                    // check has passed.
                    int layer;
                    if (data.Length < 20 || !int.TryParse(data[6], out layer) || layer < 0 || layer >= layerTypeValue.Length)
                    {
                        Logger.Instance.Warn("Skipped MBAE security log line: {0}", line);
                        continue;
                    }

                    // As in the system log converter, an empty IP address ends conversion
                    // normally, so the rest of the file is dropped and the caller archives it.
                    NetworkInfo networkInfo = ClientHostInfo.GetNetworkInfo();
                    if (networkInfo.IPAddress.Length == 0)
                    {
                        Logger.Instance.Error("Failed to get the IP address.");
                        return;
                    }
                    //E.g.: DESKTOP01    SECURITYCODE3    msinfo32.exe    4    BLOCK    1    2013-10-10T00:57:09.994Z    TRUE    Win7-PC    127.0.0.1    Attacked application: msinfo32.exe; Parent process name: 
                    //; Layer: BEHAVIOUR; Event type: HeapSprayAllocation; Stack location: 1E13C; Stack size: 10000; Start time: 10/9/2013 5:57:03 PM; Bytes injected: 1048756; Extra: num bytes: 1048756, address: 05D4FFFC   8    DETECTION    1    data    MBAE
                    StringBuilder lineBuilder = dstThreatLog;
                    // data[6] holds an integer from 0 to 3, which indexes layerTypeValue. For
                    // example, "2" gives "Malicious Memory Protection".
                    string description = "Attacked application: " + data[3]
                                        + "; Parent process name: " + data[5]
                                        + "; Layer: " + layerTypeValue[layer]
                                        + "; API ID: " + data[8]
                                        + "; Address: " + data[9]
                                        + "; Module: " + data[10]
                                        + "; AddressType: " + data[11]
                                        + "; StackTop: " + data[12]
                                        + "; StackBottom: " + data[13]
                                        + "; StackPointer: " + data[14]
                                        + "; Extra: " + data[19];
                    // Each record has 21 tab-separated columns: host, domain, field 3, field 6,
                    // "BLOCK", "1", field 0, "TRUE", field 1, IP, MAC, the built description,
                    // "DETECTION", "1", "data", "MBAE", fields 15 to 18, and field 7.
                    lineBuilder.Append(ClientHostInfo.GetHostName());
                    lineBuilder.Append('\t');
                    lineBuilder.Append(ClientHostInfo.GetDomain());
                    lineBuilder.Append('\t');
                    // Field 3 is both the third column and the "Attacked application" part of the
                    // description.
                    lineBuilder.Append(data[3]);
                    lineBuilder.Append('\t');
                    // This column carries the raw layer number, such as "2". The label from
                    // layerTypeValue appears only inside the description.
                    lineBuilder.Append(data[6]);
                    lineBuilder.Append('\t');
                    lineBuilder.Append("BLOCK");
                    lineBuilder.Append('\t');
                    lineBuilder.Append("1");
                    lineBuilder.Append('\t');
                    // Fields 0 and 1 fill the seventh and ninth columns, with the constant "TRUE"
                    // between them.
                    lineBuilder.Append(data[0]);
                    lineBuilder.Append('\t');
                    lineBuilder.Append("TRUE");
                    lineBuilder.Append('\t');
                    lineBuilder.Append(data[1]);
                    lineBuilder.Append('\t');
                    lineBuilder.Append(networkInfo.IPAddress);
                    lineBuilder.Append('\t');
                    lineBuilder.Append(networkInfo.MacAddress);
                    lineBuilder.Append('\t');
                    lineBuilder.Append(description);
                    lineBuilder.Append('\t');
                    lineBuilder.Append("DETECTION");
                    lineBuilder.Append('\t');
                    lineBuilder.Append("1");
                    lineBuilder.Append('\t');
                    lineBuilder.Append("data");
                    lineBuilder.Append('\t');
                    lineBuilder.Append("MBAE");
                    lineBuilder.Append('\t');
                    // Fields 15 to 18 follow the "MBAE" column in source order, and field 7 closes
                    // the record.
                    lineBuilder.Append(data[15]);
                    lineBuilder.Append('\t');
                    lineBuilder.Append(data[16]);
                    lineBuilder.Append('\t');
                    lineBuilder.Append(data[17]);
                    lineBuilder.Append('\t');
                    lineBuilder.Append(data[18]);
                    lineBuilder.Append('\t');
                    // AppendLine ends the record with the platform newline.
                    lineBuilder.Append(data[7]);
                    lineBuilder.AppendLine();
                }
            }
            finally
            {
                reader.Close();

                if (dstThreatLog.Length != 0)
                {
                    File.AppendAllText(dstThrLogFile, dstThreatLog.ToString(), Encoding.UTF8);
                }
            }
        }

        /// <summary>
        /// Turns one tab-separated protection log line into at most one record, appended to
        /// dstSysLog for MESSAGE, or to dstThreatLog for DETECTION and IP-BLOCK, matched in any
        /// case. Other types, and lines that return early, add nothing. Missing columns throw
        /// IndexOutOfRangeException, and an unreadable time throws FormatException; the caller
        /// skips the line for both.
        /// </summary>
        private void ConvertLineToScComm(string datestr, string line, ref StringBuilder dstSysLog, ref StringBuilder dstThreatLog)
        {
            // timestamp    MESSAGE    "text"
            string[] data = line.Split(new char[] { '\t' });

            // new client use time format : mm/dd/yyyy hh:mm:ss AM , it contains space char.
            int columnOffset = 0;
            // With the older layout, the first column is used as is for the time, for example
            // "09:52:14".
            string logTime = data[0];
            // The newer time column holds a date and a time with a space between them. It also
            // adds one column, so every later index shifts by columnOffset. A '/' at index 0
            // does not count.
            if (logTime.IndexOf("/") > 0)
            {
                // For the newer layout, an example: "03/29/2013 09:52:14 PM" parsed with en-US
                // becomes "21:52:14".
                columnOffset = 1;
                // Only the time of day is kept, in 24-hour form: "MM/dd/yyyy hh:mm:ss PM" gives
                // "HH:mm:ss".
                logTime = DateTime.Parse(logTime, CultureInfo.GetCultureInfo("en-US")).ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            }

            // With the older layout the user name is column 1 and the type column 2; with the
            // newer layout they are columns 2 and 3.
            string clientUsername = data[1 + columnOffset];
            string logType = data[2 + columnOffset];

            // Host network details are fetched once per line; an empty IP address drops only this
            // line.
            NetworkInfo networkInfo = ClientHostInfo.GetNetworkInfo();
            if (networkInfo.IPAddress.Length == 0)
            {
                Logger.Instance.Error("Failed to get the IP address.");
                // The line is dropped without an exception, so the caller does not log it as
                // skipped.
                return;
            }

            // String.Compare with ignoreCase true makes "message" and "MESSAGE" equal.
            if (String.Compare(logType, "MESSAGE", true) == 0)
            {
                string text = data[3 + columnOffset];

                StringBuilder lineBuilder = dstSysLog;

                //for sc comm service
                lineBuilder.Append(ClientHostInfo.GetHostName());
                lineBuilder.Append('\t');
                lineBuilder.Append(ClientHostInfo.GetDomain());
                lineBuilder.Append('\t');
                lineBuilder.Append(0);
                lineBuilder.Append('\t');
                lineBuilder.Append("MBAM");
                lineBuilder.Append('\t');
                lineBuilder.Append("MESSAGE");
                lineBuilder.Append('\t');
                lineBuilder.Append("normal");
                lineBuilder.Append('\t');
                // The date comes from the file name and the time from the line, for example
                // "2013-03-29" and "21:52:14" give "2013-03-29 21:52:14".
                lineBuilder.Append(datestr + " " + logTime);
                lineBuilder.Append('\t');
                lineBuilder.Append(clientUsername);
                lineBuilder.Append('\t');
                lineBuilder.Append(networkInfo.IPAddress);
                lineBuilder.Append('\t');
                lineBuilder.Append(networkInfo.MacAddress);
                lineBuilder.Append('\t');
                lineBuilder.Append(text);
                lineBuilder.Append('\t');
                lineBuilder.Append("Data");
                lineBuilder.AppendLine();

                return;
            }

            // DETECTION and IP-BLOCK records share a 17-column layout: host, domain, name, a
            // number, action, an id, a number, time, "TRUE", user, IP, MAC, description, type, a
            // number, "data" and "MBAM".
            if (String.Compare(logType, "DETECTION", true) == 0)
            {
                string title = data[3 + columnOffset];
                string infectionId = data[4 + columnOffset];
                // Only the exact lowercase "none" becomes an empty action. Then "SUCCESS" in any
                // case becomes "QUARANTINE", so "success" turns into "QUARANTINE" while "None" is
                // kept as is.
                string action = data[5 + columnOffset] == "none" ? "" : data[5 + columnOffset];
                if (String.Compare(action, "SUCCESS", true) == 0)
                {
                    action = "QUARANTINE";
                }

                // Detection records go to the threat builder, not the system one.
                StringBuilder lineBuilder = dstThreatLog;

                //for sc comm service
                lineBuilder.Append(ClientHostInfo.GetHostName());
                lineBuilder.Append('\t');
                lineBuilder.Append(ClientHostInfo.GetDomain());
                lineBuilder.Append('\t');
                // The title is the third column and the infection id the sixth.
                lineBuilder.Append(title);
                lineBuilder.Append('\t');
                lineBuilder.Append("2");
                lineBuilder.Append('\t');
                lineBuilder.Append(action);
                lineBuilder.Append('\t');
                lineBuilder.Append(infectionId);
                lineBuilder.Append('\t');
                lineBuilder.Append("1");
                lineBuilder.Append('\t');
                lineBuilder.Append(datestr + " " + logTime);
                lineBuilder.Append('\t');
                lineBuilder.Append("TRUE");
                lineBuilder.Append('\t');
                lineBuilder.Append(clientUsername);
                lineBuilder.Append('\t');
                lineBuilder.Append(networkInfo.IPAddress);
                lineBuilder.Append('\t');
                lineBuilder.Append(networkInfo.MacAddress);
                lineBuilder.Append('\t');
                lineBuilder.Append("No description");
                lineBuilder.Append('\t');
                lineBuilder.Append("DETECTION");
                lineBuilder.Append('\t');
                lineBuilder.Append("2");
                lineBuilder.Append('\t');
                lineBuilder.Append("data");
                lineBuilder.Append('\t');
                lineBuilder.Append("MBAM");
                lineBuilder.AppendLine();
                return;

            }

            // IP-BLOCK lines fill the same 17 columns as DETECTION: the blocked host as the name,
            // "Blocked web site" as the action and the blocked IP as the id.
            if (String.Compare(logType, "IP-BLOCK", true) == 0)
            {
                // The columns are read by index, so a line with too few columns throws and is
                // skipped by the caller.
                string text = data[3 + columnOffset];
                string destUrl = string.Empty;
                // The host is the text between the first two '(', and the IP is the first text in
                // parentheses that holds no other. A field whose pattern does not match stays empty.
                Match match = Regex.Match(text, @"\(([^()]+)\(");

                // BlockedURLByIP message
                // Std:	2013 - 03 - 29 09:52:14	65.55.56.206	IP-BLOCK	BlockedURLByIP(www.msn.com (65.55.56.206))
                // Thunderbird:	2013 - 03 - 29 10:17:27	65.55.56.206	IP-BLOCK	BlockedURLByIP(www.msn.com (65.55.56.206))
                if (match.Success)
                {
                    destUrl = match.Groups[1].Value.Trim();
                }
                
                string destIP = string.Empty;
                match = Regex.Match(text, @"\(([^()]+)\)");
                if (match.Success)
                {
                    destIP = match.Groups[1].Value.Trim();
                }

                string detectProcess = string.Empty;
                // The greedy ".+" reaches the last ')' after "Process:". The example texts above
                // carry no "Process:", so detectProcess stays empty for them.
                match = Regex.Match(text, @"Process:(.+)\)");
                if (match.Success)
                {
                    detectProcess = match.Groups[1].Value.Trim();
                }
                //for sc comm service
                StringBuilder lineBuilder = dstThreatLog;
                // The host and domain come from the local machine, as in the other record types.
                lineBuilder.Append(ClientHostInfo.GetHostName());
                lineBuilder.Append('\t');
                lineBuilder.Append(ClientHostInfo.GetDomain());
                lineBuilder.Append('\t');
                // An empty destUrl or destIP still fills its column, so the column count does not
                // change.
                lineBuilder.Append(destUrl);
                lineBuilder.Append('\t');
                lineBuilder.Append("0");
                lineBuilder.Append('\t');
                lineBuilder.Append("Blocked web site");
                lineBuilder.Append('\t');
                // The sixth column holds the blocked IP in the place that DETECTION uses for the
                // infection id.
                lineBuilder.Append(destIP);
                lineBuilder.Append('\t');
                lineBuilder.Append("0");
                lineBuilder.Append('\t');
                lineBuilder.Append(datestr + " " + logTime);
                lineBuilder.Append('\t');
                lineBuilder.Append("TRUE");
                lineBuilder.Append('\t');
                lineBuilder.Append(clientUsername);
                lineBuilder.Append('\t');
                lineBuilder.Append(networkInfo.IPAddress);
                lineBuilder.Append('\t');
                lineBuilder.Append(networkInfo.MacAddress);
                lineBuilder.Append('\t');
                lineBuilder.Append(text);
                lineBuilder.Append('\t');
                lineBuilder.Append("IPBLOCK");
                lineBuilder.Append('\t');
                lineBuilder.Append("1");
                lineBuilder.Append('\t');
                lineBuilder.Append("data");
                lineBuilder.Append('\t');
                lineBuilder.Append("MBAM");
                lineBuilder.AppendLine();
                return;
            }
        }

        /// <summary>
        /// Reads one scan XML log and writes three outputs: one summary line to dstSysLogFile, one
        /// threat record per detected item to dstThreatLogFile, and one result line to dstScanFile.
        /// Its own try blocks catch parse errors, so the caller still archives the file.
        /// </summary>
        private void ProcessSchedulerLogFile(string filePath, string dstSysLogFile, string dstThreatLogFile, string dstScanFile)
        {
            Logger.Instance.Debug("Process scan log, file: " + filePath);
            string scanResult = string.Empty;
            // The creation time is read outside the try blocks, and it gives the timestamp for
            // every record from this file.
            DateTime logCreationTime = new FileInfo(filePath).CreationTime;
            Logger.Instance.Debug("The scan log time: " + logCreationTime.ToString());
            try
            {
                // XElement.Load throws on a malformed file, and the outer catch logs it, which
                // leaves scanResult empty.
                XElement doc = XElement.Load(filePath);
                if (doc != null)
                {
                    XElement header = doc.Element("header");
                    if (header != null)
                    {
                        XElement summary = header.Element("summary");
                        if (summary != null)
                        {
                            int threatCount = 0;
                            int itemCount = 0;
                            // A missing type element, or a missing count element below, throws
                            // NullReferenceException, which the outer catch logs. scanResult then
                            // stays empty.
                            string scanType = summary.Element("type").Value;
                            if (!string.IsNullOrEmpty(scanType))
                            {
                                // Only the first letter is raised to upper case, for example
                                // "custom" becomes "Custom".
                                scanType = scanType.Substring(0, 1).ToUpper() + scanType.Substring(1);
                            }
                            // Only counts that parse and are above zero add to threatCount. For
                            // example, processes=0, keys=1 and files=2 give 3.
                            if (Int32.TryParse(summary.Element("processes").Value, out itemCount))
                            {
                                if (itemCount > 0)
                                {
                                    threatCount += itemCount;
                                }
                            }
                            if (Int32.TryParse(summary.Element("modules").Value, out itemCount))
                            {
                                if (itemCount > 0)
                                {
                                    threatCount += itemCount;
                                }
                            }
                            if (Int32.TryParse(summary.Element("keys").Value, out itemCount))
                            {
                                if (itemCount > 0)
                                {
                                    threatCount += itemCount;
                                }
                            }
                            if (Int32.TryParse(summary.Element("values").Value, out itemCount))
                            {
                                if (itemCount > 0)
                                {
                                    threatCount += itemCount;
                                }
                            }
                            if (Int32.TryParse(summary.Element("datas").Value, out itemCount))
                            {
                                if (itemCount > 0)
                                {
                                    threatCount += itemCount;
                                }
                            }
                            if (Int32.TryParse(summary.Element("folders").Value, out itemCount))
                            {
                                if (itemCount > 0)
                                {
                                    threatCount += itemCount;
                                }
                            }
                            if (Int32.TryParse(summary.Element("files").Value, out itemCount))
                            {
                                if (itemCount > 0)
                                {
                                    threatCount += itemCount;
                                }
                            }
                            // Any positive total gives "Threat detected". Zero, or counts that do
                            // not parse, give "No threat".
                            if (threatCount > 0)
                            {
                                scanResult = "Threat detected";
                            }
                            else
                            {
                                scanResult = "No threat";
                            }

                            // The user name comes from ClientHostInfo, not from the XML.
                            string clientUsername = ClientHostInfo.GetUserName();
                            // The record carries the file's creation date and time.
                            string logTime = logCreationTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                            // Network and host details are read once and reused for every record
                            // from this file.
                            NetworkInfo networkInfo = ClientHostInfo.GetNetworkInfo();
                            string clientPCName = ClientHostInfo.GetHostName();
                            string domainName = ClientHostInfo.GetDomain();
                            string SenderIP = networkInfo.IPAddress;
                            string senderMac = networkInfo.MacAddress;

                            // The summary line has 12 columns, shaped like a MESSAGE record but
                            // with "source" in the fourth column and "<Type> scan result:
                            // <result>" as the text, for example "Custom scan result: Threat
                            // detected".
                            StringBuilder sb = new StringBuilder();
                            sb.AppendFormat("{0}\t", clientPCName);
                            sb.AppendFormat("{0}\t", domainName);
                            sb.AppendFormat("{0}\t", 0);
                            sb.AppendFormat("{0}\t", "source");
                            sb.AppendFormat("{0}\t", "MESSAGE");
                            sb.AppendFormat("{0}\t", "normal");
                            sb.AppendFormat("{0}\t", logTime);
                            sb.AppendFormat("{0}\t", clientUsername);
                            sb.AppendFormat("{0}\t", SenderIP);
                            sb.AppendFormat("{0}\t", senderMac);
                            sb.AppendFormat("{0} scan result: {1}\t", scanType, scanResult);
                            sb.AppendFormat("{0}", "Data");
                            sb.AppendLine();
                            // The summary is written before the items are read, so it is kept even
                            // if item processing later fails.
                            File.AppendAllText(dstSysLogFile, sb.ToString(), Encoding.UTF8);
                            // Items are read only when the counts show threats, so items present
                            // under a zero total are not sent.
                            if (threatCount > 0)
                            {
                                try
                                {
                                    // items is looked up under the document root, not under
                                    // header.
                                    XElement itemsElement = doc.Element("items");
                                    if (itemsElement != null)
                                    {
                                        sb = new StringBuilder();
                                        // Records are gathered in a fresh builder. An exception
                                        // partway through the loop skips the write below, so none
                                        // of the records gathered so far are sent.
                                        foreach (XElement detection in itemsElement.Elements())
                                        {
                                            // Only a detection with a vendor element produces a
                                            // record. path and action are then required, and a
                                            // missing one throws inside the inner try.
                                            XElement malware = detection.Element("vendor");
                                            XElement path = detection.Element("path");
                                            XElement action = detection.Element("action");
                                            XElement valueName = detection.Element("valuename");
                                            if (malware != null)
                                            {
                                                sb.AppendFormat("{0}\t", clientPCName);
                                                sb.AppendFormat("{0}\t", domainName);
                                                // Without valuename the column is just the path.
                                                // With it, the column is "path|valuename".
                                                if (valueName == null)
                                                {
                                                    sb.AppendFormat("{0}\t", path.Value);
                                                }
                                                else
                                                {
                                                    // The '|' joins the two values in one column, so the
                                                    // record keeps 17 columns.
                                                    sb.AppendFormat("{0}|{1}\t", path.Value, valueName.Value);
                                                }

                                                sb.AppendFormat("{0}\t", 2);
                                                // The same action mapping as ConvertLineToScComm:
                                                // "none" becomes empty, and "SUCCESS" in any case
                                                // becomes "QUARANTINE".
                                                string detectionAction = action.Value == "none" ? "" : action.Value;
                                                if (String.Compare(detectionAction, "SUCCESS", true) == 0)
                                                {
                                                    detectionAction = "QUARANTINE";
                                                }
                                                sb.AppendFormat("{0}\t", detectionAction);
                                                sb.AppendFormat("{0}\t", malware.Value);
                                                sb.AppendFormat("{0}\t", "1");
                                                sb.AppendFormat("{0}\t", logTime);
                                                sb.AppendFormat("{0}\t", "TRUE");
                                                sb.AppendFormat("{0}\t", clientUsername);
                                                sb.AppendFormat("{0}\t", SenderIP);
                                                sb.AppendFormat("{0}\t", senderMac);
                                                sb.AppendFormat("{0}\t", "No description");
                                                sb.AppendFormat("{0}\t", "DETECTION");
                                                sb.AppendFormat("{0}\t", "2");
                                                sb.AppendFormat("{0}\t", "data");
                                                sb.AppendFormat("{0}", "MBAM");
                                                sb.AppendLine();
                                            }
                                        }
                                        // The threat file is created only when at least one item
                                        // had a vendor element.
                                        if (sb.Length > 0)
                                        {
                                            File.AppendAllText(dstThreatLogFile, sb.ToString(), Encoding.UTF8);
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    Logger.Instance.Error("failed to process log file, file: " + filePath);
                                    Logger.Instance.Error(e.ToString());
                                }

                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // After a failure here, scanResult is empty unless the summary was already built;
                // a summary that succeeded keeps its result.
                Logger.Instance.Error("failed to process log file, file: " + filePath);
                Logger.Instance.Error(ex.ToString());
            }

            //create or append scanresult into scan file for sccomm service to send to cc
            try
            {
                // An empty result means the file could not be read far enough to get its summary,
                // so the scan line names the file instead.
                if (scanResult.Length == 0)
                {
                    scanResult = String.Format("Scan result is in invalid format, file: {0}", Path.GetFileName(filePath));
                }
                // Every scan log adds one line, "<result>\t<creation time>". The time is formatted
                // with the current culture's default, unlike the invariant "yyyy-MM-dd HH:mm:ss"
                // used in the records above.
                File.AppendAllText(dstScanFile, String.Format("{0}\t{1}{2}", scanResult, logCreationTime, Environment.NewLine), Encoding.UTF8);
            }
            catch (Exception e)
            {
                Logger.Instance.Error("failed to create scan result file, file: " + filePath);
                Logger.Instance.Error(e.ToString());
            }
        }
        /// <summary>
        /// Get all possible log path of current user and all other user, need to confirm whether it can get exactly.
        /// On windows 7 , windows 8, current user's log file location: C:\Users\CurennUserName\AppData\Roaming
        /// On windows XP, current user's log file location: C:\Documents and Settings\CurrentUserName\Application Data
        /// Because the SccommSvc visit current user's AppData folder will get its own AppData folder, so we need to change current user.
        /// </summary>
        /// <returns></returns>
        private string[] GetAllClientLogDirectory()
        {
            // if the log path have been saved in the memory, and user count have not changed, then return the first save path.
            List<string> allLogDirs = new List<string>();
            // Stays null when the lookup fails, and the profile listing is then skipped.
            string curUserDataPath = null;
            string tempCurDataFolderIdentity = null;
            try
            {
                // get current user App data folder path: Documents and Setting\current user name\Application Data
                // if service is running, then we need to change the identity. 
                using (LogonIdentityScope impersonationContext = new LogonIdentityScope())
                {
                    // The ApplicationData path is read inside a LogonIdentityScope, so it reflects
                    // the identity that the scope sets.
                    curUserDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                }
                // Clearing the stored message lets the next failure be logged again.
                _lastGetCurUserExceptionInfo = null;
            }
            catch (Exception e)
            {
                // A failure is logged only when its message differs from the last one, as in the
                // monitor loop.
                if (_lastGetCurUserExceptionInfo == null || _lastGetCurUserExceptionInfo != e.Message)
                {
                    Logger.Instance.Error(e.ToString());
                    _lastGetCurUserExceptionInfo = e.Message;
                }
            }
            // Stays null when the path lookup or the listing fails, and the cache checks below
            // rely on that.
            string[] allUserOwnDataPath = null;
            // Without the current user's path there is no relative folder to apply to the other
            // profiles.
            if (curUserDataPath != null)
            {
                //just read onece
                try
                {
                    // The OS name is lowercased, and IndexOf > 0 needs "xp" or "2003" after the
                    // first character.
                    string systemVersion = SystemInfo.GetOSName().ToLower();
                    //xp system
                    if (systemVersion.IndexOf("xp") > 0 || systemVersion.IndexOf("2003") > 0)
                    {
                        // On this branch the relative part is just the last folder name, for
                        // example "Application Data". The profiles root is two levels up: from
                        // C:\Documents and Settings\<user>\Application Data it is C:\Documents and
                        // Settings.
                        DirectoryInfo curDataFolderInfo = new DirectoryInfo(curUserDataPath);
                        tempCurDataFolderIdentity = curDataFolderInfo.Name;
                        allUserOwnDataPath = Directory.GetDirectories(curDataFolderInfo.Parent.Parent.FullName);
                    }
                    //win7 or win8
                    else
                    {
                        // On this branch the relative part has two levels.
                        // C:\Users\<user>\AppData\Roaming gives "AppData\Roaming".
                        DirectoryInfo curDataFolderInfo = new DirectoryInfo(curUserDataPath);
                        tempCurDataFolderIdentity = curDataFolderInfo.Name;
                        DirectoryInfo curUserNameFolderInfo = curDataFolderInfo.Parent;
                        // The relative path is built from the two folder names, so every profile
                        // gets the same relative layout.
                        tempCurDataFolderIdentity = curUserNameFolderInfo.Name + "\\" + tempCurDataFolderIdentity;
                        // The parent of AppData is the user folder, and its parent is the profiles
                        // root, C:\Users in the example.
                        allUserOwnDataPath = Directory.GetDirectories(curUserNameFolderInfo.Parent.Parent.FullName);
                    }
                    // Cleared only when the listing succeeds.
                    _lastGetAllUserExceptionInfo = null;
                }
                catch (Exception e)
                {
                    if (_lastGetAllUserExceptionInfo == null || _lastGetAllUserExceptionInfo != e.Message)
                    {
                        Logger.Instance.Error(e.ToString());
                        _lastGetAllUserExceptionInfo = e.Message;
                    }
                }

            }
            //Just read once. If the user count have not changed, return the save path.
            if (AllClientLogPath != null)
            {
                // A successful listing decides whether the cache is reused by comparing folder
                // counts.
                if (allUserOwnDataPath != null)
                {
                    // The cache is checked only by the number of profile folders. A profile that
                    // is replaced by another is not picked up until that count changes.
                    if (AllUserDataPathCount == allUserOwnDataPath.Length)
                    {
                        // The cached list is reused unchanged, including folders that were added
                        // while they did not exist.
                        return AllClientLogPath;
                    }
                }
                //if there are not user folders, and the save path was not empty before, then return the save path
                else if (AllUserDataPathCount == 0)
                {
                    // When the listing failed and the cache was built with no profiles, it is
                    // reused. When the listing failed but the cache had profiles, the list is
                    // rebuilt with only the common folder until a later listing succeeds.
                    return AllClientLogPath;
                }
            }

            // common application data
            string ProfilePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            
            // The common Logs folder is listed only if it exists when the list is built.
            string logDir = Path.Combine(ProfilePath, ClientConsts.DirName, "Logs");
            // Once the list is cached, this folder is not checked again, and PerformMonitor checks
            // existence itself.
            if (Directory.Exists(logDir))
            {
                allLogDirs.Add(logDir);
                Logger.Instance.Debug("Client log path: " + logDir);
            }
            // each other user
            if (allUserOwnDataPath != null && allUserOwnDataPath.Length != 0)
            {
                // The count is stored before the loop, so the next cache check compares against
                // the number of folders listed here.
                int loopCount = allUserOwnDataPath.Length;
                AllUserDataPathCount = loopCount;
                for (int i = 0; i < loopCount; i++)
                {
                    // Each profile folder gets the current user's relative path, for example
                    // C:\Users\<profile> plus "AppData\Roaming".
                    logDir = Path.Combine(allUserOwnDataPath[i], tempCurDataFolderIdentity);
                    // A candidate equal to the common application data path is skipped, because
                    // that folder is already covered above.
                    if (String.Compare(logDir, ProfilePath, true) != 0)
                    {
                        // Each profile's client Logs folder is built the same way as the common
                        // one.
                        logDir = Path.Combine(logDir, ClientConsts.DirName, "Logs");
                        // Listed whether it exists yet or not, so a log folder made later is read.
                        allLogDirs.Add(logDir);
                        Logger.Instance.Debug("Client log path: " + logDir);
                    }
                }
            }
            else
            {
                // A listing that failed or was empty records zero, which lets the next failed
                // listing reuse this list.
                AllUserDataPathCount = 0;
            }
            // The list is stored in a static field, so it is shared by every instance. PerformMonitor
            // skips the profile log folders that do not exist.
            AllClientLogPath = allLogDirs.ToArray();
            // The returned array is the cached instance itself.
            return AllClientLogPath;
        }

        /// <summary>
        /// Client protection log file name is protection-log-2013-03-25-GUID.txt, use GetUnUsedLogFileName to make sure use unique file name.
        /// </summary>
        /// <returns></returns>
        public static string GetUnUsedLogFileName()
        {
            // Builds a protection log path that no file is using yet. The name matches the
            // "protection-log*" pattern that PerformMonitor reads and truncates to a 25-character
            // date name.
            string logFilePath = string.Empty;
            do
            {
                // The date is formatted with en-US and an explicit pattern, and six characters of
                // a new GUID follow it, for example "protection-log-2013-03-25-3f2a9c.txt". The
                // loop repeats until the name is free.
                logFilePath = Path.Combine(ClientProtectionLogDirectory, String.Format(@"protection-log-{0}-{1}.txt",
                    DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.GetCultureInfo("en-US")), Guid.NewGuid().ToString().Substring(0, 6)));
            } while (File.Exists(logFilePath));

            // Only the path is returned. The file is created later by whoever writes it, so
            // another writer could still take the name in between.
            return logFilePath;
        }
    }
}
