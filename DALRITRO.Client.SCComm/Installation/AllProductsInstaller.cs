/*
 * Installs, registers and uninstalls up to three bundled products by running their silent setup or
 * uninstall executables, recording their state under HKLM. Install must run first because it loads
 * coreinst.xml into coreInstallConfig, which DoInstallProduct and IsNoStartMenuIcon read. For each
 * product Install builds a ProductToInstallInfo carrying a configuration key, a result key, a
 * version-check delegate and a register delegate. InstallProduct drives them in turn: decide, run
 * setup, store the exit code, register. Registering sets a per-product flag under ClientKeyPath,
 * and Uninstall only runs a product's uninstaller when that flag is set and its executable is
 * found through the registry.
 */
using Microsoft.Win32;
using DALRITRO.Common;
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.ServiceProcess;
using X64RegOps;

namespace DALRITRO.Client.SCComm.Installation
{
    /// <summary>
    /// Instances hold the installer directory for their whole life; coreInstallConfig stays null
    /// until Install has run, while Uninstall works from the registry alone.
    /// </summary>
    public class AllProductsInstaller
    {
        /// <summary>
        /// Holds one DWORD install flag per product, named by the AlertProducts value's ToString,
        /// plus the ClientVersion string; flags are written by AddInstallFlag and cleared by
        /// UninstallProduct.
        /// </summary>
        public const string ClientKeyPath = @"SOFTWARE\Malwarebytes' Managed Client";
        private const string MBAMCorporateKeyPath = @"SOFTWARE\Malwarebytes' Anti-Malware";
        private const string MBAECorporateKeyPath = @"SOFTWARE\Malwarebytes Anti-Exploit";
        private const string MELRETROCorporateKeyPath = @"SOFTWARE\Malwarebytes Anti-Ransomware";
        private const string IDValueName = "ID";
        private const string KeyValueName = "Key";
        private const string ClientVersionValueName = "ClientVersion";
        private const string ClientInstallFiles = "ClientInstallFiles";
        /// <summary>
        /// Name of the ransomware product's entry under the Windows Uninstall key; it is read and
        /// deleted through the X64RegOps wrapper rather than Microsoft.Win32.
        /// </summary>
        private const string MELRETRORegistryKey = "{bebf7481-07c5-42f5-941e-2e9f78a76d56}_is1";
        /// <summary>
        /// Set only inside Install; DoInstallProduct and IsNoStartMenuIcon dereference it without a
        /// check, so they depend on Install having assigned it first.
        /// </summary>
        private DALRITRO.Common.ConfigFileHelper coreInstallConfig;
        private string _msiDirectory;

