/*
 * Reads and writes the client's settings and builds the local paths and remote URLs used for
 * signature updates. Identity, policy, group and registration values live in SCComm.xml, and the
 * last scan's time and result live in SCCommInfo.xml, both under the SCComm root directory. Each
 * access opens the file anew through ConfigFileHelper, and a read returns null when the file is
 * absent. File names, update URL templates and the remote host come from appSettings, most with
 * built-in defaults when a setting is missing or empty. A server address change goes through
 * SetServerAddress, which may test the new host before RemoteHost writes it to the service's
 * config file and caches it.
 */
using System;
using SC.Common;
using System.IO;
using System.Configuration;

namespace DALRITRO.Client.SCComm
{
    internal class ClientConfigTool
    {
        //Config names
        private const string CLIENT_CONFIG_NAME = "Client";
        private const string POLICY_CONFIG_NAME = "Policy";
        private const string SIGNATURE_PATH_CONFIG_NAME = "SignaturePath";

        private const string VERSION_FILE_CONFIG_NAME = "VersionFile";
        private const string DATA_FILE_CONFIG_NAME = "DataFile";
        private const string META_FILE_CONFIG_NAME = "MetaFile";

        private const string CLIENT_VERSION_FILE_CONFIG_NAME = "ClientVersionFile";
        private const string MBAE_VERSION_FILE_CONFIG_NAME = "MBAEVersionFile";

        private const string CLIENTGROUP_CONFIG_NAME = "Group";
        private const string REGISTERRESULT_CONFIG_NAME = "RegisterResult";

        private const string LAST_SCAN_TIME_CONFIG_NAME = "LastScanTime";
        private const string LAST_SCAN_RESULT_CONFIG_NAME = "LastScanResult";

        /// <summary>
        /// Cache for RemoteHost; it is null until the first read or set, and is refilled from
        /// appSettings whenever it is still null or empty.
        /// </summary>
        private static string _RemoteHost;

        /// <summary>
        /// Writes one named value into SCComm.xml; a new helper is built on each call, so nothing
        /// is held between writes.
        /// </summary>
        private static void SaveConfiguration(string configName, string configValue)
        {
            ConfigFileHelper configHelper = new ConfigFileHelper(Path.Combine(SccommConsts.SccommRootDir, "SCComm.xml"), false);
            configHelper.SetAppSetting(configName, configValue);
        }

        private static string GetConfiguration(string configName)
        {
            // Stays null when SCComm.xml does not exist, so callers such as HasClient treat a
            // missing file like a missing value.
            string configValue = null;
            string configfile = Path.Combine(SccommConsts.SccommRootDir, "SCComm.xml");
            if (File.Exists(configfile))
            {
                ConfigFileHelper configHelper = new ConfigFileHelper(configfile, true);
                configValue = configHelper.GetAppSetting(configName);
            }
            return configValue;
        }

        /// <summary>
        /// Works like SaveConfiguration but targets SCCommInfo.xml, which holds only the last-scan
        /// values.
        /// </summary>
        private static void SaveClientInfo(string configName, string configValue)
        {
            ConfigFileHelper configHelper = new ConfigFileHelper(Path.Combine(SccommConsts.SccommRootDir, "SCCommInfo.xml"), false);
            configHelper.SetAppSetting(configName, configValue);
        }

        private static string GetClientInfo(string configName)
        {
            string configValue = null;
            string configfile = Path.Combine(SccommConsts.SccommRootDir, "SCCommInfo.xml");
            if (File.Exists(configfile))
            {
                ConfigFileHelper configHelper = new ConfigFileHelper(configfile, true);
                configValue = configHelper.GetAppSetting(configName);
            }
            return configValue;
        }

        public static bool HasClient()
        {
            // True only when the Client value exists and is non-empty; it does not check that the
            // value parses as a Guid.
            return !String.IsNullOrEmpty(ClientConfigTool.GetConfiguration(CLIENT_CONFIG_NAME));
        }

        public static Guid ClientID
        {
            get
            {
                if (ClientConfigTool.HasClient())
                {
                    // The value is read a second time here; a non-empty value that is not a valid
                    // Guid makes the Guid constructor throw FormatException.
                    return new Guid(GetConfiguration(CLIENT_CONFIG_NAME));
                }
                else
                {
                    // Reached when the file is missing or the Client value is null or empty.
                    throw new Exception(GlobalStrings.ClientConfigurationIsEmpty_Message);
                }

            }
            set
            {
                ClientConfigTool.SaveConfiguration(CLIENT_CONFIG_NAME, value.ToString());
            }
        }

