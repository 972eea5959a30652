using System;
using System.IO;
using System.Diagnostics;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Security.Principal;
using Microsoft.Web.Services3.Security;
using Microsoft.Web.Services3.Security.Tokens;
using System.Xml;
using DALRITRO.Common;

namespace DALRITRO.WseBase
{
    public class CustomUsernameTokenManager : Microsoft.Web.Services3.Security.Tokens.UsernameTokenManager
    {
        /// <summary>
        /// 此類別保存使用者密碼與最後使用時間，其目的在記錄使用者密碼，
        /// 避免在極小時間內重覆讀取，如此做可以在極短時間內大量降低讀
        /// 取資料庫次數。
        /// </summary>
        class UserPass
        {
            public string LoginPass
            {
                get;
                set;
            }

            public DateTime LastCheckTime
            {
                get;
                set;
            }

            public bool IsVerify
            {
                get;
                set;
            }
        }

        /// <summary>
        /// The lock is static but the dictionary belongs to each instance, so one lock serialises
        /// cache access across all manager instances.
        /// </summary>
        private static object _syncRoot = new object();


        private SqlConnectionStringBuilder _connectionString;
        private string _serverConfigPath = string.Empty;
        private Dictionary<string, UserPass> _userPass = new Dictionary<string, UserPass>();


        #region 建構子

        /// <summary>
        /// Initializes an instance of the CustomUsernameTokenManager class.
        /// </summary>
        public CustomUsernameTokenManager()
        {
        }

        /// <summary>
        /// Initializes an instance of the CustomUsernameTokenManager class with 
        ///   the provided configuration information. 
        /// </summary>
        /// <param name="nodes">An System.Xml.XmlNodeList that contains configuration information.</param>
        /// <remarks>Called automatically when the manager is declared in configuration.</remarks>
        public CustomUsernameTokenManager(XmlNodeList nodes)
            : base(nodes)
        {
        }

#endregion