        /// <summary>
        /// Default Constructor - Assumes the msi folder and messages are located in the same directory as the calling process assembly
        /// </summary>
        public AllProductsInstaller()
        {
            // Unlike the other constructor, this one does not check that the directory exists; a
            // missing folder surfaces later when Install looks for coreinst.xml.
            _msiDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// Constructor takes the folder where the installation files are located
        /// </summary>
        /// <param name="MsiDirectory">Directory where the installation files are located</param>
        public AllProductsInstaller(string MsiDirectory)
        {
            // A null or empty argument falls back to the executing assembly's folder, and either
            // choice must exist or the constructor throws.
            if (string.IsNullOrEmpty(MsiDirectory))
            {
                _msiDirectory =
                    Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }
            else
            {
                _msiDirectory = MsiDirectory;
            }

            if (!Directory.Exists(_msiDirectory))
            {
                throw new DirectoryNotFoundException("Unable to locate installers directory, you may not have access to it or it no longer exists");
            }
        }

        /// <summary>
        /// Installs all the Malwarebytes defined as default by the configuration
        /// </summary>
        public void Install()
        {
            // Collects the names of services to start at the end; a product adds its name only
            // when its configuration setting is enabled, whatever the install outcome.
            IList<string> servicesToStart = new List<string>();
            // This folder, distinct from _msiDirectory, is where SCComm.exe is versioned and where
            // coreinst.result receives each setup's exit code.
            var scCommPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            if (string.IsNullOrEmpty(scCommPath)) { throw new ArgumentNullException("Target directory is not supplied"); }

            Logger.Instance.Info("***** Beginning Installation process *****");
            Logger.Instance.Info(
                $"{MethodBase.GetCurrentMethod().Name} - SCComm Installation Path: \"{scCommPath}\"");
            Logger.Instance.Info(
                $"{MethodBase.GetCurrentMethod().Name} - Product Installer Path: \"{_msiDirectory}\"");

            var msiFolder = new DirectoryInfo(_msiDirectory);

            // coreinst.xml in the installer directory supplies every Enable* setting and
            // NoStartMenuIcon; without it nothing is installed.
            var filePath = Path.Combine(_msiDirectory, "coreinst.xml");
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("Unable to locate installation configuration file");
            }
            // Entries under this key are removed near the end of Install for each enabled product.
            const string corporateProductRegKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

            var doInstall = new DALRITRO.Common.ConfigFileHelper(filePath, true);
            // Must be assigned before the first InstallProduct call, since DoInstallProduct and
            // IsNoStartMenuIcon read this field.
            coreInstallConfig = doInstall;
            Logger.Instance.Info("\tInstall Products");


            // Products are handled in a fixed order: core, then exploit, then the tray launch,
            // then ransomware.
            var mbamArgs = new ProductToInstallInfo("EnableMBAM", "EnableMBAMResult",
                AlertProducts.Core, _msiDirectory, "coreinst.exe",
                RequireInstallCoreClient, RegisterCoreClient);

            // mbamArgs.IsEnabled is filled in here and read again when deciding which registry
            // entries to remove and which services to start.
            InstallProduct(scCommPath, mbamArgs);

            var mbaeArgs = new ProductToInstallInfo("EnableMBAE", "EnableMBAEResult",
                AlertProducts.Exploit, _msiDirectory, "mbae-setup.exe",
                RequireInstallMbae, RegisterMBAE);

            InstallProduct(scCommPath, mbaeArgs);

            // Runs after the exploit setup so that, if mbae.exe now exists and no process of that
            // name is running, it is launched.
            StartMBAETray();

            // True when the OS major version is above 5, for example 6 or 10; on major version 5
            // or lower the ransomware product is skipped entirely.
            var environment64 = Environment.OSVersion.Version.Major > 5;
            if (environment64)
            {
                // Opens HKLM through the X64RegOps wrapper; the opened subkey handle is then
                // wrapped in a second X64RegistryKey to read InstallLocation.
                var _32X64RegistryKey = new X64RegOps.X64RegistryKey(X64RegOps.RegistryInterop.HKEY_LOCAL_MACHINE);
                var uninstallPath32 = corporateProductRegKey + $"\\{MELRETRORegistryKey}";
                UIntPtr phkResult;
                _32X64RegistryKey.Open(uninstallPath32, out phkResult);
                X64RegOps.X64RegistryKey _3232x64RegistryKey = new X64RegOps.X64RegistryKey(phkResult);
                // A null or empty InstallLocation skips the pre-install uninstall below.
                var melretroPath = _3232x64RegistryKey.GetRegkeyValue("InstallLocation");
                // Any ransomware product already registered is uninstalled before the bundled
                // setup runs, when that setup will install it, so the install starts from a fresh product.
                if (!string.IsNullOrEmpty(melretroPath) && DoInstallProduct("EnableMELRETRO") == true && RequireInstallMelretro(_msiDirectory))
                {
                    // No registry key path is passed, so this only runs unins000.exe, clears the
                    // Ransom flag and removes the folder if Utility.GetDirectoryLength reports 0.
                    UninstallProduct(melretroPath, AlertProducts.Ransom);
                }
                var melretroArgs = new ProductToInstallInfo("EnableMELRETRO", "EnableMELRETROResult",
                    AlertProducts.Ransom, _msiDirectory, "melretro-setup.exe",
                    RequireInstallMelretro, RegisterMELRETRO);

                InstallProduct(scCommPath, melretroArgs);
                // IsEnabled was set by InstallProduct from EnableMELRETRO; null (setting missing)
                // or false skips recording the path and adding the service.
                if (melretroArgs.IsEnabled != null)
                {
                    if ((bool)melretroArgs.IsEnabled)
                    {
                        UIntPtr phkResultInner;
                        // Reopened after the setup has run, so InstallLocation reflects the
                        // install just made rather than the value read before it.
                        _32X64RegistryKey.Open(uninstallPath32, out phkResultInner);
                        X64RegOps.X64RegistryKey _32x64RegistryKeyInner = new X64RegOps.X64RegistryKey(phkResultInner);
                        var melretroPathInner = _32x64RegistryKeyInner.GetRegkeyValue("InstallLocation");
                        if (!string.IsNullOrEmpty(melretroPathInner))
                        {
                            // Copies the location into MELRETROCorporateKeyPath's InstallPath,
                            // which Uninstall later reads to find mbarw.exe; this happens whenever
                            // the product is enabled, even if setup was skipped.
                            AddMelretroInstallPath(melretroPathInner);
                            // RegDeleteKeyEx is tried first; only if it reports failure does
                            // RegDeleteTree remove the entry together with any subkeys, the same
                            // pattern DeleteRegistryKey uses.
                            if (!_32X64RegistryKey.RegDeleteKeyEx(uninstallPath32)) //if not existed does not matter
                            {
                                _32X64RegistryKey.RegDeleteTree(uninstallPath32);
                            }
                        }
                        servicesToStart.Add("MB3Service");
                    }
                }
            }

            // An empty version, such as when SCComm.exe is absent from scCommPath, makes
            // AddClientVersionInfo write nothing.
            AddClientVersionInfo(GetSCCommVersion(scCommPath));

            Logger.Instance.Info($"{MethodBase.GetCurrentMethod().Name} - Remove product registry keys");

            using RegistryKey uninstallKey = Registry.LocalMachine.OpenSubKey(corporateProductRegKey, true);
            // uninstallKey may be null if the Uninstall key cannot be opened for writing;
            // DeleteSubKey then returns false without deleting anything.
            try
            {
                if (mbamArgs.IsEnabled != null)
                {
                    if ((bool)mbamArgs.IsEnabled)
                    {
                        // The service name is added before the deletion, so a failure caught below
                        // still leaves the service in the list to be started.
                        servicesToStart.Add("MBAMService");
                        // DeleteSubKey removes only the first subkey whose name starts with this
                        // text, ignoring case; for example a term "Abc" would match a subkey
                        // "Abc_is1".
                        DeleteSubKey(uninstallKey, @"Malwarebytes' Anti-Malware");
                    }
                }
            }
            catch (Exception ee)
            {
                Logger.Instance.Warn(
                    $"An error occurred while removing MBAM registry key: {ee}");
            }

            try
            {
                if (mbaeArgs.IsEnabled != null)
                {
                    if ((bool)mbaeArgs.IsEnabled)
                    {
                        servicesToStart.Add("MbaeSvc");
                        DeleteSubKey(uninstallKey, @"Malwarebytes Anti-Exploit");

                        // These two deletions use exact names through the X64RegOps wrapper,
                        // unlike the prefix match above, so both the plain and the _is1 entries
                        // are covered.
                        var mbaeKeyPath2 = corporateProductRegKey + @"\Malwarebytes Anti-Exploit";
                        DeleteRegistryKey(mbaeKeyPath2);

                        mbaeKeyPath2 = corporateProductRegKey + @"\Malwarebytes Anti-Exploit_is1";
                        DeleteRegistryKey(mbaeKeyPath2);
                    }
                }
            }
            catch (Exception ee)
            {
                Logger.Instance.Warn(
                    $"An error occurred while removing MBAE registry key: {ee}");
            }
            // Each collected name is checked as a running process and, if absent, started as a
            // service; failures are logged rather than thrown, so Install still completes.
            VerifyAllProcessesRunning(servicesToStart.ToArray());
            Logger.Instance.Info($"{MethodBase.GetCurrentMethod().Name} - Product installation complete");
        }

