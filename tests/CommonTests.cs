/*
 * Checks the rules of the shared helper code that the agent's jobs rely on. These include version
 * ordering, byte comparison, masking a trailing secret, app-setting files, SOAP fault details,
 * command file ordering, directory-name paths, the file watcher timer, and directory and registry
 * helpers. Each test stands alone. Tests that touch the disk get a fresh folder from TempFolder,
 * so no test sees another's files. Only the watcher test depends on timing, through sleeps placed
 * around the timer's checks.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;
using System.Web.Services.Protocols;
using System.Xml;
using DALRITRO.Client.SCComm;
using SC.Common;
using SC.Common.SCHelper;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The rules the agent's jobs rest on.
    /// </summary>
    public class CommonTests
    {
        /// <summary>
        /// Returns a new, already created folder under the temp path, named with a GUID in "N" form
        /// (32 hex digits, no dashes), so parallel tests never collide; nothing deletes it
        /// afterwards.
        /// </summary>
        private static string TempFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "sccommon-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void SignatureVersionsCompareAcrossTheirTwoForms()
        {
            // The same version converted into its display form and its real form compares equal,
            // so the comparison treats the prefixed and unprefixed forms alike; the next line
            // mixes them directly, and an empty version sorts below any real one.
            Assert.Equal(0, Utility.CompareSignatureVersion(SCHelper.GetSignatureDisplayVersion("2026.12.10.01"), SCHelper.GetSignatureRealVersion("v2026.12.10.01")));
            Assert.True(Utility.CompareSignatureVersion("v2026.12.10.02", "2026.12.10.01") > 0);
            Assert.True(Utility.CompareSignatureVersion("", "2026.01.01.01") < 0);
            // Parts are compared as numbers with missing parts taken as zero: "1.2" equals
            // "1.2.0", and "1.10" is above "1.9" though it is lower as a string; null sorts below
            // "0.1".
            Assert.Equal(0, Utility.CompareVersionAutoPadding("1.2", "1.2.0"));
            Assert.True(Utility.CompareVersionAutoPadding("1.10", "1.9") > 0);
            Assert.True(Utility.CompareVersionAutoPadding(null, "0.1") < 0);
        }

        [Fact]
        public void ByteArraysAreEqualOnlyWhenBothExist()
        {
            Assert.True(Utility.ByteArrayCompare(new byte[] { 1, 2 }, new byte[] { 1, 2 }));
            Assert.False(Utility.ByteArrayCompare(new byte[] { 1, 2 }, new byte[] { 1, 3 }));
            // Two null arrays count as unequal, so a missing value never matches anything.
            Assert.False(Utility.ByteArrayCompare(null, null));
        }

        [Fact]
        public void ReplaceAtEndHidesOnlyATrailingSecret()
        {
            // Only a value at the very end is replaced: the trailing "pw" becomes "[hidden]", a
            // null value changes nothing, and "pw x" is left alone because "pw" is only at its
            // start.
            Assert.Equal("/proxy host 80 user [hidden]", Utility.ReplaceAtEnd("/proxy host 80 user pw", "pw", "[hidden]"));
            Assert.Equal("/proxy host 80", Utility.ReplaceAtEnd("/proxy host 80", null, "[hidden]"));
            Assert.Equal("pw x", Utility.ReplaceAtEnd("pw x", "pw", "[hidden]"));
        }

        [Fact]
        public void AppSettingsFileIsCreatedWhenWrittenAndMustExistWhenAsked()
        {
            // The flag true demands an existing file and throws when it is absent, while false
            // lets the first write create it.
            string file = Path.Combine(TempFolder(), "SCComm.exe.config");
            Assert.Throws<FileNotFoundException>(() => new ConfigFileHelper(file, true));
            new ConfigFileHelper(file, false).SetAppSetting("remoteHost", "http://a/");
            new ClientServiceAppConfigFileHelper(Path.GetDirectoryName(file)).SetRemoteHost("http://b/");
            Assert.Equal("http://b/", new ConfigFileHelper(file, true).GetAppSetting("remoteHost"));
            Assert.Null(new ConfigFileHelper(file, true).GetAppSetting("Client"));
        }

        [Fact]
        public void SoapFaultDetailGivesTheServerError()
        {
            var document = new XmlDocument();
            // The number and message come from the ErrNumber and ErrMessage elements of the fault
            // detail. Without a detail, the number is 0 and the message falls back to the
            // exception's own message.
            document.LoadXml("<detail><ErrNumber>1004</ErrNumber><ErrMessage>unknown client</ErrMessage></detail>");
            var known = new SoapExceptionExInfo(new SoapException("fault", SoapException.ServerFaultCode, "", document.DocumentElement));
            Assert.Equal(1004, known.ErrNumber);
            Assert.Equal("unknown client", known.ErrMessage);
            var plain = new SoapExceptionExInfo(new SoapException("plain fault", SoapException.ServerFaultCode));
            Assert.Equal(0, plain.ErrNumber);
            Assert.Equal("plain fault", plain.ErrMessage);
        }

        [Fact]
        public void CommandFilesSortByTheirIds()
        {
            string folder = TempFolder();
            string twelve = Path.Combine(folder, "a.xml"), five = Path.Combine(folder, "b.xml");
            // The comparer orders files by the id in their content, not by their names: a.xml
            // holds 12 (followed by "&" and a path line) and b.xml holds 5. So b.xml comes first,
            // although it sorts second by name and "12" precedes "5" as text.
            File.WriteAllText(twelve, "12&\nC:\\x");
            File.WriteAllText(five, "5");
            string[] files = { twelve, five };
            Array.Sort(files, new CommandFileComparer());
            Assert.Equal(new[] { five, twelve }, files);
        }

        [Fact]
        public void DistinguishedNamesGiveTheOrganizationUnitPath()
        {
            // The DC parts joined by dots form the root, then the OU parts follow in reverse order
            // (Sales,East gives East/Sales), and CN parts are dropped; the DNS name keeps only the
            // DC parts, so CN=Computers vanishes too.
            Assert.Equal("corp.example/East/Sales", ADHelper.GetOUFullPathFromDN("CN=PC1,OU=Sales,OU=East,DC=corp,DC=example"));
            Assert.Equal("corp.example", ADHelper.ConvertDNToDnsName("CN=PC1,CN=Computers,DC=corp,DC=example"));
        }

        [Fact]
        public void WatcherTimerHandsOnARenameSeenAsCreatedOnceTheFileIsQuiet()
        {
            string folder = TempFolder();
            string file = Path.Combine(folder, "START_Quick_Scan_1.xml");
            var received = new ManualResetEvent(false);
            RenamedEventArgs args = null;
            object sender = null;
            string content = null;
            // The handler records the sender, the arguments and the file's text at the moment of
            // delivery, then signals the test; disposing the timer ends its checks.
            using (var timer = new FileWatcherTimer(new RenamedEventHandler((s, e) => { sender = s; args = e; content = File.ReadAllText(e.FullPath); received.Set(); })))
            {
                File.WriteAllText(file, "1");
                // The event comes just before the timer's first check, the change just after it.
                Thread.Sleep(400);
                // A Created event goes straight to the handler. The timer must still deliver it as
                // a rename, and only after the file stops changing, so the line appended below
                // must already be in the text the handler reads.
                timer.OnFileChanged(null, new FileSystemEventArgs(WatcherChangeTypes.Created, folder, Path.GetFileName(file)));
                Thread.Sleep(200);
                File.AppendAllText(file, "\n12/14/2026 10:00:00 AM");
                Assert.True(received.WaitOne(5000));
            }
            // The sender is the timer, not the watcher, and the content holds both writes, which
            // shows delivery waited for the append.
            Assert.Same(typeof(FileWatcherTimer), sender.GetType());
            Assert.Equal(file, args.FullPath);
            Assert.Equal("1\n12/14/2026 10:00:00 AM", content);
        }

        [Fact]
        public void CollectionHelpersToleratePartsThatAreMissing()
        {
            string folder = TempFolder();
            // A missing directory measures 0 bytes, copying it creates nothing, and exporting a
            // registry key that does not exist still writes the header line alone.
            Assert.Equal(0, DALRITRO.Common.Utility.GetDirectoryLength(Path.Combine(folder, "missing")));
            DALRITRO.Common.Utility.CopyDirectory(Path.Combine(folder, "missing"), Path.Combine(folder, "copy"));
            Assert.False(Directory.Exists(Path.Combine(folder, "copy")));
            string export = Path.Combine(folder, "client.reg");
            DALRITRO.Common.Utility.ExportReg(export, @"HKEY_LOCAL_MACHINE\SOFTWARE\No Such Product");
            Assert.Equal("Windows Registry Editor Version 5.00", File.ReadAllText(export).Trim());
        }
    }
}