        #region Override
        /// <summary>
        /// Provide a password that corresponds to the token.
        /// </summary>
        /// <param name="token">The UsernameToken used to access the password.</param>
        /// <returns>The corresponding password, or null.</returns>
        protected override string AuthenticateToken(UsernameToken token)
        {
            
            var username = token.Username;
            // An '@' or '\' after the first character marks a domain or UPN account, so checking
            // is left to the base manager. A leading '@' or '\' gives IndexOf 0, which is not
            // greater than 0, so such names go to the database path.
            if ((username.IndexOf("@") > 0) || (username.IndexOf(@"\") > 0))
            {
                return base.AuthenticateToken(token);
            }

            // 客戶端為兼容SC5.1，密碼以登入密碼或傳遞方式的hash做驗證。
            // 新版SC6.2以上之custom service版為回覆客戶端Ticket驗證方式，但依然有可能從非custom service登入。

            var hash = string.Empty;
            var name = username;

            // Only names with the "_&id&_" marker in them use the cache. The full username, marker
            // included, is the cache key, while the part before the marker is the name looked up
            // in TBL_Admin.
            if (username.IndexOf(@"_&id&_") > 0)
            {
                name = username.Substring(0, username.IndexOf(@"_&id&_"));

                // 先從暫存資料取得login password與token hash做驗證，鍵值為username_&id&_。
                // 為避免短時間內重覆讀取資料庫，保存最後使用時間，五分鐘內不做更新。
                lock (_syncRoot)
                {
                    var count = _userPass.Count;
                    if (count > 0)
                    {
                        string key;
                        // Walks backwards by index so that expired entries can be removed during
                        // the loop without shifting the entries not yet visited. ElementAt makes
                        // each step walk the key collection again, so a sweep costs time quadratic
                        // in the cache size.
                        for (int i = count - 1; i >= 0; i--)
                        {
                            key = _userPass.Keys.ElementAt(i);
                            // An entry lives for five minutes from the moment it was stored. The
                            // time is never renewed on a hit, so a user found in the cache is
                            // still read again from the database once the five minutes pass.
                            if (_userPass[key].LastCheckTime.AddMinutes(5) > DateTime.Now)
                            {
                                if (key == username)
                                {
                                    hash = _userPass[key].LoginPass;
                                }
                            }
                            else
                            {
                                _userPass.Remove(key);
                            }
                        }
                    }
                }
            }

            // An empty hash means there was no cache hit, or the name has no marker. A cached
            // empty hash can never be stored, because only non-empty hashes are added to the
            // cache.
            if (hash.Length == 0)
            {
                if (_serverConfigPath.Length == 0)
                {
                    _serverConfigPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                }

                // The connection string is built only once for this instance. If building it fails
                // because the config file or the connection string is missing, it stays null and
                // every later request tries again.
                if (_connectionString == null)
                {
                    ServiceConfigFileHelper config = null;

                    try
                    {
                        // A failure to load the config is logged. The null config then skips
                        // the lookup, so the request ends up at the empty-hash log entry below.
                        config = new ServiceConfigFileHelper(_serverConfigPath);
                    }
                    catch (Exception ex)
                    {
                        Utility.WriteEventLogWithNoException("MeeServer", string.Format("Failed to load the service config: {0}", ex), EventLogEntryType.Error);
                    }

                    if (config != null)
                    {
                        var connectionString = config.GetConnectionString();

                        if (connectionString != null)
                        {
                            connectionString = ConfigFileHelper.DecryptConnectionString(connectionString);

                            if (connectionString.IsEmbeddedDatabase())
                            {
                                string webRoot = string.Empty;
                                // A "WebApp" folder next to the assembly means this folder is the
                                // web root. Otherwise the web root is taken as two levels up from
                                // the assembly folder, for example bin\x86 up to the site folder.
                                if (Directory.Exists(Path.Combine(_serverConfigPath, "WebApp")))
                                    webRoot = _serverConfigPath;
                                else
                                    webRoot = Directory.GetParent(_serverConfigPath).Parent.FullName;

                                connectionString.AttachDBFilename = connectionString.AttachDBFilename.Replace(@"|DataDirectory|", Path.Combine(webRoot, "App_Data"));
                            }

                            _connectionString = connectionString;
                        }
                    }   // if(config != null)
                }   // if(_connectionString == null)

                if (_connectionString != null)
                {
                    var script = "SELECT Password FROM TBL_Admin WHERE UserName=@UserName";
                    SqlParameter[] parameters = { new SqlParameter("@UserName", name) };

                    SqlDataReader reader = null;

                    try
                    {
                        reader = SqlHelper.ExecuteReader(_connectionString.ConnectionString, CommandType.Text, script, parameters);

                        if (reader.Read())
                        {
                            hash = reader.GetString(0);
                        }
                    }
                    catch (Exception ex)
                    {
                        Utility.WriteEventLogWithNoException("MeeServer", string.Format("Failed to get password for user \"{0}\" from database: {1}", name, ex), EventLogEntryType.Error);
                    }
                    finally
                    {
                        if (reader != null)
                        {
                            reader.Close();
                        }
                    }

                    if (hash.Length > 0)
                    {
                        if (username.IndexOf(@"_&id&_") > 0)
                        {
                            // 為避免短時間內重覆讀取資料庫，保存Hash值，五分鐘內不做更新。
                            lock (_syncRoot)
                            {
                                // The entry is keyed by the full username so that the sweep above
                                // and the IsVerify update in VerifyPlainTextPassword can find it.
                                // It is stored before the password is checked, so a failed logon
                                // still fills the cache.
                                _userPass[username] = new UserPass { LoginPass = hash, LastCheckTime = DateTime.Now, IsVerify = false };
                            }
                        }
                    }
                    else
                    {
                        // The connection string goes through LoggableConnectionString before it is
                        // written to the event log.
                        var loggable = ConnectionStringHelper.LoggableConnectionString(_connectionString);
                        Utility.WriteEventLogWithNoException("MeeServer", string.Format("Failed to get password. Connection string: \"{0}\", UserName: \"{1}\"", loggable.ConnectionString, name), EventLogEntryType.Error);
                    }
                }
            }   // if(hash.Length == 0)

            if (hash.Length == 0)
            {
                Utility.WriteEventLogWithNoException("MeeServer", string.Format("Failed to get password. Token.UserName: {0}", username), EventLogEntryType.Error);
            }

            // Returns the user name and the stored hash, separated by '|'.
            return username + "|" + hash;
        }

        /// <summary>
        /// Verify a UsernameToken that uses PasswordOption.SendPlainText, 
        ///   and the corresponding plaintext password.
        /// </summary>
        /// <param name="token">The incoming UsernameToken.</param>
        /// <param name="authenticatedPassword">A string password.</param>
        protected override void VerifyPlainTextPassword(UsernameToken token, string authenticatedPassword)
        {
            if (token == null)
            {
                throw new ArgumentNullException("token");
            }

            var username = token.Username;
            if ((username.IndexOf("@") > 0) || (username.IndexOf(@"\") > 0))
            {
                base.VerifyPlainTextPassword(token, authenticatedPassword);
                return;
            }

            if (token.PasswordOption != PasswordOption.SendPlainText)
            {
                throw new ArgumentException(string.Format("The UsernameToken must have a PasswordOption property equal to {0}.", "PasswordOption.SendPlainText"), "token");
            }

            if (authenticatedPassword == null)
            {
                // WSE understands a null password to mean that the UsernameTokenManager is unable to supply a password.
                //   This exception makes that programmatically explicit.
                throw new ArgumentException("The built-in UsernameTokenManager failed to provide a password. Please see the documentation for more details on the UsernameTokenManager.AuthenticateToken method.");
            }


            // The stored hash is what follows the last '|': a user name may hold '|', a hash never does.
            var separator = authenticatedPassword.LastIndexOf('|');
            var data = separator < 0 ? null : new[] { authenticatedPassword.Substring(0, separator), authenticatedPassword.Substring(separator + 1) };

            if ((data == null) || (data.Length < 2))
            {
                throw new InvalidOperationException("The password provided by the SecurityTokenManager does not match the one on the incoming token.");
            }


            // data[1] is the stored hash that AuthenticateToken placed after the last '|'. A
            // mismatch throws here, so IsVerify below is only set after a successful check.
            if (!Hash.BCryptVerify(token.Password, data[1]))
            {
                throw new InvalidOperationException("The password provided by the SecurityTokenManager does not match the one on the incoming token.");
            }

            lock (_syncRoot)
            {
                if (_userPass.ContainsKey(data[0]))
                {
                    // 在驗證user token之後，才會記住他。
                    _userPass[data[0]].IsVerify = true;
                }
            }
        }


        /// <summary>
        /// Called when authentication of a token fails.
        /// </summary>
        /// <param name="token">The token being authenticated when the failure occurred.</param>
        /// <exception cref="SecurityFault">Always thrown in the expectation that its ExceptionCode will be reported to the recipient.</exception>
        protected override void OnLogonUserFailed(UsernameToken token)
        {
            try
            {
                Utility.WriteEventLogWithNoException("MeeServer", "The security token could not be authenticated or authorized.", EventLogEntryType.Error);

                var st = new StackTrace();
                Utility.WriteEventLogWithNoException("MeeServer", st.ToString(), EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                Utility.WriteEventLogWithNoException("MeeServer", ex.ToString(), EventLogEntryType.Error);
            }

            // Always throws. The caller gets a SecurityFault with FailedAuthenticationCode, even
            // when the event log writes fail.
            throw new SecurityFault("The security token could not be authenticated or authorized.", SecurityFault.FailedAuthenticationCode);
        }
    #endregion
    }
}