        /// <summary>
        /// Returns nothing; callers read the outcome from productToInstall.IsEnabled, the log and
        /// coreinst.result.
        /// </summary>
        private void InstallProduct(string sourcePath, ProductToInstallInfo productToInstall)
        {
            Logger.Instance.Info($"{MethodBase.GetCurrentMethod().Name} - *** Begin Installation of {productToInstall.Product}");

            // Stored on the info object so Install can later tell a disabled product (false), an
            // unset one (null) and an enabled one (true).
            productToInstall.IsEnabled = this.DoInstallProduct(productToInstall.ConfigurationFileKey);

            var noError = false;

            // Installation runs only when the configuration value is present and non-zero and the
            // product's version check asks for it. A missing value (null) or "0" falls to the else
            // branch, which sets noError, but Register runs only for an enabled product.
            if (productToInstall.IsEnabled != null && (bool)productToInstall.IsEnabled &&
                productToInstall.InstallationRequired(productToInstall.InstallerPath))
            {
                Logger.Instance.Info($"{MethodBase.GetCurrentMethod().Name} - Install {productToInstall.Product}");

                var installerFullPath = Path.Combine(productToInstall.InstallerPath, productToInstall.InstallerFileName);
                // A missing setup executable for an enabled product that needs installing aborts
                // the whole Install with an exception.
                if (!File.Exists(installerFullPath))
                {
                    throw new FileNotFoundException($"Unable to locate the installation file for {productToInstall.Product}");
                }

                // Passed to setup as the restart exit code so an install that needs a reboot
                // returns 101 instead of a failure code, and is counted as success below.
                var rebootExit = 101;
                // With NoStartMenuIcon missing or not "0" the arguments become `/NOICONS /tasks=""
                // /verysilent /SUPPRESSMSGBOXES /LOG /NORESTART /RESTARTEXITCODE=101`; with "0"
                // the first two switches are dropped.
                var cmdline = $@"{(this.IsNoStartMenuIcon ? "/NOICONS /tasks=\"\" " : "")}" + "/verysilent /SUPPRESSMSGBOXES" +
                              $" /LOG /NORESTART /RESTARTEXITCODE={rebootExit}";
                // Blocks until setup exits; -1 means the process could not be started or awaited.
                var exceptionCode = RunCommandLine(installerFullPath, cmdline);

