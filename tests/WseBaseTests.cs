using System;
using System.Data.SqlClient;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using DALRITRO.WseBase;
using Microsoft.Web.Services3.Security;
using Microsoft.Web.Services3.Security.Tokens;
using Xunit;

namespace Tests
{
    [Collection("WseBase")]
    public class WseBaseTests : IDisposable
    {
        private readonly string _configFile = Path.Combine(Path.GetDirectoryName(typeof(CustomUsernameTokenManager).Assembly.Location), DALRITRO.Common.ServiceConfigFileHelper.ConfigFileName);

        public void Dispose()
        {
            File.Delete(_configFile);
        }

        private class Manager : CustomUsernameTokenManager
        {
            public void Verify(UsernameToken token, string password) => VerifyPlainTextPassword(token, password);
        }

        [Fact]
        public void TokenIsRefusedWhenTheDatabaseCannotBeReached()
        {
            var protectedPassword = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes("secret"), null, DataProtectionScope.LocalMachine));
            var builder = new SqlConnectionStringBuilder { DataSource = "127.0.0.1,1", InitialCatalog = "SC", UserID = "sa", Password = protectedPassword, ConnectTimeout = 2 };
            File.WriteAllText(_configFile, $"<configuration><connectionStrings><add name=\"SC\" connectionString=\"{builder.ConnectionString}\"/></connectionStrings></configuration>");

            var fault = Assert.Throws<SecurityFault>(() => new CustomUsernameTokenManager().VerifyToken(new UsernameToken("admin_&id&_7", "pw", PasswordOption.SendPlainText)));
            Assert.Equal(SecurityFault.FailedAuthenticationCode, fault.Code);
        }

        [Fact]
        public void TokenIsRefusedWithoutServerConfig()
        {
            Assert.Throws<SecurityFault>(() => new CustomUsernameTokenManager().VerifyToken(new UsernameToken("admin", "pw", PasswordOption.SendPlainText)));
        }

        [Fact]
        public void PlainTextPasswordIsCheckedAgainstTheStoredHash()
        {
            var hash = BCrypt.Net.BCrypt.HashPassword("right");
            var manager = new Manager();
            manager.Verify(new UsernameToken("admin", "right", PasswordOption.SendPlainText), "admin|" + hash);
            Assert.Throws<InvalidOperationException>(() => manager.Verify(new UsernameToken("admin", "wrong", PasswordOption.SendPlainText), "admin|" + hash));
            Assert.Throws<ArgumentException>(() => manager.Verify(new UsernameToken("admin", "right", PasswordOption.SendHashed), "admin|" + hash));
        }
    }
}
