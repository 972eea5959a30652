// Stand-in for the protection products' programs (the core client's API, scanner and GUI
// programs and the anti-exploit's service and CLI), which are host programs not rebuilt here.
// One program, installed under each name the agent starts: every call appends its program name
// and arguments to calls.txt beside it; the list calls (/shield-list FILE, /excl-list FILE) are
// answered from what earlier add and delete calls left; /scan writes a scan report with no
// threats where the agent reads them after a few seconds; /update records the signature version the agent left in
// version.check as the installed one. Every call exits 0.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.Win32;

namespace CoreClient
{
    public static class Program
    {
        private static readonly string Folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        private static readonly string[] ProgramNames = { "mbam.exe", "mbamgui.exe", "mbamapi.exe", "mbae.exe", "mbae-cli.exe" };

        public static int Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "install")
            {
                Installer.Install(args.Length > 1 ? args[1] : "/opt/coreclient", args.Length > 2 ? args[2] : "2026.01.01.01");
                return 0;
            }
            if (args.Length > 0 && args[0] == "uninstall")
            {
                Installer.Uninstall();
                return 0;
            }

            string name = Path.GetFileName(Assembly.GetExecutingAssembly().Location);
            RecordCall(name + " " + string.Join(" ", args.Select(a => a.Contains(' ') ? "\"" + a + "\"" : a)));
            Dictionary<string, string> settings = File.ReadAllLines(Path.Combine(Folder, "settings.txt")).Select(l => l.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p[1]);

            switch (args.FirstOrDefault())
            {
                case "/shield-list":
                    File.WriteAllLines(args[1], ReadState("shields.txt"), Encoding.Unicode);
                    break;
                case "/shield-add":
                    // -e "program" -n nickname -d "display name" -p profile
                    Func<string, string> option = key => args[Array.IndexOf(args, key) + 1];
                    WriteState("shields.txt", ReadState("shields.txt").Concat(new[] { string.Join(";", option("-e"), option("-n"), option("-d"), option("-p"), "1") }));
                    break;
                case "/shield-del":
                    WriteState("shields.txt", ReadState("shields.txt").Where(line => line.Split(';')[1] != args[1]));
                    break;
                case "/excl-list":
                    File.WriteAllLines(args[1], ReadState("exclusions.txt"), Encoding.Unicode);
                    break;
                case "/excl-add":
                    WriteState("exclusions.txt", ReadState("exclusions.txt").Concat(new[] { string.Join(" ", args.Skip(1)) }));
                    break;
                case "/excl-del":
                    WriteState("exclusions.txt", ReadState("exclusions.txt").Where(line => line != string.Join(" ", args.Skip(1))));
                    break;
                case "/scan":
                    // A scan takes a while.
                    System.Threading.Thread.Sleep(3000);
                    WriteScanReport(settings["reports"], args.Length > 1 ? args[1].TrimStart('-') : "quick");
                    break;
                case "/update":
                    string versionFile = Path.Combine(settings["data"], "version.check");
                    if (File.Exists(versionFile))
                    {
                        // No signature files are fetched or checked here: the text of
                        // version.check goes into the registry as it stands, unlike a real update,
                        // which downloads the database. A missing file leaves the recorded version
                        // unchanged.
                        Registry.SetValue(settings["registry"], "dbversion", File.ReadAllText(versionFile).Trim());
                        Registry.SetValue(settings["registry"], "dbdate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    }
                    break;
            }
            return 0;
        }

        /// <summary>
        /// Appends the call to calls.txt; the agent starts several calls at once, so a lock file
        /// keeps their lines whole.
        /// </summary>
        private static void RecordCall(string line)
        {
            string lockFile = Path.Combine(Folder, "calls.lock");
            while (true)
            {
                try
                {
                    using (new FileStream(lockFile, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
                    {
                        File.AppendAllText(Path.Combine(Folder, "calls.txt"), line + Environment.NewLine);
                        return;
                    }
                }
                catch (IOException)
                {
                    System.Threading.Thread.Sleep(10);
                }
            }
        }

        private static IEnumerable<string> ReadState(string name)
        {
            string path = Path.Combine(Folder, name);
            return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
        }

        private static void WriteState(string name, IEnumerable<string> lines)
        {
            File.WriteAllLines(Path.Combine(Folder, name), lines.ToArray());
        }

        private static void WriteScanReport(string folder, string type)
        {
            string[] counts = { "processes", "modules", "keys", "values", "datas", "folders", "files" };
            string report = string.Format("<?xml version=\"1.0\" encoding=\"utf-8\"?><mbam-log><header><date>{0:yyyy-MM-dd HH:mm:ss}</date><summary><type>{1}</type>{2}</summary></header><items /></mbam-log>",
                DateTime.Now, type, string.Concat(counts.Select(c => string.Format("<{0}>0</{0}>", c))));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, string.Format("mbam-log-{0:yyyy-MM-dd (HH-mm-ss)}.xml", DateTime.Now)), report);
        }

        /// <summary>
        /// Installs the stand-in where the agent looks, using the agent's own constants.
        /// </summary>
        private static class Installer
        {
            public static void Install(string installFolder, string databaseVersion)
            {
                string version = FileVersion();
                Directory.CreateDirectory(installFolder);
                foreach (string name in ProgramNames)
                {
                    File.Copy(Assembly.GetExecutingAssembly().Location, Path.Combine(installFolder, name), true);
                }

                string registryKey = DALRITRO.Client.SCComm.ClientConsts.ClientHLMKey;
                Registry.SetValue(registryKey, "InstallPath", installFolder);
                Registry.SetValue(registryKey, "programversion", version);
                Registry.SetValue(registryKey, "dbversion", "v" + databaseVersion);
                Registry.SetValue(registryKey, "dbdate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                Registry.SetValue(registryKey, "startwithwindows", 1, RegistryValueKind.DWord);
                Registry.SetValue(DALRITRO.Client.SCComm.MBAEPathConsts.MBAEHLMKey, "path", installFolder);

                string data = DALRITRO.Client.SCComm.ClientConsts.ClientCommonDataPath;
                Directory.CreateDirectory(Path.Combine(data, "Configuration"));
                Directory.CreateDirectory(Path.Combine(data, "Logs"));
                Directory.CreateDirectory(DALRITRO.Client.SCComm.ClientLogMonitor.MBAELogDirectory);
                File.WriteAllLines(Path.Combine(installFolder, "settings.txt"), new[]
                {
                    "registry=" + registryKey,
                    "data=" + data,
                    "reports=" + DALRITRO.Client.SCComm.ClientLogMonitor.ClientProtectionLogDirectory
                });
                Console.WriteLine("Installed version {0} in {1}", version, installFolder);
            }

            public static void Uninstall()
            {
                foreach (string key in new[] { DALRITRO.Client.SCComm.ClientConsts.ClientHLMKey, DALRITRO.Client.SCComm.MBAEPathConsts.MBAEHLMKey })
                {
                    Registry.LocalMachine.DeleteSubKeyTree(key.Substring(key.IndexOf('\\') + 1), false);
                }
            }

            private static string FileVersion()
            {
                return System.Diagnostics.FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;
            }
        }
    }
}
