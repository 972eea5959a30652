/*
 * Runs the log collector in two ways: through its progress form in this process, and as a separate
 * program started through the fixture. The first test plants a file for each source and checks
 * which folder of the zip it lands in, that the registry key is exported as UTF-16 .reg text, and
 * that no ccltmp folder is left in the temp folder. The second runs the collector with no agent
 * log folder, and then with an empty log and an older logs.zip in the temp folder, expecting exit
 * code 0 each time. The class is in the "Agent" collection, so it never runs alongside the agent
 * tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DALRITRO.Client.SCComm;
using DALRITRO.Client.Tools.CollectLog;
using Ionic.Zip;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    [Collection("Agent")]
    public class CollectLogTests
    {
        private static readonly string CommonData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        private readonly AgentFixture _fixture;

        public CollectLogTests(AgentFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void CollectsLogsSettingsAndRegistryIntoTheArchive()
        {
            string output = Path.Combine(Path.GetTempPath(), "collectlog-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(output);
            string coreClient = Path.Combine(CommonData, "Draberia", "Draberia' Anti-Malware");
            string exploit = Path.Combine(CommonData, "Draberia", "Draberia Anti-Exploit");
            // Each folder the collector reads from is created first, in case it is missing.
            foreach (string folder in new[] { Path.Combine(CommonData, "sccomm", "Logs"), Path.Combine(coreClient, "Configuration"), ClientLogMonitor.ClientProtectionLogDirectory, ClientLogMonitor.ArchivedMBAELogDirectory, exploit })
            {
                Directory.CreateDirectory(folder);
            }
            File.WriteAllText(Path.Combine(CommonData, "sccomm", "Logs", "collect-test.txt"), "agent log");
            File.WriteAllText(Path.Combine(coreClient, "Configuration", "collect-test.conf"), "setting");
            File.WriteAllText(Path.Combine(ClientLogMonitor.ClientProtectionLogDirectory, "collect-test.log"), "core log");
            File.WriteAllText(Path.Combine(ClientLogMonitor.ArchivedMBAELogDirectory, "archived-collect-test.log"), "forwarded exploit log");
            File.WriteAllText(Path.Combine(exploit, "mbae-service.log"), "exploit log");
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Draberia' Anti-Malware\Sub", "collecttest", "value 1");

            DialogResult result;
            using (var form = new FrmProgress(output, true, "logs.zip"))
            {
                // ShowDialog blocks until the form closes, and the collection is expected to end
                // with OK.
                result = form.ShowDialog();
            }

            Assert.Equal(DialogResult.OK, result);
            using (ZipFile zip = ZipFile.Read(Path.Combine(output, "logs.zip")))
            {
                var names = zip.Entries.Select(e => e.FileName).ToList();
                Assert.Contains("sccomm/collect-test.txt", names);
                Assert.Contains("MBAMFiles/collect-test.conf", names);
                Assert.Contains("MBAMLogs/collect-test.log", names);
                Assert.Contains("MBAELogs/mbae-service.log", names);
                Assert.Contains("MBAEFiles/Logs/archived-collect-test.log", names);
                // No dump files may be in the archive.
                Assert.DoesNotContain(names, name => name.EndsWith(".dmp"));
                // The export is read as UTF-16, and the key name is matched without regard to
                // case.
                using (var reader = new StreamReader(zip["client.reg"].OpenReader(), System.Text.Encoding.Unicode))
                {
                    string export = reader.ReadToEnd();
                    Assert.Contains(@"[HKEY_LOCAL_MACHINE\SOFTWARE\Draberia' Anti-Malware\Sub]", export, StringComparison.OrdinalIgnoreCase);
                    Assert.Contains("\"collecttest\"=\"value 1\"", export);
                }
            }
            // Collection must leave no temporary folder starting with ccltmp behind.
            Assert.False(Directory.GetDirectories(Path.GetTempPath(), "ccltmp*").Any());
            Directory.Delete(output, true);
        }

        /// <summary>
        /// Runs the collector with the output folder and the archive name. A run that has not ended
        /// after 60 s, for instance one held by a message box, is killed and fails the test.
        /// </summary>
        private int Collect(string output)
        {
            using (var process = _fixture.Run("CollectLog.exe", string.Format("\"{0}\" logs.zip", output)))
            {
                bool exited = process.WaitForExit(60000);
                if (!exited)
                {
                    process.Kill();
                }
                Assert.True(exited, "CollectLog ended without a warning box");
                return process.ExitCode;
            }
        }

        [Fact]
        public void CollectsWithoutAgentLogsWithEmptyOnesAndOverAnOldArchive()
        {
            string output = Path.Combine(Path.GetTempPath(), "collectlog-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(output);
            string agentLogs = Path.Combine(CommonData, "sccomm", "Logs");
            // The first run must succeed without any agent log folder.
            if (Directory.Exists(agentLogs))
            {
                Directory.Delete(agentLogs, true);
            }
            Assert.Equal(0, Collect(output));

            Directory.CreateDirectory(agentLogs);
            File.WriteAllText(Path.Combine(agentLogs, "empty.txt"), string.Empty);
            // An archive with the same name already sits in the temp folder, and the run must
            // still succeed.
            using (var old = new ZipFile())
            {
                old.AddEntry("client.reg", "an earlier run's");
                old.Save(Path.Combine(Path.GetTempPath(), "logs.zip"));
            }
            Assert.Equal(0, Collect(output));
            using (ZipFile zip = ZipFile.Read(Path.Combine(output, "logs.zip")))
            {
                // The empty file must still be in the archive.
                Assert.Contains("sccomm/empty.txt", zip.Entries.Select(e => e.FileName));
            }
            Directory.Delete(output, true);
        }
    }
}