                // A sourcePath beginning with a backslash, such as a UNC path like \\server\share,
                // skips writing coreinst.result; otherwise the exit code is stored under the
                // product's ResultFileKey.
                if (!sourcePath.StartsWith(@"\"))
                {
                    var thePath = Path.Combine(sourcePath, "coreinst.result");
                    var resHelper = new ConfigFileHelper(thePath, false);
                    resHelper.SetAppSetting(productToInstall.ResultFileKey, exceptionCode.ToString());
                }

                Logger.Instance.Info($"{productToInstall.Product} installation exit code: {exceptionCode}");

                // Exit code 0 or 101 counts as success; any other value, including -1, leaves
                // noError false so Register is skipped.
                if (exceptionCode == 0 || exceptionCode == rebootExit)
                {
                    noError = true;
                    Logger.Instance.Info(
                        $"{productToInstall.Product} installation success. Reboot required? {exceptionCode == rebootExit}.");
                }
                else
                {
                    Logger.Instance.Error($"{productToInstall.Product} installation failure.");
                }
            }
            else
            {
                // Also reached when the product is disabled or its setting is unset, not only when
                // the version check declines an install.
                noError = true;
                var printMsg = $"{productToInstall.Product} is already installed.";
                Logger.Instance.Info($"{MethodBase.GetCurrentMethod().Name} - {printMsg}");
            }

            // Register runs after a successful install or when the version check skipped setup; it
            // writes the install flag that Uninstall later requires.
            if (noError && productToInstall.IsEnabled == true)
            {
                Logger.Instance.Info($"{MethodBase.GetCurrentMethod().Name} - Register");
                productToInstall.Register();
            }

            Logger.Instance.Info($"{MethodBase.GetCurrentMethod().Name} - *** {productToInstall.Product} Installation Completed {(noError ? "Successfully" : "Failure")}");
        }

        /// <summary>
        /// Uninstalls all the Malwarebytes defined as default by the configuration
        /// </summary>
        public void Uninstall()
        {
            // Needs no coreInstallConfig, so it can run on an instance where Install was never
            // called.
            Logger.Instance.Info("***** Beginning Uninstallation process *****");
            string mbamPath,
                mbaePath,
                melretroPath;
            // GetProductPath reads the InstallPath value; an empty path or a missing mbam.exe
            // under it means nothing is removed.
            if (RequireUninstallProduct(GetProductPath, "mbam.exe", MBAMCorporateKeyPath, "InstallPath", out mbamPath))
            {
                Logger.Instance.Info("MBAM exists, uninstall");
                // Returns 0 when the flag or ClientKeyPath is missing; Convert.ToBoolean treats
                // any nonzero int as true, so a flag of 1 proceeds and 0 skips.
                var flag = GetInstallFlag(AlertProducts.Core);
                Logger.Instance.Info($@"MBAM flag: {flag}");
                if (Convert.ToBoolean(flag))
                {
                    // Passing the product's key path makes UninstallProduct also delete that HKLM
                    // key after running the uninstaller.
                    UninstallProduct(mbamPath, AlertProducts.Core, MBAMCorporateKeyPath);
                }
            }
            else
            {
                Logger.Instance.Info("MBAM does not require removal");
            }

            // Reads the value named "path"; registry value names are case-insensitive, so this is
            // the same value StartMBAETray reads as "Path".
            if (RequireUninstallProduct(GetProductPath, "mbae.exe", MBAECorporateKeyPath, "path", out mbaePath))
            {
                Logger.Instance.Info("MBAE exists, uninstall");
                var flag = GetInstallFlag(AlertProducts.Exploit);
                Logger.Instance.Info($@"MBAE flag: {flag}");
                if (Convert.ToBoolean(flag))
                {
                     UninstallProduct(mbaePath, AlertProducts.Exploit, MBAECorporateKeyPath);
                }
            }
            else
            {
                Logger.Instance.Info("MBAE does not require removal");
            }

            // The install path read here is the one AddMelretroInstallPath copied from the
            // Uninstall entry during Install.
            if (RequireUninstallProduct(GetProductPath, "mbarw.exe", MELRETROCorporateKeyPath, "InstallPath", out melretroPath))
            {
                Logger.Instance.Info("MELRETRO exists");
                var flag = GetInstallFlag(AlertProducts.Ransom);
                Logger.Instance.Info($@"MELRETRO flag: {flag}");
                if (Convert.ToBoolean(flag))
                {
                    UninstallProduct(melretroPath, AlertProducts.Ransom, MELRETROCorporateKeyPath);
                    // The service is removed only after the product's uninstaller has run, logging
                    // to MB3ServiceUninstall.log in the temp folder.
                    if (ServiceUtil.ServiceIsExisted("MB3Service"))
                    {
                        ServiceUtil.UninstallServiceByName("MB3Service", Path.Combine(Path.GetTempPath(), $"{"MB3Service"}" + @"Uninstall.log"));
                    }
                }
            }
            else
            {
                Logger.Instance.Info("MELRETRO does not require removal");
            }
        }