        public static string PolicySummary
        {
            get { return GetConfiguration(POLICY_CONFIG_NAME); }
            set { ClientConfigTool.SaveConfiguration(POLICY_CONFIG_NAME, value); }
        }

        public static Guid? ClientGroup
        {
            get
            {
                Guid? groupID = null;
                string groupIDString = GetConfiguration(CLIENTGROUP_CONFIG_NAME);
                if (!String.IsNullOrEmpty(groupIDString))
                {
                    // A malformed stored value is swallowed and reported as no group, whereas
                    // ClientID throws in the same case.
                    try
                    {
                        groupID = new Guid(groupIDString);
                    }
                    catch { }
                }
                return groupID;
            }
            set
            {
                if (value.HasValue)
                {
                    ClientConfigTool.SaveConfiguration(CLIENTGROUP_CONFIG_NAME, value.ToString());
                }
                else
                {
                    // Clearing stores an empty string, which the getter reads back as null.
                    ClientConfigTool.SaveConfiguration(CLIENTGROUP_CONFIG_NAME, "");
                }
            }
        }

        public static string RegisterResult
        {
            set
            {
                // Newlines become spaces so the stored value stays on one line; this class
                // provides no getter for it.
                ClientConfigTool.SaveConfiguration(REGISTERRESULT_CONFIG_NAME, value.Replace(Environment.NewLine, " "));
            }
        }

        public static string SignaturePath
        {
            get
            {
                String signatureCacheRoot = ConfigurationManager.AppSettings[SIGNATURE_PATH_CONFIG_NAME];
                // With an empty second part, Path.Combine returns the common data path itself; if
                // the setting is a rooted path, Path.Combine returns that path alone.
                if (signatureCacheRoot == null) signatureCacheRoot = "";
                return Path.Combine(ClientConsts.ClientCommonDataPath, signatureCacheRoot);
            }
        }

        public static string SignatureVersionFilePath
        {
            get
            {
                // Each signature file property falls back to a fixed name when its setting is
                // missing or empty, then places that name under SignaturePath.
                string versionFileName = ConfigurationManager.AppSettings[VERSION_FILE_CONFIG_NAME];
                if (String.IsNullOrEmpty(versionFileName))
                {
                    versionFileName = "version.check";
                }
                return Path.Combine(SignaturePath, versionFileName);
            }
        }

        public static string SignatureFilePath
        {
            get
            {
                string dataFileName = ConfigurationManager.AppSettings[DATA_FILE_CONFIG_NAME];
                if (String.IsNullOrEmpty(dataFileName))
                {
                    dataFileName = "rules.new";
                }
                return Path.Combine(SignaturePath, dataFileName);

            }
        }

        public static string SignatureMetaPath
        {
            get
            {
                string metaFileName = ConfigurationManager.AppSettings[META_FILE_CONFIG_NAME];
                if (String.IsNullOrEmpty(metaFileName))
                {
                    metaFileName = "rules.new.yaml";
                }
                return Path.Combine(SignaturePath, metaFileName);
            }
        }

        public static string ClientVersionFilePath
        {
            get
            {
                string versionFileName = ConfigurationManager.AppSettings[CLIENT_VERSION_FILE_CONFIG_NAME];
                if (String.IsNullOrEmpty(versionFileName))
                {
                    versionFileName = "ClientVersion.txt";
                }
                // Unlike the signature files, the client version file sits under the SCComm root
                // directory, not under SignaturePath.
                return Path.Combine(SccommConsts.SccommRootDir, versionFileName);
            }
        }

        public static string DefaultInternetUpdateServer
        {
            get
            {
                string server = ConfigurationManager.AppSettings["InternetUpdateServer"];
                if (String.IsNullOrEmpty(server))
                {
                    // Fallback host used when the InternetUpdateServer setting is missing or
                    // empty.
                    server = "data-cdn.update-server.example";
                }
                return server;
            }
        }

        private static string DefaultInternetUpdateServerUrl
        {
            get
            {
                string remoteUrl = ConfigurationManager.AppSettings["InternetUpdateServerUrl"];
                if (String.IsNullOrEmpty(remoteUrl))
                {
                    // The {0} placeholder receives a bare host name in the three
                    // GetInternetSignature methods.
                    remoteUrl = "https://{0}/v1/database/rules";
                }

                return remoteUrl;
            }
        }

