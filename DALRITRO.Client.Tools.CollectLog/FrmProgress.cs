/*
 * Shows a small progress dialog while a worker thread gathers diagnostics into one zip archive in
 * a user-chosen folder. On load it checks that folder exists and starts CollectClientLog on a new
 * thread. That method copies text logs, configuration and log folders, a registry export, optional
 * minidumps and anti-exploit files into a randomly named temp folder. It then zips that folder in
 * the system temp path and moves the archive to the destination. UpdateProcess and UpdateInfo
 * marshal progress to the UI thread. Cancel aborts the worker, and a finally block removes the
 * temp folder and any temp archive.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Ionic.Zip;
using System.Diagnostics;
using DALRITRO.Common;


namespace DALRITRO.Client.Tools.CollectLog
{
    public class FrmProgress : Form
    {
        private const string configFileName     = "Configuration";
        private const string coreClientLog      = "Logs";
        private const string clientRegFileName  = "client.reg";
        /// <summary>
        /// Base name for dumps; its extension is replaced per process, so it never appears as is.
        /// </summary>
        private const string dumpFileName       = "mbam.dmp";
        private const string mbaeDirName        = "MBAEFiles";

        // Anti-exploit files
        private const string MBAELogs            = "MBAELogs";
        private const string MBAESystemLogName   = "mbae-service.log";
        private const string MBAESecurityLogName = "mbae-alert.log";
        private const string MBAEUninstallLogName = "mbae-uninstall.log";
        
        /// <summary>
        /// Archive file name, used both for the temp zip in the system temp path and for the final
        /// file in zipFilePath.
        /// </summary>
        private string clientLogName = string.Empty;
        bool isCollectDump = false;

        string zipFilePath = string.Empty;
        /// <summary>
        /// Set by CollectClientLog and read again in its finally block, so cleanup can find the
        /// folder after an abort or failure.
        /// </summary>
        string tempDir = string.Empty;
        Thread thread;

        /// <summary>
        /// path is the destination folder, checked in FrmProgress_Load before any work starts;
        /// InitializeComponent must run first so the controls exist when the worker reports
        /// progress.
        /// </summary>
        public FrmProgress(string path, bool isCollectDumpFile, string clientLog)
        {
            InitializeComponent();
            zipFilePath = path;
            isCollectDump = isCollectDumpFile;
            clientLogName = clientLog;
        }

        /// <summary>
        /// update progress
        /// </summary>
        /// <param name="pos">[0.0, 1.0]</param>
        public void UpdateProcess(double pos)
        {
            // Scales and clamps before marshalling, e.g. 0.37 gives 37 and 1.2 gives 100, so the
            // ProgressBar never gets a value outside its range.
            int value = (int)(pos * 100);
            if (value > 100) value = 100;
            if (value < 0) value = 0;
            // Calls from the worker thread re-enter this method on the UI thread through a
            // blocking Invoke, where the else branch sets the bar.
            if (progressBar.InvokeRequired)
            {
                SetValueCallback setPos = new SetValueCallback(UpdateProcess);             
                this.Invoke(setPos, new object[] { pos });               
            }
            else
            {
                progressBar.Value = value;
            }
        }

        /// <summary>
        /// Same marshalling pattern as UpdateProcess, testing progressBar.InvokeRequired for the
        /// label update.
        /// </summary>
        public void UpdateInfo(string infoMessage)
        {
            if (progressBar.InvokeRequired)
            {
                SetTitleCallback setTitle = new SetTitleCallback(UpdateInfo);
                this.Invoke(setTitle, new object[] { infoMessage });
            }
            else
            {
                lblInfo.Text = infoMessage;
            }
        }

        internal void CollectClientLog()
        {
            // Cancel aborts this thread. ThreadAbortException is caught separately so no warning
            // box appears, and the runtime raises it again at the end of that catch, so the thread
            // still ends. The temp folder and a partial archive are removed however the work ends.
            try
            {
                long copiedLength = 0;
                long clientLogLength = 0;
                string clientTempSavePath = string.Empty;

                string tempPath = Path.GetTempPath();
                string destFilePath = Path.Combine(zipFilePath, clientLogName);
                //Create Temp Dir
                do
                {
                    // Tries names such as ccltmp42 until one is free, so the folder is always new
                    // and can be deleted whole afterwards.
                    string tempDirName = "ccltmp" + new Random().Next(1, 9999);
                    tempDir = Path.Combine(tempPath, tempDirName);
                } while (Directory.Exists(tempDir));
                Directory.CreateDirectory(tempDir);
                // Only a path at this point; the folder is created further down, and only when
                // text logs exist.
                clientTempSavePath = Path.Combine(tempDir, "sccomm");

                if (isCollectDump)
                {
                    UpdateInfo(GlobalStrings.CreateDumpFile_Message); 
                    string dumpDestFilePath = Path.Combine(tempDir, dumpFileName);
                    // Every running process with this name gets its own dump; with none, the loop
                    // does nothing.
                    Process[] pp = Process.GetProcessesByName("mbam");
                    UpdateProcess(0.1);
                    foreach (Process p in pp)
                    {
                        // One file per process, e.g. mbam.1234.dmp.
                        DALRITRO.Common.Utility.CreateMiniDump(p, Path.ChangeExtension(dumpDestFilePath, p.Id + ".dmp"));
                    }


                    UpdateProcess(0.99);
                }
                UpdateInfo(GlobalStrings.MoveClientInformationLogs_Message);
                UpdateProcess(0.1);
                
                string clientLogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "sccomm\\Logs");
                DirectoryInfo di = new DirectoryInfo(clientLogPath);
                // A missing log folder yields an empty array, so both loops below skip it.
                FileInfo[] fileInfos = di.Exists ? di.GetFiles("*.txt") : new FileInfo[0];
                for (int i = 0; i < fileInfos.Length; i++)
                {
                    // Lengths are summed before copying so progress can be shown as a share of the
                    // total.
                    clientLogLength += DALRITRO.Common.Utility.GetFileLength(Path.Combine(clientLogPath, fileInfos[i].Name));
                }
                // The "sccomm" subfolder is created when there are .txt logs, empty ones too.
                if (fileInfos.Length > 0)
                {
                    if (!Directory.Exists(clientTempSavePath))
                        Directory.CreateDirectory(clientTempSavePath);
                }

                string mbamRootPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Draberia\\Draberia' Anti-Malware");
                string files = Path.Combine(mbamRootPath, configFileName);
                string logs  = Path.Combine(mbamRootPath, coreClientLog);
                long filesLength = DALRITRO.Common.Utility.GetDirectoryLength(files);
                long logsLength  = DALRITRO.Common.Utility.GetDirectoryLength(logs);
                // A fixed 2048 counts for the registry export in the total.
                long regLength   = 2048;
                // Always at least 2048, so the progress divisions never divide by zero. Example:
                // 1000 bytes of logs, 3000 of configuration and 4000 of logs give 10048; after the
                // text logs the bar shows 0.1 + 0.8 × 1000 / 10048 ≈ 0.18.
                long totalLength = clientLogLength + filesLength + logsLength + regLength;  // Client logs + Client files + Client Logs + Reg
               
                // Begin to copy client logs
                if (fileInfos != null && fileInfos.Length > 0)
                {
                    for (int i = 0; i < fileInfos.Length; i++)
                    {
                        if (File.Exists(Path.Combine(clientLogPath, fileInfos[i].Name)))
                        {
                            CopyFile(Path.Combine(clientLogPath, fileInfos[i].Name), clientTempSavePath, fileInfos[i].Name);
                            copiedLength += DALRITRO.Common.Utility.GetFileLength(Path.Combine(clientLogPath, fileInfos[i].Name));
                            this.UpdateProcess(0.1 + 0.8 * copiedLength / totalLength);
                        }
                    }
                }

                // Begin to copy client files
                if (Directory.Exists(files))
                {
                    string mbamTempSavePath = Path.Combine(tempDir, "MBAMFiles");
                    if (!Directory.Exists(mbamTempSavePath))
                    {
                        System.IO.Directory.CreateDirectory(mbamTempSavePath);
                    }
                    Utility.CopyDirectory(files, mbamTempSavePath);
                }

                // The folder's length is added even when it was absent, so the bar keeps moving
                // through each source.
                copiedLength += filesLength;
                this.UpdateProcess(0.1 + 0.8 * copiedLength / totalLength);

                if (Directory.Exists(logs))
                {
                    string mbamTempSavePath = Path.Combine(tempDir, "MBAMLogs");
                    
                    if (!Directory.Exists(mbamTempSavePath))
                    {
                        System.IO.Directory.CreateDirectory(mbamTempSavePath);
                    }
                    Utility.CopyDirectory(logs, mbamTempSavePath);
                }

                copiedLength += logsLength;                
                this.UpdateProcess(0.1 + 0.8 * copiedLength / totalLength);

                //Export registry
                Utility.ExportReg(Path.Combine(tempDir, clientRegFileName), "HKEY_LOCAL_MACHINE\\SOFTWARE\\Draberia' Anti-Malware");
                this.UpdateProcess(0.99);


                // collect the anti-exploit log
                UpdateInfo(GlobalStrings.MoveMBAELogs);
                // The anti-exploit phase restarts the bar at 0.1.
                UpdateProcess(0.1);
                string mbaeRootPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Draberia\\Draberia Anti-Exploit");
                // Files are copied from this folder, while the service and alert logs come from
                // mbaeRootPath.
                string mbaeRuntimePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Draberia Anti-Exploit");
                string mbaeSaveFilesPath = Path.Combine(tempDir, mbaeDirName);
                string mbaeSystemLogPath = Path.Combine(mbaeRootPath, MBAESystemLogName);
                string mbaeSecurityLogPath = Path.Combine(mbaeRootPath, MBAESecurityLogName);
                string mbaeClientLogPath = Path.Combine(mbaeRootPath, coreClientLog);
                string mbaeLogSavePath = Path.Combine(tempDir, MBAELogs);
                // Both save folders are created up front, whether or not any anti-exploit files
                // are found.
                if (!Directory.Exists(mbaeSaveFilesPath))
                {
                    System.IO.Directory.CreateDirectory(mbaeSaveFilesPath);
                }
                if (!Directory.Exists(mbaeLogSavePath))
                {
                    System.IO.Directory.CreateDirectory(mbaeLogSavePath);
                }
                if (File.Exists(mbaeSystemLogPath))
                {
                    File.Copy(mbaeSystemLogPath, Path.Combine(mbaeLogSavePath, MBAESystemLogName), true);
                }
                if (File.Exists(mbaeSecurityLogPath))
                {
                    File.Copy(mbaeSecurityLogPath, Path.Combine(mbaeLogSavePath, MBAESecurityLogName), true);
                }

                // grab the uninstall log
                string mbaePath = GetMBAEPath();
                if (!string.IsNullOrEmpty(mbaePath))
                {
                    string mbaeUninstallLog = Path.Combine(mbaePath, MBAEUninstallLogName);
                    if (File.Exists(mbaeUninstallLog))
                    {
                        File.Copy(mbaeUninstallLog, Path.Combine(mbaeLogSavePath, MBAEUninstallLogName), true);
                    }
                }
                
                // Begin to copy Anti-Exploit files

                string mbaeSourceDir = mbaeRuntimePath;
                if (Directory.Exists(mbaeSourceDir))
                {
                    ArrayList fileName = collectMbaeFileName(mbaeSourceDir);

                    for (int i = 0; i < fileName.Count; i++)
                    {
                        string filePath = Path.Combine(mbaeSourceDir, fileName[i].ToString());
                        if (File.Exists(filePath))
                        {
                            CopyFile(filePath, mbaeSaveFilesPath, fileName[i].ToString());
                            // copiedLength keeps growing past the client-only totalLength, so the
                            // computed value can pass 1.0; UpdateProcess clamps it to 100.
                            copiedLength += DALRITRO.Common.Utility.GetFileLength(Path.Combine(mbaeSourceDir, fileName[i].ToString()));
                            this.UpdateProcess(0.1 + 0.8 * copiedLength / totalLength);
                        }
                        if (Directory.Exists(filePath))
                        {
                            DALRITRO.Common.Utility.CopyDirectory(filePath, string.Format("{0}\\{1}", mbaeSaveFilesPath, fileName[i].ToString()));
                            this.UpdateProcess(0.1 + 0.8 * copiedLength / totalLength);
                        }
                    }
                }

                UpdateProcess(0.2);

                DALRITRO.Common.Utility.CopyDirectory(mbaeClientLogPath, mbaeLogSavePath);
                UpdateProcess(0.9);

                // File.Move below throws when its target exists, so an earlier archive of the same
                // name is removed first.
                if (File.Exists(destFilePath))
                {
                    File.Delete(destFilePath);
                }
                UpdateInfo(GlobalStrings.CompressingClientInformationLogs_Message);

                // The archive is written outside tempDir, the folder being zipped, and moved only
                // after Save succeeds.
                string tempZipFilePath = Path.Combine(tempPath, clientLogName);
                
                // Create an empty zip file; saving replaces an archive of that name left by an earlier run.
                using (ZipFile zip = new ZipFile())
                {
                    //Add Directory to zip 
                    zip.AddDirectory(tempDir);

                    // and save it.
                    zip.SaveProgress += ZipFileSaveProgress;
                    // Save raises SaveProgress, which ZipFileSaveProgress maps onto the bar.
                    zip.Save(tempZipFilePath);
                }

                File.Move(tempZipFilePath, destFilePath);
                //Delete Temp Dir
                if (Directory.Exists(clientTempSavePath))
                    Directory.Delete(clientTempSavePath, true);
                if (Directory.Exists(tempDir))
                    Directory.Delete(tempDir, true);

                if (File.Exists(tempZipFilePath))
                    File.Delete(tempZipFilePath);
                UpdateProcess(1);

                // Reports success only after the archive is in place and the temp data is gone.
                DialogResult = DialogResult.OK;
            }
            catch (ThreadAbortException) { } // don't caught it            
            catch (Exception ex)
            {
                // MessageBox is shown on the UI thread through Invoke, owned by this form.
                Invoke(new Action(() => MessageBox.Show(this, ex.Message, "Draberia' Managed Client", MessageBoxButtons.OK, MessageBoxIcon.Warning)));
                DialogResult = DialogResult.Cancel;
            }
            finally
            {
                if (Directory.Exists(tempDir))
                    Directory.Delete(tempDir, true);
                // Recomputes the temp zip path, since the tempZipFilePath local is out of scope
                // here.
                if (File.Exists(Path.Combine(Path.GetTempPath(), clientLogName)))
                    File.Delete(Path.Combine(Path.GetTempPath(), clientLogName));
            }
        }

        /// <summary>
        /// Maps zip events onto the bar: start gives 0.1, each entry before writing gives 0.1 + 0.8
        /// × saved / total (5 of 20 gives 0.3), and after each entry it shows 0.92.
        /// </summary>
        void ZipFileSaveProgress(object sender, SaveProgressEventArgs e)
        {
            if (e.EventType == ZipProgressEventType.Saving_Started)
            {
                UpdateProcess(0.1);
            }
            else if (e.EventType == ZipProgressEventType.Saving_BeforeWriteEntry)
            {
                UpdateProcess(0.1 + 0.8 * ((double)e.EntriesSaved / e.EntriesTotal));
            }
            else if (e.EventType == ZipProgressEventType.Saving_AfterWriteEntry)
            {
                UpdateProcess(0.92);
            }
        }

        /// <summary>
        /// Overwrites an existing target, and does nothing when the source is missing.
        /// </summary>
        void CopyFile(string filePath, string fileDir, string fileName)
        {
            if (File.Exists(filePath))
            {
                string destFilePath = Path.Combine(fileDir, fileName);
                File.Copy(filePath, destFilePath, true);
            }
        }

        /// <summary>
        /// Reads the "path" value, from the Wow6432Node key unless Utility.Is32OS says the OS is
        /// 32-bit. Registry.GetValue returns null for a missing key and the given empty default for
        /// a missing value, so the result is empty when not found.
        /// </summary>
        private string GetMBAEPath()
        {
            string ret = string.Empty;
            object mbaepathobj = Registry.GetValue((DALRITRO.Common.Utility.Is32OS() ? 
                "HKEY_LOCAL_MACHINE\\SOFTWARE\\Draberia Anti-Exploit" :
                "HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Draberia Anti-Exploit"),
                "path", string.Empty);
            if (mbaepathobj != null)
            {
                ret = mbaepathobj.ToString();
            }
            return ret;
        }
        /// <summary>
        /// Abort raises ThreadAbortException in CollectClientLog, whose finally block removes the
        /// temp data.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            lblInfo.Text = "Cancelling, please wait...";
            thread.Abort();
            DialogResult = DialogResult.Cancel;
        }

        /// <summary>
        /// Delegate types passed to Invoke by UpdateProcess and UpdateInfo.
        /// </summary>
        private delegate void SetValueCallback(double value);
        private delegate void SetTitleCallback(string value);


        /// <summary>
        /// Without an existing destination folder the dialog cancels and no worker thread is
        /// started.
        /// </summary>
        private void FrmProgress_Load(object sender, EventArgs e)
        {
            if (!Directory.Exists(zipFilePath))
            {
                MessageBox.Show(this, GlobalStrings.CouldNotFindPath_Message, "Draberia' Managed Client", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                DialogResult = DialogResult.Cancel;
                return;
            }

            thread = new Thread(new ThreadStart(CollectClientLog));
            thread.Start();
        }
        
        /// <summary>
        /// Returns the top-level names of files first, then folders, skipping any named Quarantine
        /// in any letter case.
        /// </summary>
        private ArrayList collectMbaeFileName(string mbaePath)
        {
            ArrayList fileName = new ArrayList();
            DirectoryInfo DI = new DirectoryInfo(mbaePath);
            FileInfo[] files = DI.GetFiles();
            DirectoryInfo[] sysDirs = DI.GetDirectories();
            foreach (FileInfo info in files)
            {
                //Ignore protected files.
                if (string.Compare(info.Name.ToString(), "Quarantine", true) == 0)
                { continue; }

                fileName.Add(info.Name);
            }
            foreach (DirectoryInfo info in sysDirs)
            {
                //Ignore protected directories.
                if (string.Compare(info.Name.ToString(), "Quarantine", true) == 0)
                { continue; }

                fileName.Add(info.Name);
            }
            return fileName;
        }

        #region Windows Form Designer generated code

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components;

        private System.Windows.Forms.ProgressBar progressBar;
        private System.Windows.Forms.Label lblInfo;
        private System.Windows.Forms.Button btnCancel;

        private void InitializeComponent()
        {
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.lblInfo = new System.Windows.Forms.Label();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // progressBar
            // 
            this.progressBar.Location = new System.Drawing.Point(12, 73);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(351, 23);
            this.progressBar.TabIndex = 4;
            // 
            // lblInfo
            // 
            this.lblInfo.AutoSize = true;
            this.lblInfo.Location = new System.Drawing.Point(12, 30);
            this.lblInfo.Name = "lblInfo";
            this.lblInfo.Size = new System.Drawing.Size(208, 13);
            this.lblInfo.TabIndex = 5;
            this.lblInfo.Text = "Compressing client information and logs...";
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(378, 73);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(85, 25);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // FrmProgress
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(475, 130);
            this.ControlBox = false;
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.lblInfo);
            this.Controls.Add(this.btnCancel);
            this.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "FrmProgress";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Please Wait...";
            this.Load += new System.EventHandler(this.FrmProgress_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