        /// <summary>Uninstalls the product.</summary>
        /// <param name="uninstallerPath">The uninstaller path.</param>
        /// <param name="product">The product.</param>
        /// <param name="registryKeyToDelete">The registry key to delete.</param>
        private void UninstallProduct(string uninstallerPath, AlertProducts product, string registryKeyToDelete = null)
        {
            // If unins000.exe is not in the folder, nothing happens at all: no registry key is
            // deleted and the install flag stays set.
            var path = Path.Combine(uninstallerPath, "unins000.exe");
            if (File.Exists(path))
            {
                var cmdline = "/VERYSILENT /SUPPRESSMSGBOXES /LOG /NORESTART";
                var exceptionCode = RunCommandLine(path, cmdline);
                
                Logger.Instance.Info($"{product} uninstallation exit code: {exceptionCode}");
                if (!string.IsNullOrEmpty(registryKeyToDelete))
                {
                    // Passing false suppresses the error for a missing key; Registry.DeleteSubKey
                    // still throws if the key has subkeys of its own.
                    Registry.LocalMachine.DeleteSubKey(registryKeyToDelete, false);
                }
                // Clearing the value named after the product resets its install flag, so a later
                // Uninstall skips it.
                DeleteRegistryValues(ClientKeyPath, new[] { product.ToString() });

                // The folder is deleted only when Utility.GetDirectoryLength reports 0 for it.
                if (Utility.GetDirectoryLength(uninstallerPath) == 0)
                {
                    Utility.DeleteDirectoryWithNoException(uninstallerPath);
                }
            }
        }

        /// <summary>
        /// Adds the client version information.
        /// </summary>
        /// <param name="version">The version.</param>
        private void AddClientVersionInfo(string version)
        {
            if (string.IsNullOrEmpty(version))
            {
                return;
            }

            // Opens ClientKeyPath for writing, or creates it if it does not exist; the
            // null-conditional calls cover a null result from both.
            var key = Registry.LocalMachine.OpenSubKey(ClientKeyPath, true)
                      ?? Registry.LocalMachine.CreateSubKey(ClientKeyPath);
            key?.SetValue(ClientVersionValueName, version, RegistryValueKind.String);
            key?.Close();
        }

        private void AddInstallFlag(AlertProducts product)
        {
            // Writes DWORD 1 under the product's enum name, for example "Core", which
            // GetInstallFlag reads back during Uninstall.
            var key = Registry.LocalMachine.OpenSubKey(ClientKeyPath, true)
                      ?? Registry.LocalMachine.CreateSubKey(ClientKeyPath);
            key?.SetValue(product.ToString(), 1, RegistryValueKind.DWord);
            key?.Close();
        }
        private void AddMelretroInstallPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            // Uninstall later reads this InstallPath value through GetProductPath to locate
            // mbarw.exe.
            var key = Registry.LocalMachine.OpenSubKey(MELRETROCorporateKeyPath, true)
                      ?? Registry.LocalMachine.CreateSubKey(MELRETROCorporateKeyPath);
            key?.SetValue("InstallPath", path, RegistryValueKind.String);
            key?.Close();
        }

        private void DeleteRegistryKey(string keyName)
        {
            X64RegOps.X64RegistryKey _32x64RegistryKey = new X64RegOps.X64RegistryKey(X64RegOps.RegistryInterop.HKEY_LOCAL_MACHINE);
            if (!_32x64RegistryKey.RegDeleteKeyEx(keyName))
            {
                _32x64RegistryKey.RegDeleteTree(keyName);
            }
        }