        public static string GetInternetSignatureCheckFile(string server)
        {
            // A value without an http prefix is treated as a bare host and placed into the default
            // URL template, which supplies the scheme and the rules path; a value already starting
            // with http is used as given.
            if (!server.StartsWith("http", StringComparison.InvariantCultureIgnoreCase))
            {
                server = string.Format(DefaultInternetUpdateServerUrl, server);
            }

            // Only one trailing slash is removed, so the '{0}/...' templates do not produce a
            // double slash.
            if (server.EndsWith("/"))
            {
                server = server.Substring(0, server.Length - 1);
            }
            
            string fileUrl = ConfigurationManager.AppSettings["InternetSignatureCheckFile"];
            if (String.IsNullOrEmpty(fileUrl))
            {
                fileUrl = "{0}/version.chk";
            }
            // With a bare host and the default templates, the result is the default rules URL
            // followed by /version.chk.
            return string.Format(fileUrl, server);
        }

        public static string GetInternetSignatureDataFile(string server, string version)
        {
            // Applies the same normalization as GetInternetSignatureCheckFile, but this prefix
            // test uses the current culture rather than the invariant culture.
            if (!server.StartsWith("http", StringComparison.CurrentCultureIgnoreCase))
            {
                server = string.Format(DefaultInternetUpdateServerUrl, server);
            }

            if (server.EndsWith("/"))
            {
                server = server.Substring(0, server.Length - 1);
            }

            string fileUrl = ConfigurationManager.AppSettings["InternetSignatureDataFile"];
            if (String.IsNullOrEmpty(fileUrl))
            {
                fileUrl = "{0}/data/rules.{1}.ref";
            }
            // For version 42 with the default templates, the result ends in /data/rules.42.ref.
            return string.Format(fileUrl, server, version);
        }

        public static string GetInternetSignatureMetaFile(string server, string version)
        {
            if (!server.StartsWith("http", StringComparison.CurrentCultureIgnoreCase))
            {
                server = string.Format(DefaultInternetUpdateServerUrl, server);
            }

            if (server.EndsWith("/"))
            {
                server = server.Substring(0, server.Length - 1);
            }

            // Differs from the data file method only in the setting name and the .ref.yaml suffix.
            string fileUrl = ConfigurationManager.AppSettings["InternetSignatureMetaFile"];
            if (String.IsNullOrEmpty(fileUrl))
            {
                fileUrl = "{0}/data/rules.{1}.ref.yaml";
            }
            return string.Format(fileUrl, server, version);
        }

        public static string RemoteHost
        {
            get
            {
                // An empty cache is refilled from the remoteHost setting on each read until a
                // non-empty value is obtained; the result is still null if the setting is absent.
                if (String.IsNullOrEmpty(_RemoteHost))
                {
                    _RemoteHost = ConfigurationManager.AppSettings["remoteHost"];
                }

                return _RemoteHost;
            }
            set
            {
                if (String.IsNullOrEmpty(value))
                {
                    throw new ArgumentNullException("value");
                }

                // The config file is written only when the host differs ignoring case, and the
                // cache is updated after the write, so a throwing write leaves the old value
                // cached.
                if (!String.Equals(value, _RemoteHost, StringComparison.OrdinalIgnoreCase))
                {
                    new ClientServiceAppConfigFileHelper(SccommConsts.SccommExeDirectory).SetRemoteHost(value);
                    _RemoteHost = value;
                }
            }
        }

