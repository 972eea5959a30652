/*
 * Works out the registry keys, install folders and executable paths of the anti-malware client and
 * the anti-exploit component, plus the folders and file names the communicator service uses. The
 * machine keys take the Wow6432Node view whenever Utility.Is32OS reports a 64-bit system. The
 * install folder properties read the registry on every call. The executable-path fields are
 * computed once, during static initialisation, so they stay empty for the life of the process if
 * the product was not installed at that moment. The per-user key is built lazily from the current
 * user's SID and cached until it is cleared through its setter.
 */
using Microsoft.Win32;
using System;

using SC.Common;
using System.IO;

namespace DALRITRO.Client.SCComm
{
    class ClientConsts
    {
        /// <summary>
        /// When Is32OS returns false, the path goes through Wow6432Node, so a 64-bit system reads
        /// the 32-bit registry view of the key.
        /// </summary>
        public static readonly string ClientHLMKey = Utility.Is32OS() ? @"HKEY_LOCAL_MACHINE\SOFTWARE\Draberia' Anti-Malware" : @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Draberia' Anti-Malware";
        private static string _clientHCUKey = string.Empty;
        public static string ClientHCUKey
        {
            get
            {
                // An empty string means the key is not yet resolved. If the SID lookup returns
                // empty, the field stays empty and the next read tries again. SCCommService clears
                // it on session logoff so that the next user's SID is used.
                if(_clientHCUKey.Length == 0)
                {
                    string sid = ClientHostInfo.GetUserSID();
                    if(sid.Length > 0)
                    {
                        _clientHCUKey = string.Format(@"HKEY_USERS\{0}\Software\Draberia' Anti-Malware", sid);
                    }
                }
                return _clientHCUKey;
            }
            set { _clientHCUKey = value; }
        }

        /*
         * Draberia's Anti-Malware Install path
         *
         */
        public const string DirName = @"Draberia\Draberia' Anti-Malware";
        public static string MBAMPathDir
        {
            get
            {
                // Registry.GetValue returns null when the key is missing and the supplied
                // empty-string default when only the value is missing. Both cases end up as an
                // empty string here.
                object value = Registry.GetValue(ClientHLMKey, "InstallPath", string.Empty);
                if (value != null)
                {
                    return value.ToString();
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Static field initialisers run top to bottom, so ClientHLMKey is already set when this
        /// registry read happens. For example, InstallPath "C:\P" makes ClientExecFileName
        /// "C:\P\mbam.exe".
        /// </summary>
        private static readonly bool IsMBAMInstalled = MBAMPathDir != string.Empty;
        public static readonly string ClientExecFileName = IsMBAMInstalled ? Path.Combine(MBAMPathDir, @"mbam.exe") : string.Empty;
        public static readonly string ClientGUIExecFileName = IsMBAMInstalled ? Path.Combine(MBAMPathDir, @"mbamgui.exe") : string.Empty;
        public static readonly string ClientAPIExecFileName = IsMBAMInstalled ? Path.Combine(MBAMPathDir, @"mbamapi.exe") : string.Empty;
        public static readonly string ClientLanguageDirName = IsMBAMInstalled ? Path.Combine(MBAMPathDir, @"Languages") : string.Empty;

        public const string CorporateKeyPath = @"SOFTWARE\Draberia' Anti-Malware";
        public const string CorporateValueName = "corporate";
        public const uint CorporateValueData = 1;
        public static readonly string ClientCommonDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Draberia\Draberia' Anti-Malware");
        public const int ExecutionTimeout = 120000;
    }

    class SccommConsts
    {
        public const string SCCOMMROOT_DIR_NAME = "sccomm";
        /// <summary>
        /// Root for the service's own data: Program writes logs to its Logs subfolder and looks
        /// here last for SCComm.xml.
        /// </summary>
        public static readonly string SccommRootDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), SCCOMMROOT_DIR_NAME);
        /// <summary>
        /// Folder of the running assembly. Program looks here first for both configuration file
        /// names.
        /// </summary>
        static public readonly string SccommExeDirectory = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        public const string SCCOMMCONFI_FILENAME = "SCComm.xml";
        public const string SCCOMMCONFI_DEFAULT_FILENAME = "SCComm.exe.config";
        public const string SCCOMMINFO_FILENAME = "SCCommInfo.xml";
    }

    class MBAEPathConsts
    {
        public const string DirName = @"Draberia Anti-Exploit";
        public static readonly string MBAEHLMKey = Utility.Is32OS() ? @"HKEY_LOCAL_MACHINE\SOFTWARE\Draberia Anti-Exploit" : @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Draberia Anti-Exploit";

        public static string MBAERootDir
        {
            get
            {
                object value = Registry.GetValue(MBAEHLMKey, "path", string.Empty);
                if (value != null)
                {
                    return value.ToString();
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Same one-time check as for the client: an empty "path" value leaves both executable
        /// names empty for the life of the process.
        /// </summary>
        private static readonly bool IsMBAEInstalled = MBAERootDir != string.Empty;
        public static readonly string MBAEExecFileName = IsMBAEInstalled ? Path.Combine(MBAERootDir, @"mbae.exe") : string.Empty;
        public static readonly string MBAEAPIExecFileName = IsMBAEInstalled ? Path.Combine(MBAERootDir, @"mbae-cli.exe") : string.Empty;
    }
}