        /// <summary>
        /// A missing key leaves everything untouched, and DeleteValue with false ignores value
        /// names that do not exist.
        /// </summary>
        private void DeleteRegistryValues(string registryKeyName, string[] valueNames)
        {
            var key = Registry.LocalMachine.OpenSubKey(registryKeyName, true);
            if (key != null)
            {
                foreach (var valueName in valueNames)
                {
                    key.DeleteValue(valueName, false);
                }
                key.Close();
            }
        }

        /// <summary>
        /// Deletes the sub key.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="searchTerm">The search term.</param>
        /// <returns></returns>
        private bool DeleteSubKey(RegistryKey key, string searchTerm)
        {
            var found = false;
            if (key != null)
            {
                // The count and names are captured once and the loop breaks after the first
                // deletion, so only one matching subkey is removed even when several share the
                // prefix.
                var count = key.SubKeyCount;
                var keys = key.GetSubKeyNames();

                for (var i = 0; i < count; i++)
                {
                    if (keys[i].StartsWith(searchTerm, StringComparison.CurrentCultureIgnoreCase))
                    {
                        key.DeleteSubKey(keys[i], false);
                        found = true;
                        break;
                    }
                }
            }
            return found;
        }

        private bool? DoInstallProduct(string productSettingKeyName)
        {
            // Returns null when the setting is missing or empty, false for exactly "0", and true
            // for any other text, for example "1" or "2".
            bool? value = default(bool?);

            var install_me = this.coreInstallConfig.GetAppSetting(productSettingKeyName);
            if (!string.IsNullOrEmpty(install_me))
            {
                value = ((install_me != "0") ? true : false);
            }
            Logger.Instance.Info($"{productSettingKeyName}: {(value != null ? value.Value.ToString() : "")}");

            return value;
        }

        private int GetInstallFlag(AlertProducts product)
        {
            // Defaults to 0 when the key or value is missing, and int.TryParse leaves 0 when the
            // stored value is not numeric.
            var flag = 0;
            var key = Registry.LocalMachine.OpenSubKey(ClientKeyPath, true);
            if (key != null)
            {
                var val = key.GetValue(product.ToString(), 0);
                key.Close();
                if (val != null)
                {
                    int.TryParse(val.ToString(), out flag);
                }
            }
            return flag;
        }

        private string GetProductPath(string regKey, string valueName)
        {
            // Returns the value as a trimmed string, or empty when the key or value is absent.
            var path = string.Empty;
            using var key = Registry.LocalMachine.OpenSubKey(regKey, false);
            if (key != null)
            {
                var value = key.GetValue(valueName);
                if (value != null)
                {
                    path = value.ToString().Trim();
                }
            }
            return path;
        }

        private string GetMbaePath()
        {
            var path = string.Empty;
            // Equivalent to GetProductPath for MBAECorporateKeyPath and "path"; an empty result
            // makes RequireInstallMbae ask for an install.
            using (var key = Registry.LocalMachine.OpenSubKey(MBAECorporateKeyPath, false))
            {
                if (key == null) { return string.Empty; }

                var value = key.GetValue("path", string.Empty);
                if (value != null)
                {
                    path = value.ToString().Trim();
                }
            }
            return path;
        }

        /// <summary>
        /// Gets the version for SCComm.
        /// </summary>
        /// <returns>Version as string. Empty string if not exists</returns>
        private string GetSCCommVersion(string dstDir)
        {
            // Empty when SCComm.exe is absent; otherwise whatever Utility.GetFileVersion reports
            // for it.
            var version = string.Empty;
            var exePath = Path.Combine(dstDir, "SCComm.exe");
            if (File.Exists(exePath))
            {
                version = Utility.GetFileVersion(exePath);
            }
            return version;
        }

        private bool IsNoStartMenuIcon
        {
            get
            {
                // A missing setting hides the icons; only an explicit "0" shows them, for example
                // "1" or "yes" both hide them.
                var noStartMenuIcon = true;
                var HideStartMenuIcon = this.coreInstallConfig.GetAppSetting("NoStartMenuIcon");
                if (!string.IsNullOrEmpty(HideStartMenuIcon))
                {
                    noStartMenuIcon = HideStartMenuIcon != "0";
                }
                return noStartMenuIcon;
            }
        }

