/*
 * Checks how the username token manager refuses tokens when the server config is absent or its
 * database cannot be reached, and how it checks a plain-text password against a BCrypt hash stored
 * after "|". Events go to a per-test folder of log files, so the tests can search their text. The
 * config file sits beside the assembly and is shared, so the xUnit collection keeps these tests
 * from running in parallel, and Dispose removes the file.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using DALRITRO.WseBase;
using Microsoft.Web.Services3.Security;
using Microsoft.Web.Services3.Security.Tokens;
using Xunit;

namespace Tests
{
    [Collection("WseBase")]
    public class WseBaseTests : IDisposable
    {
        /// <summary>
        /// The file sits beside the WseBase assembly under the name the service helper expects, so
        /// every test in the class writes and deletes the same path.
        /// </summary>
        private readonly string _configFile = Path.Combine(Path.GetDirectoryName(typeof(CustomUsernameTokenManager).Assembly.Location), DALRITRO.Common.ServiceConfigFileHelper.ConfigFileName);

        private readonly string _eventLog = Path.Combine(Path.GetTempPath(), "wsebase-eventlog-" + Guid.NewGuid().ToString("N"));

        public WseBaseTests()
        {
            // Mono's local event log type keeps entries as files under this folder, which
            // EventLogText reads back.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + _eventLog);
        }

        public void Dispose()
        {
            // File.Delete does not throw when the file was never written, as in the test without
            // config.
            File.Delete(_configFile);
            if (Directory.Exists(_eventLog))
            {
                Directory.Delete(_eventLog, true);
            }
        }

        private string EventLogText()
        {
            return string.Concat(Directory.GetFiles(_eventLog, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText));
        }

        /// <summary>
        /// Exposes the protected plain-text check so it can be called with a chosen stored value.
        /// </summary>
        private class Manager : CustomUsernameTokenManager
        {
            public void Verify(UsernameToken token, string password) => VerifyPlainTextPassword(token, password);
        }

        [Fact]
        public void TokenIsRefusedWhenTheDatabaseCannotBeReached()
        {
            // The password is stored DPAPI-protected for the machine and base64-encoded. Port 1 on
            // loopback refuses the connection, and the 2-second timeout keeps the failure quick.
            var protectedPassword = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes("secret"), null, DataProtectionScope.LocalMachine));
            var builder = new SqlConnectionStringBuilder { DataSource = "127.0.0.1,1", InitialCatalog = "SC", UserID = "sa", Password = protectedPassword, ConnectTimeout = 2 };
            new XElement("configuration", new XElement("connectionStrings", new XElement("add", new XAttribute("name", "SC"), new XAttribute("connectionString", builder.ConnectionString)))).Save(_configFile);

            // The log names user "admin", so only the part before "_&id&_" is looked up; the raw
            // password must appear in the log as "[hidden]".
            var fault = Assert.Throws<SecurityFault>(() => new CustomUsernameTokenManager().VerifyToken(new UsernameToken("admin_&id&_7", "pw", PasswordOption.SendPlainText)));
            Assert.Equal(SecurityFault.FailedAuthenticationCode, fault.Code);
            var entries = EventLogText();
            Assert.Contains("Failed to get password for user \"admin\" from database", entries);
            Assert.Contains("Password=[hidden]", entries);
            Assert.DoesNotContain("secret", entries);
        }

        [Fact]
        public void TokenIsRefusedWithoutServerConfig()
        {
            Assert.Throws<SecurityFault>(() => new CustomUsernameTokenManager().VerifyToken(new UsernameToken("admin", "pw", PasswordOption.SendPlainText)));
            Assert.Contains("Failed to get password. Token.UserName: admin", EventLogText());
            // A name that carries a hash of the caller's own after '|' is no stored hash.
            var hash = BCrypt.Net.BCrypt.HashPassword("pw");
            Assert.Throws<SecurityFault>(() => new CustomUsernameTokenManager().VerifyToken(new UsernameToken("admin|" + hash, "pw", PasswordOption.SendPlainText)));
        }

        [Fact]
        public void PlainTextPasswordIsCheckedAgainstTheStoredHash()
        {
            var hash = BCrypt.Net.BCrypt.HashPassword("right");
            var manager = new Manager();
            // The stored value is the name, "|" and a BCrypt hash. The right password passes, a
            // wrong one throws InvalidOperationException, and a hashed token throws
            // ArgumentException because only plain text can be checked against the hash.
            manager.Verify(new UsernameToken("admin", "right", PasswordOption.SendPlainText), "admin|" + hash);
            Assert.Throws<InvalidOperationException>(() => manager.Verify(new UsernameToken("admin", "wrong", PasswordOption.SendPlainText), "admin|" + hash));
            Assert.Throws<ArgumentException>(() => manager.Verify(new UsernameToken("admin", "right", PasswordOption.SendHashed), "admin|" + hash));
        }
    }
}
