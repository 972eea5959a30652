/*
 * Sets up everything the agent tests run against, under one temporary root: a data folder for the
 * management server, an install folder for the core client, and a working folder for the agent.
 * The constructor clears the agent's and the core client's saved state, points SCComm.exe.config
 * at the test port, installs the core client and starts the server, then polls the server's
 * service page until it answers. Tests start and stop the agent, feed the server through
 * WriteServerFile, and read the server's and core client's call logs through ReadShared. Dispose
 * undoes the setup in reverse order. Only one agent process is held at a time, in _agent.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using DALRITRO.Client.SCComm;
using Microsoft.Win32;

namespace Tests
{
    /// <summary>
    /// Runs the programs as a person does: the core client stand-in installed, the
    /// management-server stand-in on a test port, and the agent with -console in a working folder
    /// that holds a folder named C:\.
    /// </summary>
    public sealed class AgentFixture : IDisposable
    {
        public const int Port = 18731;
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The GUID suffix gives every fixture its own root, and Dispose deletes the whole root.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "sccomm-tests-" + Guid.NewGuid().ToString("N"));
        private readonly Process _server;
        /// <summary>
        /// Set by StartAgent and cleared by StopAgent; null means no agent is held.
        /// </summary>
        private Process _agent;
        /// <summary>
        /// Output lines arrive on callback threads, so each append takes a lock on this builder.
        /// </summary>
        private readonly StringBuilder _agentOutput = new StringBuilder();

        /// <summary>
        /// libc's mkdir takes the path exactly as given, so a name such as C:\ becomes a single
        /// folder on this Unix host.
        /// </summary>
        [DllImport("libc")]
        private static extern int mkdir(string path, int mode);

        [DllImport("libc")]
        private static extern int utime(string path, long[] times);

        /// <summary>
        /// Makes a folder in the stand-in of the system drive (the folder named C:\ of the
        /// working folder), last written daysOld days ago.
        /// </summary>
        public string MakeSystemDriveFolder(string name, int daysOld)
        {
            // On Unix a backslash is not a separator, so this gives RunDir/C:\/name, for example
            // RunDir/C:\/scclient_install_1. That matches the "C:\\/scclient_install_1" the agent
            // later logs.
            string path = Path.Combine(RunDir, "C:\\") + "/" + name;
            // Convert.ToInt32 with base 8 reads "755" as octal, which is 493, the rwxr-xr-x mode.
            mkdir(path, Convert.ToInt32("755", 8));
            // With daysOld 2 this is the Unix time two days before now; it is used for both the
            // access time and the modification time.
            long time = DateTimeOffset.Now.AddDays(-daysOld).ToUnixTimeSeconds();
            utime(path, new[] { time, time });
            return path;
        }

        [DllImport("libc")]
        private static extern int access(string path, int mode);

        /// <summary>
        /// access with mode 0 returns 0 when the path exists. It is used for names that hold a
        /// backslash.
        /// </summary>
        public static bool Exists(string path) => access(path, 0) == 0;

        public AgentFixture()
        {
            Data = Path.Combine(_root, "server");
            Install = Path.Combine(_root, "coreclient");
            RunDir = Path.Combine(_root, "run");
            Directory.CreateDirectory(RunDir);
            // The agent runs with RunDir as its working folder, and this folder named C:\ is where
            // its system-drive paths land.
            mkdir(Path.Combine(RunDir, "C:\\"), Convert.ToInt32("755", 8));

            // The agent's and the core client's state of an earlier run.
            foreach (string folder in new[] { SccommConsts.SccommRootDir, ClientConsts.ClientCommonDataPath, ClientLogMonitor.ClientProtectionLogDirectory })
            {
                // Removing these folders makes the agent register anew and find no earlier policy
                // or logs.
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }

            string config = Path.Combine(Bin, "SCComm.exe.config");
            // Rewrites the config in place. Once the port has been replaced, ":8731/" no longer
            // occurs, so later runs leave the file unchanged.
            File.WriteAllText(config, File.ReadAllText(config).Replace(":8731/", ":" + Port + "/"));
            // The install must finish before the server starts.
            Run("CoreClient.exe", string.Format("install \"{0}\" 2026.01.01.01", Install)).WaitForExit();
            _server = Run("ManagementServer.exe", string.Format("\"{0}\" http://127.0.0.1:{1}/ http://localhost:{1}/", Data, Port));
            // Polls every 250 ms for up to 60 s; a WebException means the server is not listening
            // yet.
            WaitFor(() =>
            {
                try
                {
                    return new WebClient().DownloadString(string.Format("http://127.0.0.1:{0}/SCClientService.asmx", Port)).Length > 0;
                }
                catch (WebException)
                {
                    return false;
                }
            }, "the management-server stand-in to listen");
        }

        public string Data { get; }

        public string Install { get; }

        public string RunDir { get; }

        /// <summary>
        /// Both logs are read afresh on every access.
        /// </summary>
        public string Calls => ReadShared(Path.Combine(Data, "calls.log"));

        public string CoreClientCalls => ReadShared(Path.Combine(Install, "calls.txt"));

        public string AgentOutput => _agentOutput.ToString();

        /// <summary>
        /// The file is opened with ReadWrite and Delete sharing, so it can be read while another
        /// process still has it open. A missing file reads as an empty string.
        /// </summary>
        public static string ReadShared(string path)
        {
            if (!File.Exists(path))
            {
                return string.Empty;
            }
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
            {
                return reader.ReadToEnd();
            }
        }

        public Process Run(string program, string arguments, string workingDirectory = null, bool interactive = false)
        {
            // Every program runs under mono from Bin. Only interactive runs redirect input and
            // output, and only their output goes into _agentOutput.
            var startInfo = new ProcessStartInfo("mono", string.Format("\"{0}\" {1}", Path.Combine(Bin, program), arguments))
            {
                UseShellExecute = false,
                WorkingDirectory = workingDirectory ?? Bin,
                RedirectStandardInput = interactive,
                RedirectStandardOutput = interactive
            };
            // MONO_IOMAP=all makes mono map Windows-style paths, with backslashes and any letter
            // case, onto the Unix file system.
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            var process = Process.Start(startInfo);
            if (interactive)
            {
                // At the end of the stream e.Data is null, which appends an empty line.
                process.OutputDataReceived += (sender, e) => { lock (_agentOutput) { _agentOutput.AppendLine(e.Data); } };
                process.BeginOutputReadLine();
            }
            return process;
        }

        public void StartAgent()
        {
            _agent = Run("SCComm.exe", "-console", RunDir, true);
        }

        /// <summary>
        /// Presses ENTER and waits for the agent to end.
        /// </summary>
        public void StopAgent()
        {
            if (_agent != null && !_agent.HasExited)
            {
                // The console agent ends on ENTER. The wait lasts at most 120 s, and _agent is
                // cleared whether or not the agent exited.
                _agent.StandardInput.WriteLine();
                _agent.WaitForExit(120000);
            }
            _agent = null;
        }

        public void WriteServerFile(string name, string content)
        {
            string path = Path.Combine(Data, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The content is written beside the target first and then copied over it, so the
            // target is replaced by a finished file.
            File.WriteAllText(path + ".tmp", content);
            File.Copy(path + ".tmp", path, true);
            File.Delete(path + ".tmp");
        }

        /// <summary>
        /// The condition is checked before the first sleep, so one that is already true returns at
        /// once. After the deadline the next failing check throws TimeoutException.
        /// </summary>
        public static void WaitFor(Func<bool> condition, string what, int seconds = 60)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    throw new TimeoutException("Timed out waiting for " + what);
                }
                Thread.Sleep(250);
            }
        }

        public void Dispose()
        {
            // The agent is stopped first, while the server is still running to receive its last
            // status.
            StopAgent();
            _server.Kill();
            Run("CoreClient.exe", "uninstall").WaitForExit();
            SC.Common.Utility.DeleteDirectoryWithNoException(_root, true, true);
        }
    }
}