        private void RegisterCoreClient()
        {
            // Opens the key for writing or creates it, sets corporate to 1 along with the ID and
            // Key strings, then sets the Core install flag.
            var key = Registry.LocalMachine.OpenSubKey(MBAMCorporateKeyPath, true);
            if (key == null)
            {
                key = Registry.LocalMachine.CreateSubKey(MBAMCorporateKeyPath);
            }
            if (key != null)
            {
                key.SetValue("corporate", 1, RegistryValueKind.DWord);
                key.SetValue(IDValueName, "<MBAM_LICENSE_ID>", RegistryValueKind.String);
                key.SetValue(KeyValueName, "<MBAM_LICENSE_KEY>", RegistryValueKind.String);
                key.Close();
            }

            AddInstallFlag(AlertProducts.Core);
        }

        private void RegisterMBAE()
        {
            // Writes the ID and Key strings, then the Exploit install flag that Uninstall checks.
            var key = Registry.LocalMachine.OpenSubKey(MBAECorporateKeyPath, true)
                          ?? Registry.LocalMachine.CreateSubKey(MBAECorporateKeyPath);
            if (key != null)
            {
                key.SetValue(IDValueName, "<MBAE_LICENSE_ID>", RegistryValueKind.String);
                key.SetValue(KeyValueName, "<MBAE_LICENSE_KEY>", RegistryValueKind.String);
                key.Close();
            }
            AddInstallFlag(AlertProducts.Exploit);
        }

        private void RegisterMELRETRO()
        {
            // Only the install flag is written; the install path is recorded separately in Install
            // by AddMelretroInstallPath.
            AddInstallFlag(AlertProducts.Ransom);
        }

        private bool RequireInstallCoreClient(string sourcePath)
        {
            // Returns true, meaning install, when the key is missing, programversion or
            // InstallPath is empty, or mbam.exe is absent from InstallPath.
            using var key = Registry.LocalMachine.OpenSubKey(MBAMCorporateKeyPath, false);
            if (key == null) { return true; }

            var currentVersion = string.Empty;
            var value = key.GetValue("programversion", string.Empty);
            if (value != null)
            {
                currentVersion = value.ToString();
            }
            if (currentVersion.Length == 0) { return true; }

            var path = string.Empty;
            value = key.GetValue("InstallPath", String.Empty);
            if (value != null)
            {
                path = value.ToString();
            }
            if (path.Length == 0) { return true; }

            if (!File.Exists(Path.Combine(path, "mbam.exe"))) { return true; }

            //Check the version now
            var fileName = "ClientVersion.txt";
            var availableVersion = string.Empty;

            // The first line of ClientVersion.txt in the installer folder is the offered version;
            // StreamReader throws if the file is missing.
            using (var streamReader = new StreamReader(Path.Combine(sourcePath, fileName)))
            {
                availableVersion = streamReader.ReadLine();
                streamReader.Close();
            }

            // An empty first line returns false, so no install, even though a current version was
            // found.
            if (string.IsNullOrEmpty(availableVersion)) { return false; }

            // Any nonzero comparison, whether the installed version is older or newer than the
            // offered one, triggers setup.
            return Utility.CompareVersionAutoPadding(currentVersion.Trim(), availableVersion.Trim()) != 0;
        }

        private bool RequireInstallMbae(string sourcePath)
        {
            var fileName = Path.Combine(sourcePath, "mbae-setup.exe");

            // When mbae-setup.exe has no readable version the method returns false, so setup is
            // skipped even if the product is not installed.
            var availableVersion = Utility.GetFileVersion(fileName);
            if (string.IsNullOrEmpty(availableVersion)) { return false; }

            var path = this.GetMbaePath();
            // Returns true when the registered folder is empty, mbae.exe is missing or has no
            // version; otherwise it installs only when the versions differ.
            if (path.Length == 0) { return true; }

            var fullPath = Path.Combine(path, "mbae.exe");
            if (!File.Exists(fullPath)) { return true; }

            var currentVersion = Utility.GetFileVersion(fullPath);
            if (string.IsNullOrEmpty(currentVersion)) { return true; }

            return Utility.CompareVersionAutoPadding(currentVersion.Trim(), availableVersion.Trim()) != 0;
        }

        private bool RequireInstallMelretro(string sourcePath)
        {
            // No installed version is compared, so whenever the setup's version is readable this
            // returns true and Install uninstalls any existing copy first.
            var availableVersion = Utility.GetFileVersion(Path.Combine(sourcePath, "melretro-setup.exe"));
            if (string.IsNullOrEmpty(availableVersion)) { return false; }

            return true;
        }

