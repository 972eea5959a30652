/*
 * Runs the agent end to end and checks its effects in three places: the calls logged by the
 * management server, the commands logged by the core client, and the agent's own log and settings
 * files under its root folder. Each test starts the agent and waits for a new "Complete SCCOMM"
 * line in the day's log. Dispose stops the agent and deletes the server files a test may have
 * written, so the next test meets the server's default answers. All tests share one AgentFixture
 * through the "Agent" collection, so xUnit runs them one after another.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DALRITRO.Client.SCComm;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Ties the collection name to AgentFixture: one fixture is built for every class marked
    /// [Collection("Agent")] and disposed after the last of them.
    /// </summary>
    [CollectionDefinition("Agent")]
    public class AgentCollection : ICollectionFixture<AgentFixture>
    {
    }

    /// <summary>
    /// The agent's jobs, end to end with both stand-ins.
    /// </summary>
    [Collection("Agent")]
    public class AgentTests : IDisposable
    {
        /// <summary>
        /// Read once for the class; the tests write it, or variants of it, as the server's policy.
        /// </summary>
        private static readonly string ExamplePolicy = File.ReadAllText(Path.Combine(AgentFixture.Bin, "example-policy.xml"));
        private readonly AgentFixture _fixture;

        public AgentTests(AgentFixture fixture)
        {
            _fixture = fixture;
        }

        public void Dispose()
        {
            _fixture.StopAgent();
            // File.Delete does nothing when the file is missing, so names a test never wrote do no
            // harm.
            foreach (string name in new[] { "policy.xml", "group.txt", "serveraddress.txt", "commands.txt", "signatures/mbam.check.database" })
            {
                File.Delete(Path.Combine(_fixture.Data, name));
            }
        }

        /// <summary>
        /// The log file is chosen by today's date each time it is read.
        /// </summary>
        private static string AgentLog => AgentFixture.ReadShared(Path.Combine(SccommConsts.SccommRootDir, "Logs", string.Format("sccomm-{0:yyyy-MM-dd}.txt", DateTime.Now)));

        private static string Setting(string file, string key)
        {
            // Finds the value of the entry with the given key in the raw settings file; returns
            // null when the file or the key is missing.
            Match match = Regex.Match(AgentFixture.ReadShared(Path.Combine(SccommConsts.SccommRootDir, file)), "key=\"" + key + "\" value=\"([^\"]*)\"");
            return match.Success ? match.Groups[1].Value : null;
        }

        /// <summary>
        /// Regex.Escape keeps characters such as ] and &lt; literal, so this counts plain
        /// occurrences in the server's call log.
        /// </summary>
        private int Count(string text) => Regex.Matches(_fixture.Calls, Regex.Escape(text)).Count;

        private void StartAgentAndWaitUntilRunning()
        {
            // The log keeps earlier starts from the same day, so the wait needs the count to grow
            // past its value before this start.
            int started = Regex.Matches(AgentLog, "Complete SCCOMM").Count;
            _fixture.StartAgent();
            AgentFixture.WaitFor(() => Regex.Matches(AgentLog, "Complete SCCOMM").Count > started, "the agent to start");
        }

        [Fact]
        public void AgentRegistersSendsItsStatusAndGoesOffline()
        {
            int registrations = Count("] RegisterClientEx");
            StartAgentAndWaitUntilRunning();
            // More than one Online status means the agent has registered and sent at least two
            // status calls.
            AgentFixture.WaitFor(() => Count("<ClientStatus>Online</ClientStatus>") > 1, "two status calls");

            // The server log holds the calls of every test, so the checks read only from the last
            // registration onward.
            string registration = _fixture.Calls.Substring(_fixture.Calls.LastIndexOf("] RegisterClientEx"));
            Assert.Contains("<HostName>" + Environment.MachineName + "</HostName>", registration);
            Assert.Contains("<MbamVersion>3.2.0.1010</MbamVersion>", registration);
            Assert.Equal("Passed", Setting("SCComm.xml", "RegisterResult"));
            string clientID = Setting("SCComm.xml", "Client");
            // The server records the IDs it has registered in clients.txt, so the ID the agent
            // saved must appear there.
            Assert.Contains(clientID, File.ReadAllText(Path.Combine(_fixture.Data, "clients.txt")));

            _fixture.StopAgent();
            Assert.Contains("Stopped.", _fixture.AgentOutput);
            // Stopping the agent sends one last status call, and that call must say Offline.
            Assert.Contains("<ClientStatus>Offline</ClientStatus>", _fixture.Calls.Substring(_fixture.Calls.LastIndexOf("] SendClientStatus")));

            // A second start registers with the saved ID and keeps it.
            StartAgentAndWaitUntilRunning();
            Assert.Contains("<x_ID>" + clientID + "</x_ID>", _fixture.Calls.Substring(_fixture.Calls.LastIndexOf("] RegisterClientEx")));
            Assert.Equal(clientID, Setting("SCComm.xml", "Client"));
        }

        [Fact]
        public void PolicyIsAppliedToTheProductsAndFollowsItsChanges()
        {
            _fixture.WriteServerFile("policy.xml", ExamplePolicy);
            StartAgentAndWaitUntilRunning();
            // The wait ends when both calls have been logged; the asserts below expect the other
            // settings to have been applied by then.
            AgentFixture.WaitFor(() => _fixture.CoreClientCalls.Contains(@"mbae-cli.exe /excl-add C:\Tools\app.exe") && _fixture.CoreClientCalls.Contains("/unshield sc_winword"), "the policy to be applied");

            string calls = _fixture.CoreClientCalls;
            Assert.Contains("mbamapi.exe /set terminateie on", calls);
            Assert.Contains("mbamapi.exe /set autosavelog off", calls);
            Assert.Contains("mbamapi.exe /schedule /scan -quick -log -remove /daily /starting", calls);
            Assert.Contains("mbamapi.exe /schedule /update /flash /hourly", calls);
            Assert.Contains("mbamapi.exe /proxy proxy.example 3128 proxyuser proxy-secret", calls);
            Assert.Contains("mbae-cli.exe /shield-add -e iexplore -n sc_iexplore -d \"Internet Explorer\" -p 0", calls);
            Assert.Contains("mbae-cli.exe /JavaLoadDllMem /on", calls);
            // The proxy command is logged with its password replaced by [hidden].
            Assert.Contains("/proxy proxy.example 3128 proxyuser [hidden]", AgentLog);
            Assert.DoesNotContain("proxy-secret", AgentLog);
            Assert.True(File.Exists(Path.Combine(SccommConsts.SccommRootDir, "Policy.xml")));
            Assert.Equal("ignore-bytes", File.ReadAllText(Path.Combine(ClientConsts.ClientCommonDataPath, "ignore.dat")));
            Assert.Equal("updater-bytes", File.ReadAllText(Path.Combine(ClientConsts.ClientCommonDataPath, "Configuration", "custom.conf")));
            Assert.Contains("Heartbeat interval: 00:00:10", AgentLog);

            // A second policy without one shield and without the exclusion.
            string second = Regex.Replace(ExamplePolicy, "<ApplicationName>\\s*<Name>winword</Name>.*?</ApplicationName>", string.Empty, RegexOptions.Singleline)
                .Replace("<PlainText>[", "<PlainText>").Replace("]; exploit exclusion", string.Empty);
            _fixture.WriteServerFile("policy.xml", second);
            AgentFixture.WaitFor(() => _fixture.CoreClientCalls.Contains(@"mbae-cli.exe /excl-del C:\Tools\app.exe") && _fixture.CoreClientCalls.Contains("/shield-del sc_winword"), "the second policy to be applied", 90);

            // A policy without protection settings: those steps fail, the others are applied and the agent goes on.
            _fixture.WriteServerFile("policy.xml", Regex.Replace(second, "<Protection>.*?</Protection>", string.Empty, RegexOptions.Singleline));
            // This third policy has no Protection element, so its protection steps fail and are
            // logged.
            AgentFixture.WaitFor(() => AgentLog.Contains("Failed to apply a policy setting."), "the third policy to be applied", 90);
            int statuses = Count("] SendClientStatus");
            // Two more status calls after the failure show the agent is still running.
            AgentFixture.WaitFor(() => Count("] SendClientStatus") > statuses + 1, "two more heartbeats");
        }

        [Fact]
        public void CommandsRunOnTheCoreClientAndAreReported()
        {
            StartAgentAndWaitUntilRunning();
            // The file name gives no known command type; the agent must log it and leave the file
            // in place.
            string unknown = Path.Combine(ClientCommandMonitor.RxCmdDir, "Bogus_1.xml");
            File.WriteAllText(unknown, "7");
            // Each line is a command ID, a command type and optional XML arguments. Command 43
            // carries two paths, and the second one holds a space.
            _fixture.WriteServerFile("commands.txt", "42 Quick_Scan\n43 Security_Protection_Exclusion <Paths><Path>C:\\Temp\\a.exe</Path><Path>C:\\Temp\\b dir</Path></Paths>\n");
            // [^\]]* keeps the match inside one logged call, because each call's entry begins
            // after a closing bracket.
            AgentFixture.WaitFor(() => _fixture.Calls.Contains("<commandID>43</commandID>\n  <startTime>") && Regex.IsMatch(_fixture.Calls, "FinishCommand xmlns[^\\]]*<commandID>42</commandID>"), "both commands to finish", 90);

            Assert.Matches("StartCommand xmlns[^\\]]*<commandType>Quick_Scan</commandType>\\s*<commandID>42</commandID>", _fixture.Calls);
            Assert.Contains("mbamapi.exe /scan -quick", _fixture.CoreClientCalls);
            Assert.Contains("mbamapi.exe /exclude C:\\Temp\\a.exe", _fixture.CoreClientCalls);
            // The path with a space reaches the core client in quotes; the other path is passed
            // without them.
            Assert.Contains("mbamapi.exe /exclude \"C:\\Temp\\b dir\"", _fixture.CoreClientCalls);
            AgentFixture.WaitFor(() => _fixture.Calls.Contains("<scanResult>No threat</scanResult>"), "the scan report");
            // Once both commands are handled, the unknown file is the only one left in the folder.
            AgentFixture.WaitFor(() => Directory.GetFiles(ClientCommandMonitor.RxCmdDir).Length == 1, "the command files to be deleted");
            Assert.True(File.Exists(unknown));
            Assert.Contains("Cannot parse the command type of command file: " + unknown, AgentLog);
            File.Delete(unknown);
        }

        [Fact]
        public void ProductLogsAreForwarded()
        {
            _fixture.WriteServerFile("policy.xml", ExamplePolicy);
            StartAgentAndWaitUntilRunning();
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            // A UTF-16 protection log with tab-separated lines: a message, a detection, an IP
            // block that carries a full date and a number, and a line with only two fields.
            File.WriteAllText(Path.Combine(ClientLogMonitor.ClientProtectionLogDirectory, "protection-log-" + today + "-a1b2c3.txt"),
                "10:01:02\troot\tMESSAGE\tProtection started\r\n" +
                "10:02:03\troot\tDETECTION\tC:\\bad\\x.exe\tTrojan.Test\tSUCCESS\r\n" +
                "12/14/2026 02:03:04 PM\t1234\troot\tIP-BLOCK\tBlockedURLByIP(www.example.com (192.0.2.7))\r\n" +
                "10:04:05\troot\r\n", Encoding.Unicode);
            // The name carries no date, so the file must stay where it is and the agent must log
            // that the name does not meet its requirements.
            File.WriteAllText(Path.Combine(ClientLogMonitor.ClientProtectionLogDirectory, "protection-log-nodate.txt"), "10:01:02\troot\tMESSAGE\tx\r\n", Encoding.Unicode);
            string scanReport = Path.Combine(Path.GetTempPath(), "mbam-log-" + today + " (10-00-00).xml");
            File.WriteAllText(scanReport,
                "<mbam-log><header><summary><type>full</type><processes>0</processes><modules>0</modules><keys>1</keys><values>0</values><datas>0</datas><folders>0</folders><files>1</files></summary></header>" +
                "<items><item><vendor>Trojan.A</vendor><path>C:\\a.exe</path><action>SUCCESS</action></item><item><vendor>PUM.B</vendor><path>HKLM\\Software\\X</path><valuename>Run</valuename><action>none</action></item></items></mbam-log>");
            // The scan report's time in the call comes from this last-write time; the assert on
            // <Time>2026-01-02T03:04:05</Time> checks it.
            File.SetLastWriteTime(scanReport, new DateTime(2026, 1, 2, 3, 4, 5));
            File.Move(scanReport, Path.Combine(ClientLogMonitor.ClientProtectionLogDirectory, Path.GetFileName(scanReport)));
            string[] alert = { "2026-12-14 10:07:00", "root", "x", @"C:\Program Files\Internet Explorer\iexplore.exe", "p", "explorer.exe", "2", "999", "api", "0x1000", "mod.dll", "heap", "top", "bottom", "sp", "payload.exe", "abcd", "http://bad.example/", "proc", "extra" };
            string[] outOfRangeLayer = (string[])alert.Clone();
            // The copy differs from the first alert only at index 6, changed from 2 to 7.
            outOfRangeLayer[6] = "7";
            File.WriteAllText(Path.Combine(ClientLogMonitor.MBAELogDirectory, "mbae-alert.log"), string.Join(";", alert) + "\r\n" + string.Join(";", outOfRangeLayer) + "\r\n", Encoding.Unicode);

            // Waits until the scan report, the exploit alert and the IP block have all reached the
            // server.
            AgentFixture.WaitFor(() => _fixture.Calls.Contains("<scanResult>Threat detected</scanResult>") && _fixture.Calls.Contains("<ThreatName>Exploit attempt blocked</ThreatName>")
                && _fixture.Calls.Contains("<ObjectScanned>www.example.com</ObjectScanned>"), "the logs to be sent");
            // After sending, the dated protection log is renamed in the same folder with an
            // archived- prefix.
            AgentFixture.WaitFor(() => File.Exists(Path.Combine(ClientLogMonitor.ClientProtectionLogDirectory, "archived-protection-log-" + today + "-a1b2c3.txt")), "the protection log to be archived");

            string calls = _fixture.Calls;
            // The message line must be sent exactly once.
            Assert.Single(Regex.Matches(calls, "<Description>Protection started</Description>"));
            // The IP block's 02:03:04 PM is sent as 14:03:04 on today's date, not on the date
            // written in the line.
            Assert.Contains("<Time>" + today + "T14:03:04", calls);
            Assert.Contains("<Time>2026-01-02T03:04:05</Time>", calls);
            Assert.Matches("<Operation>QUARANTINE</Operation>\\s*<ThreatName>Trojan.Test</ThreatName>", calls);
            Assert.Contains("<ThreatName>192.0.2.7</ThreatName>", calls);
            // A registry item is sent as its key path and its value name joined by |.
            Assert.Contains(@"<ObjectScanned>HKLM\Software\X|Run</ObjectScanned>", calls);
            Assert.Contains("<Description>Full scan result: Threat detected</Description>", calls);
            Assert.Contains("<Application>Internet Explorer</Application>", calls);
            Assert.Equal("Threat detected", Setting("SCCommInfo.xml", "LastScanResult"));
            Assert.True(File.Exists(Path.Combine(ClientLogMonitor.ClientProtectionLogDirectory, "protection-log-nodate.txt")));
            Assert.Contains(GlobalStrings.LogFileNameNotMeetRequirements_Message, AgentLog);
            // After sending, the exploit alert log is found in the archive folder.
            Assert.Contains(Directory.GetFiles(ClientLogMonitor.ArchivedMBAELogDirectory), f => f.EndsWith("mbae-alert.log"));
        }

        [Fact]
        public void AgentStartsWithoutPolicyWhileAnExploitAlertWaits()
        {
            // With no saved policy, the agent starts without one.
            File.Delete(Path.Combine(SccommConsts.SccommRootDir, "Policy.xml"));
            Directory.CreateDirectory(ClientLogMonitor.MBAEThrLogDir);
            // A tab-separated alert is already waiting before the agent starts; the path at index
            // 2 is sent as the application's file name only.
            string[] alert = { "host", "domain", @"C:\Apps\viewer.exe", "2", "BLOCK", "1", "2026-12-14 10:07:00", "TRUE", "root", "192.0.2.2", "mac", "description", "DETECTION", "1", "data", "MBAE", "payload.exe", "abcd", "http://bad.example/", "proc", "999" };
            File.WriteAllText(Path.Combine(ClientLogMonitor.MBAEThrLogDir, "waiting.txt"), string.Join("\t", alert) + "\r\n");
            StartAgentAndWaitUntilRunning();
            AgentFixture.WaitFor(() => _fixture.Calls.Contains("<Application>viewer.exe</Application>"), "the waiting alert to be sent");
        }

        [Fact]
        public void SignaturesAreUpdatedFromTheManagementServer()
        {
            // The only change from the example policy is IsFromMEEServer set to true.
            _fixture.WriteServerFile("policy.xml", ExamplePolicy.Replace("<IsFromMEEServer>false</IsFromMEEServer>", "<IsFromMEEServer>true</IsFromMEEServer>"));
            _fixture.WriteServerFile("signatures/rules.ref", "rules");
            _fixture.WriteServerFile("signatures/rules.ref.yaml", "meta");
            _fixture.WriteServerFile("signatures/mbam.check.database", "2026.12.10.01");
            StartAgentAndWaitUntilRunning();
            AgentFixture.WaitFor(() => _fixture.Calls.Contains("Database is upgraded to version v2026.12.10.01. Source: Management Server"), "the upgrade to be reported", 90);

            Assert.Contains("GET /signatures/rules.ref.yaml", _fixture.Calls);
            // The downloaded rules file and its version are stored where ClientConfigTool points;
            // the version is saved with a v prefix.
            Assert.Equal("rules", File.ReadAllText(ClientConfigTool.SignatureFilePath));
            Assert.Equal("v2026.12.10.01", File.ReadAllText(ClientConfigTool.SignatureVersionFilePath));
            Assert.Contains("mbamapi.exe /update /silent", _fixture.CoreClientCalls);
            // The trailing \n keeps the requests for rules.ref.yaml out of this count.
            int downloads = Count("GET /signatures/rules.ref\n");
            int statuses = Count("] SendClientStatus");
            AgentFixture.WaitFor(() => Count("] SendClientStatus") > statuses + 1, "two more heartbeats");
            // After two more heartbeats the download count has not changed, so a version that is
            // already installed is not fetched again.
            Assert.Equal(downloads, Count("GET /signatures/rules.ref\n"));
        }

        [Fact]
        public void AgentFollowsGroupAndAddressAndRegistersAgainWhenForgotten()
        {
            // One install folder is two days old and the other is new; by the time the agent is
            // running, the older one has been deleted and the newer one kept.
            string oldInstall = _fixture.MakeSystemDriveFolder("scclient_install_1", 2);
            string newInstall = _fixture.MakeSystemDriveFolder("scclient_install_2", 0);
            StartAgentAndWaitUntilRunning();
            Assert.False(AgentFixture.Exists(oldInstall));
            Assert.True(AgentFixture.Exists(newInstall));
            Assert.Contains("Delete directory: C:\\/scclient_install_1", AgentLog);
            string clientID = Setting("SCComm.xml", "Client");
            // Once the server answers with this group, the agent saves it and then sends its
            // environment, host name included, in a status call.
            _fixture.WriteServerFile("group.txt", "00000000-0000-0000-0000-0000000000a1");
            AgentFixture.WaitFor(() => Setting("SCComm.xml", "Group") == "00000000-0000-0000-0000-0000000000a1", "the group to be saved");
            AgentFixture.WaitFor(() => _fixture.Calls.Substring(_fixture.Calls.LastIndexOf("] SendClientStatus")).Contains("<HostName>"), "the environment to be sent again");

            // Without the server's list of clients the saved ID becomes unknown, so the agent
            // registers again and saves a new ID.
            File.Delete(Path.Combine(_fixture.Data, "clients.txt"));
            AgentFixture.WaitFor(() => Setting("SCComm.xml", "Client") != clientID, "a new registration", 90);
            Assert.Contains("is not known", _fixture.Calls);

            _fixture.WriteServerFile("serveraddress.txt", "localhost");
            // The agent rewrites its config with the new host and keeps the port.
            AgentFixture.WaitFor(() => File.ReadAllText(Path.Combine(AgentFixture.Bin, "SCComm.exe.config")).Contains("http://localhost:" + AgentFixture.Port + "/SCClientService.asmx"), "the new address to be saved");
            Assert.Contains("About to set Server Address to localhost", _fixture.Calls);
        }
    }
}