        /// <summary>
        /// Returns true only when the host part of RemoteHost has actually been replaced and saved.
        /// </summary>
        public static bool SetServerAddress(string serverAddress, bool forceClientsToUseUpdatedServerAddress)
        {
            if (String.IsNullOrEmpty(serverAddress))
            {
                throw new ArgumentNullException("serverAddress");
            }

            // UriBuilder keeps the scheme, port and path of the current RemoteHost, and only the
            // host is swapped later; a null or unparseable RemoteHost makes this constructor
            // throw.
            UriBuilder uriBuilder = new UriBuilder(RemoteHost);

            //Only save new address when it is different, and either able to connect or forced
            bool addressChanged = !String.Equals(uriBuilder.Host, serverAddress, StringComparison.OrdinalIgnoreCase);

            // The non-short-circuit | runs the connection test, with its logging, even when the
            // change is forced, while && skips the test when the host is unchanged. Example: with
            // current host hostA, the new address HOSTA compares equal, so the method returns
            // false without a test; a new address hostB that fails the test is still saved when
            // forced.
            var connectionSuccessful = addressChanged
                && (TestServerAddressConnection(serverAddress) | forceClientsToUseUpdatedServerAddress);
               
            if (connectionSuccessful)
            {
                uriBuilder.Host = serverAddress;
                // Assigning RemoteHost persists the rebuilt URI through the setter, which also
                // updates the cache.
                RemoteHost = uriBuilder.ToString();
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Treats any non-empty response body as success, fetched from the current RemoteHost URI
        /// with only the host replaced; exceptions such as network or HTTP errors are logged and
        /// yield false.
        /// </summary>
        private static bool TestServerAddressConnection(string serverAddress)
        {
            try
            {
                UriBuilder uriBuilder = new UriBuilder(RemoteHost);
                uriBuilder.Host = serverAddress;
                Logger.Instance.Info("Testing connectivity to new Server Address [{0}]", uriBuilder.ToString());
                WebClientWithDecompression client = new WebClientWithDecompression();
                byte[] data = client.DownloadData(uriBuilder.ToString());
                bool Success = (data.Length > 0);
                if (Success)
                {
                    Logger.Instance.Info("Suceeded connecting to new Server Address [{0}]", uriBuilder.ToString());
                }
                else
                {
                    Logger.Instance.Info("Failed connecting to new Server Address [{0}]", uriBuilder.ToString());
                }
                return Success;
            }
            catch (System.Exception ex)
            {
                Logger.Instance.Error("Failed to Connect to URL {0}{1}", Environment.NewLine, ex);
                return false;
            }
        }

        public static string GetNetworkShareSignatureCheckFile(string path)
        {
            // One trailing backslash is dropped so the '{0}\...' templates do not double it.
            if (path.EndsWith("\\"))
            {
                path = path.Substring(0, path.Length - 1);
            }

            string fileUrl = ConfigurationManager.AppSettings["NetwrokShareSignatureCheckFile"];
            if (String.IsNullOrEmpty(fileUrl))
            {
                fileUrl = "{0}\\version.chk";
            }
            return string.Format(fileUrl, path);
        }

        public static string GetNetworkShareSignatureDataFile(string path, string version)
        {
            if (path.EndsWith("\\"))
            {
                path = path.Substring(0, path.Length - 1);
            }

            string fileUrl = ConfigurationManager.AppSettings["NetwrokShareSignatureDataFile"];
            if (String.IsNullOrEmpty(fileUrl))
            {
                fileUrl = "{0}\\data\\rules.{1}.ref";
            }
            // For version 7 with the default template, the result is the share path followed by
            // \data\rules.7.ref.
            return string.Format(fileUrl, path, version);
        }

        public static string GetNetworkShareSignatureMetaFile(string path, string version)
        {
            if (path.EndsWith("\\"))
            {
                path = path.Substring(0, path.Length - 1);
            }

            string fileUrl = ConfigurationManager.AppSettings["NetwrokShareSignatureMetaFile"];
            if (String.IsNullOrEmpty(fileUrl))
            {
                fileUrl = "{0}\\data\\rules.{1}.ref.yaml";
            }
            // Differs from the data file method only in the setting name and the .ref.yaml suffix.
            return string.Format(fileUrl, path, version);
        }

        public static DateTime? LastScanTime
        {
            get
            {
                DateTime? time = null;
                string timeString = GetClientInfo(LAST_SCAN_TIME_CONFIG_NAME);
                DateTime lastScanTime;
                // An empty or unparseable stored value yields null rather than an exception.
                if (timeString != null && timeString != "" && DateTime.TryParse(timeString, out lastScanTime))
                {
                    time = lastScanTime;
                }
                return time;
            }
            set
            {
                if (value.HasValue)
                {
                    // The time is written with DateTime's default ToString and read back with
                    // TryParse, both of which use the current culture.
                    ClientConfigTool.SaveClientInfo(LAST_SCAN_TIME_CONFIG_NAME, value.ToString());
                }
                else
                {
                    // Clearing stores an empty string, which the getter turns into null.
                    ClientConfigTool.SaveClientInfo(LAST_SCAN_TIME_CONFIG_NAME, "");
                }
            }
        }

        public static string LastScanResult
        {
            get
            {
                // Null when SCCommInfo.xml is missing or the value was never set.
                return GetClientInfo(LAST_SCAN_RESULT_CONFIG_NAME);
            }
            set
            {
                ClientConfigTool.SaveClientInfo(LAST_SCAN_RESULT_CONFIG_NAME, value);
            }
        }

    }
}