        /// <summary>
        /// Checks whether given file exists in the path.
        /// </summary>
        /// <param name="pathGetMethod">The GetPath method for a particular product.</param>
        /// <param name="fileName">File name.</param>
        /// <param name="regKey">Registry key.</param>
        /// <param name="valueName">Name of the value.</param>
        /// <param name="path">Path.</param>
        /// <returns>True, if the file is existed</returns>
        private bool RequireUninstallProduct(Func<string, string, string> pathGetMethod, string fileName, string regKey, string valueName, out string path)
        {
            Logger.Instance.Info($"Check if {fileName} requires uninstall");
            Logger.Instance.Info(@"Not upgrading, check path");
            // The delegate receives the registry key and value name; an empty path returns false
            // without checking the file.
            path = pathGetMethod(regKey, valueName);
            if (string.IsNullOrEmpty(path))
            {
                Logger.Instance.Info(@"Path empty, return false");
                return false;
            }

            // True only when fileName exists directly inside the path read from the registry.
            var exist = File.Exists(Path.Combine(path, fileName));
            Logger.Instance.Info($@"Path is not empty: {Path.Combine(path, fileName)} {(!exist ? @"does not" : string.Empty)} exist{(!exist ? "" : @"s")}");
            return exist;
        }

        private int RunCommandLine(string fileName, string arguments)
        {
            // Waits for exit with no timeout; any exception, such as a missing or unstartable
            // executable, is logged and returned as -1.
            using (var process = new Process())
            {
                var ProcessStartInfo = new ProcessStartInfo();
                try
                {
                    ProcessStartInfo.CreateNoWindow = true;
                    ProcessStartInfo.FileName = fileName;
                    ProcessStartInfo.Arguments = arguments;
                    ProcessStartInfo.LoadUserProfile = false;
                    // UseShellExecute must be false for CreateNoWindow to take effect and for
                    // Process.Start to launch the executable directly.
                    ProcessStartInfo.UseShellExecute = false;

                    ProcessStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    process.StartInfo = ProcessStartInfo;
                    process.Start();
                    process.WaitForExit();
                    return process.ExitCode;
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error($"{MethodBase.GetCurrentMethod().Name} - An error occurred while processing via the command line {ex}");
                    return -1;
                }
                finally
                {
                    ProcessStartInfo = null;
                }
            }
        }

        private void StartMBAETray()
        {
            // Returns at once when any process named mbae is running.
            if (System.Diagnostics.Process.GetProcessesByName("mbae").Length != 0)
            {
                return;
            }

            // The folder comes from the "Path" value; mbae.exe is started only if it exists there,
            // and the process is not awaited.
            using var key = Registry.LocalMachine.OpenSubKey(MBAECorporateKeyPath, true);

            if (key == null) { return; }

            var tempValue = key.GetValue("Path");
            if (tempValue == null || string.IsNullOrEmpty(tempValue.ToString())) { return; }

            var tempPath = Path.Combine(tempValue.ToString(), "mbae.exe");
            if (File.Exists(tempPath))
            {
                Process.Start(tempPath);
            }
        }

        private void StopService()
        {
            try
            {
                Logger.Instance.Info($"{MethodBase.GetCurrentMethod().Name} - Attempting to stop the service");
                // On any exception while checking or stopping SCCommService, the fallback closes a
                // running SCComm process instead.
                if (ServiceUtil.IsRun("SCCommService"))
                {
                    ServiceUtil.StopService("SCCommService");
                    Logger.Instance.Info("Stop sccomm service.");
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Info($"{MethodBase.GetCurrentMethod().Name} - Failed to stop the service {ex}");
                if (Utility.IsRunningProcess("SCComm", false))
                {
                    Logger.Instance.Info($"{MethodBase.GetCurrentMethod().Name} - Process is running, attempt to close");
                    Utility.CloseProcess("SCComm");
                    Logger.Instance.Info("Close sccomm process.");
                }
            }
        }

        private void VerifyAllProcessesRunning(string[] processesToStart)
        {
            Logger.Instance.Info($"Verify installed processes have started");
            // Each name is checked with Utility.IsRunningProcess and, when absent, passed to
            // Utility.StartService; a start failure is logged with a reboot hint and the loop
            // continues.
            foreach (var p in processesToStart)
            {
                Logger.Instance.Info($"Verifying {p} is running");
                if (!Utility.IsRunningProcess(p))
                {
                    Logger.Instance.Info($"Process {p} is not running, let's try to start it");
                    try
                    {
                        Utility.StartService(p);
                        Logger.Instance.Info($"Process {p} has indicated it has successfully started");
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Error($"Process {p} has failed to start due to - {ex}, please reboot");
                    }
                }
                else
                {
                    Logger.Instance.Info($"Process {p} is running");
                }
            }
        }
    }
}
