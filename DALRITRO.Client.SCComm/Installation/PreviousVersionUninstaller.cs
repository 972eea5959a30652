/*
 * Removes the registry traces that an earlier per-machine Windows Installer registration of the
 * client leaves behind. Uninstall drives the work. It first finds the product code by matching a
 * DisplayName under the LocalSystem UserData Products key. While those keys still exist, it then
 * reads the upgrade code, installed version, uninstall string and icon path. Only after that does
 * it delete component references, the installer folder value, the Uninstall entry, the upgrade
 * code trees, and the product and feature trees. All helpers are static and share only the path
 * constants, and the shown code changes the registry only, never files.
 */
using Microsoft.Win32;
using SC.Common;
using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using X64RegOps;

namespace DALRITRO.Client.SCComm.Installation
{
    /// <summary>
    /// Holds only the version being installed. All registry work happens in static helpers called
    /// from Uninstall, which reads every value it needs before any deletion because the later
    /// removals delete the keys those lookups read.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("StyleCop.CSharp.MaintainabilityRules", "SA1402:File may only contain a single class", Justification = "Reviewed and approved, cannot be broken down")]
    public class PreviousVersionUninstaller
    {
        /// <summary>
        /// Per-machine installer data is kept under the LocalSystem SID S-1-5-18. Each subkey here
        /// is named by a product code and holds an InstallProperties subkey with DisplayName,
        /// DisplayVersion and UninstallString.
        /// </summary>
        private const string ProductsUserData = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products";
        /// <summary>
        /// Each subkey is a component ID, and RemoveMsiComponentInfo compares its value names and
        /// subkey names against the product code to find references to the old product.
        /// </summary>
        private const string ComponentsUserData = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Components";
        private const string RootKeyInstallerProducts = @"Installer\Products";
        /// <summary>
        /// Product keys here carry the ProductIcon value read by GetProductIconFolder, and
        /// RemoveProductCode deletes them.
        /// </summary>
        private const string SoftwareClassesInstallerProducts = @"SOFTWARE\Classes\Installer\Products";
        private const string SoftwareClassesInstallerFeatures = @"SOFTWARE\Classes\Installer\Features";
        /// <summary>
        /// Value names under this key are folder paths; GetMsiUninstallerFolder matches against
        /// them and RemoveMsiUninstallerRegistry deletes one of them by name.
        /// </summary>
        private const string InstallerFolders = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\Folders";
        /// <summary>
        /// Subkeys are upgrade codes, and GetMsiUpgradeCode picks the one that holds a value named
        /// by the product code.
        /// </summary>
        private const string UpgradeCodes = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UpgradeCodes";
        private const string ClassesUpgradeCodes = @"SOFTWARE\Classes\Installer\UpgradeCodes";
        /// <summary>
        /// Evaluated once when the type loads: when Utility.Is32OS reports true the path without
        /// Wow6432Node is used, otherwise the Wow6432Node path, and RemoveMsiUninstallerRegistry
        /// deletes the uninstaller subkey under it.
        /// </summary>
        private static readonly string UninstallsCurrentVersion = Utility.Is32OS() ? @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall" : @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// Only written to the log by RemoveMsiHistoryInstallInfo; it does not change which keys
        /// are deleted.
        /// </summary>
        private string versionInstalling = string.Empty;

        /// <summary>
        /// Kept private so the class can only be built with a version string.
        /// </summary>
        private PreviousVersionUninstaller()
        {
        }

        public PreviousVersionUninstaller(string versionInstalling)
        {
            this.versionInstalling = versionInstalling;
        }

        /// <summary>
        /// Never throws to its caller. Any exception lands in the catch below and is logged at
        /// Info, and the finally always logs completion. When no product with the display name is
        /// found, nothing is removed. An exception from one of the lookups, such as
        /// GetMsiUpgradeCode, which has no handler of its own, skips every removal step that
        /// follows it.
        /// </summary>
        public void Uninstall()
        {
            try
            {
                Logger.Instance.Info("Checking for previous products to uninstall");

                // Matches the InstallProperties DisplayName ignoring case; an empty result means
                // no earlier product is registered and the else branch only logs.
                var productCode = GetMsiProductCode("Draberia' Managed Client");

                if (!string.IsNullOrEmpty(productCode))
                {
                    Logger.Instance.Info($"Found product {productCode} to uninstall");
                    Logger.Instance.Info($"Product version installing is {versionInstalling}");

                    // These lookups must stay ahead of the removals below, because
                    // RemoveUpgradeCode and RemoveProductCode delete the UpgradeCodes and UserData
                    // Products keys that they read.
                    var upgradeCode = GetMsiUpgradeCode(productCode);
                    Logger.Instance.Info($"Product UpgradeCode to uninstall is {upgradeCode}");

                    var installedVersion = GetMsiInstalledVersion(productCode);
                    Logger.Instance.Info($"Product version to uninstall is {installedVersion}");

                    string uninstallerName = string.Empty;
                    string localPackage;
                    string displayName;
                    // uninstallerName comes back upper-cased and cut from the uninstall command
                    // line, so for an MsiExec /X command it is the text after the switch.
                    GetMsiInstallProperties(productCode, out uninstallerName, out localPackage, out displayName);
                    Logger.Instance.Info($"Product uninstaller name is {uninstallerName}");

                    // The icon folder is preferred as the uninstaller folder when it appears among
                    // the Installer\Folders value names. Otherwise a value name ending in the
                    // uninstaller name is used, and an empty string means neither matched.
                    var productIconFolder = GetProductIconFolder(productCode);
                    var uninstallerFolder = GetMsiUninstallerFolder(uninstallerName, productIconFolder);

                    Logger.Instance.Info($"Product uninstaller folder is {uninstallerFolder}");

                    // Remove product installation traces
                    RemoveMsiHistoryInstallInfo(productCode, versionInstalling, installedVersion);

                    // Each removal from here on catches and logs its own exceptions and returns or
                    // skips on an empty argument, so a missing upgrade code or folder skips only
                    // its own step.
                    RemoveMsiUninstallerRegistry(uninstallerName, uninstallerFolder);

                    RemoveUpgradeCode(upgradeCode);

                    RemoveProductCode(productCode);
                }
                else
                {
                    Logger.Instance.Info("No previous products found installed");
                }
            }
            catch (Exception ex)
            {
                // Logged and not rethrown, so the caller never sees a failure from any step above.
                Logger.Instance.Info($"An exception occurred uninstalling previous products: {ex}");
            }
            finally
            {
                Logger.Instance.Info("Completed check for and/or uninstalling of previous products");
            }
        }

        /// <summary>
        /// Deletes three trees for the product code under HKLM through X64RegistryKey: the Classes
        /// Installer Products entry, the LocalSystem UserData Products entry and the Classes
        /// Installer Features entry. Each delete has its own try, so an exception or a false return
        /// on one is logged and the others still run. The outer catch covers creating the HKLM
        /// wrapper.
        /// </summary>
        private static void RemoveProductCode(string productCode)
        {
            try
            {
                Logger.Instance.Debug($"RemoveProductCode");
                if (string.IsNullOrEmpty(productCode))
                {
                    Logger.Instance.Debug($"Produce Code is empty, exiting RemoveProductCode");
                    return;
                }

                // Relative to HKLM, for example SOFTWARE\Classes\Installer\Products followed by a
                // backslash and the product code.
                string productsKeyInClasses = $"{SoftwareClassesInstallerProducts}\\{productCode}";
                using (X64RegistryKey localMachineKey = new X64RegistryKey(RegistryInterop.HKEY_LOCAL_MACHINE))
                {
                    // delete product key and subkeys in Classes
                    try
                    {
                        // The boolean from RegDeleteTree only chooses which Debug message is
                        // written; a false return does not stop the later deletes.
                        if (localMachineKey.RegDeleteTree(productsKeyInClasses))
                        {
                            Logger.Instance.Debug($"Deleted product code {productCode} from HKLM");
                        }
                        else
                        {
                            Logger.Instance.Debug($"Not able to delete product code {productCode} from HKLM");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Info($"An exception occurred removing the installer product code in Classes for {productCode}: {ex}");
                    }

                    // delete product key and subkeys in CurrentVersion
                    try
                    {
                        var productsKeyInCurrentVersion = $"{ProductsUserData}\\{productCode}";
                        if (localMachineKey.RegDeleteTree(productsKeyInCurrentVersion))
                        {
                            Logger.Instance.Debug($"Deleted product code {productCode} from HKLM");
                        }
                        else
                        {
                            Logger.Instance.Debug($"Not able to delete product code {productCode} from HKLM");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Info($"An exception occurred removing the installer product code in CurrentVersion for {productCode}: {ex}");
                    }

                    // delete the corresponding feature keys for this product
                    try
                    {
                        // Feature keys are named by the same product code, so the same string
                        // addresses them.
                        string featuresKeyInClasses = $"{SoftwareClassesInstallerFeatures}\\{productCode}";
                        if (localMachineKey.RegDeleteTree(featuresKeyInClasses))
                        {
                            Logger.Instance.Debug($"Deleted features for product code {productCode} from HKLM");
                        }
                        else
                        {
                            Logger.Instance.Debug($"Not able to delete features for product code {productCode} from HKLM");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Info($"An exception occurred removing the features for product code {productCode}: {ex}");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Info($"An exception occurred removing the installer product code for {productCode}: {ex}");
            }
        }

        /// <summary>
        /// Deletes the upgrade code tree from both the CurrentVersion UpgradeCodes key and the
        /// Classes UpgradeCodes key, each in its own try so a failure on one does not skip the
        /// other. An empty code, as when GetMsiUpgradeCode found no match, returns at once.
        /// </summary>
        private static void RemoveUpgradeCode(string upgradeCode)
        {
            try
            {
                Logger.Instance.Debug($"RemoveUpgradeCode");
                if (string.IsNullOrEmpty(upgradeCode))
                {
                    Logger.Instance.Debug($"Upgrade code is empty, exiting from RemoveUpgradeCode");
                    return;
                }

                using (X64RegistryKey localMachineKey = new X64RegistryKey(RegistryInterop.HKEY_LOCAL_MACHINE))
                {
                    // delete upgrade code key and subkeys in CurrentVersion
                    try
                    {
                        var upgradeCodeKeyInCurrentVersion = $"{UpgradeCodes}\\{upgradeCode}";
                        if (localMachineKey.RegDeleteTree(upgradeCodeKeyInCurrentVersion))
                        {
                            Logger.Instance.Debug($"Deleted installer upgrade code {upgradeCode} from HKLM");
                        }
                        else
                        {
                            Logger.Instance.Debug($"Not able to delete installer upgrade code {upgradeCode} from HKLM");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Info($"An exception occurred removing the installer upgrade code key from CurrentVersion for {upgradeCode}: {ex}");
                    }

                    // delete upgrade code key and subkeys in Classes
                    try
                    {
                        var upgradeCodeKeyInClasses = $"{ClassesUpgradeCodes}\\{upgradeCode}";
                        if (localMachineKey.RegDeleteTree(upgradeCodeKeyInClasses))
                        {
                            Logger.Instance.Debug($"Deleted classes upgrade code {upgradeCode} from HKLM");
                        }
                        else
                        {
                            Logger.Instance.Debug($"Not able to delete classes upgrade code {upgradeCode} from HKLM");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Info($"An exception occurred removing the installer upgrade code key from Classes for {upgradeCode}: {ex}");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Info($"An exception occurred removing the installer upgrade code key for {upgradeCode}: {ex}");
            }
        }

        /// <summary>
        /// Has two independent parts, each with its own try. The first deletes the value named by
        /// the folder path from Installer\Folders, and the second deletes the Uninstall subkey
        /// named by uninstallerName. An empty argument skips only its own part, and an exception in
        /// the first part still lets the second run.
        /// </summary>
        private static void RemoveMsiUninstallerRegistry(string uninstallerName, string uninstallerFolder)
        {
            try
            {
                Logger.Instance.Debug($"RemoveMsiUninstallerRegistry");

                if (!string.IsNullOrEmpty(uninstallerFolder))
                {
                    using (X64RegistryKey localMachineKey = new X64RegistryKey(RegistryInterop.HKEY_LOCAL_MACHINE))
                    {
                        Logger.Instance.Debug($"Deleting installer folder key for {uninstallerFolder}");

                        nuint key64;
                        // Open returns 0 on success and hands back the opened handle in key64; the
                        // nested X64RegistryKey wraps that handle so its using block releases it.
                        if (localMachineKey.Open(InstallerFolders, out key64) == 0)
                        {
                            using (X64RegistryKey key64Key = new X64RegistryKey(key64))
                            {
                                // The folder path is a value name, not a subkey, so a value delete
                                // is used, and the name must match the string
                                // GetMsiUninstallerFolder returned.
                                if (key64Key.RegDeleteValue(uninstallerFolder))
                                {
                                    Logger.Instance.Debug($"Deleted installer folder key for {uninstallerFolder}");
                                }
                                else
                                {
                                    Logger.Instance.Debug($"Not able to delete install folder key for {uninstallerFolder}");
                                }
                            }
                        }
                        else
                        {
                            Logger.Instance.Debug($"Not able to open install folder key {InstallerFolders} in HKLM");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Info($"An exception occurred removing the installer folder key for {uninstallerFolder}: {ex}");
            }

            try
            {
                if (!string.IsNullOrEmpty(uninstallerName))
                {
                    Logger.Instance.Debug($"Deleting uninstaller key for {uninstallerName}");
                    using RegistryKey localMachineKey = RegistryHelper.OpenSubKey(Registry.LocalMachine, UninstallsCurrentVersion, true);
                    // A missing Uninstall key or a missing subkey is skipped without any log
                    // entry.
                    if (localMachineKey != null && RegistryHelper.SubKeyExists(localMachineKey, uninstallerName))
                    {
                        localMachineKey.DeleteSubKeyTree(uninstallerName);
                        Logger.Instance.Debug($"Deleted uninstaller key for {uninstallerName}");

                        // This closes the key early; the using declaration disposes it again when
                        // the method ends.
                        localMachineKey.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Info($"An exception occurred removing the CurrentVersion uninstall key for {uninstallerName}: {ex}");
            }
        }

        /// <summary>
        /// Reads ProductIcon from the product's Classes Installer Products key and returns its
        /// directory with a trailing backslash. It returns an empty string when the key or value is
        /// missing or an exception is caught. For example, an icon at
        /// C:\Windows\Installer\{AB12}\icon.exe gives C:\Windows\Installer\{AB12}\.
        /// </summary>
        private static string GetProductIconFolder(string productCode)
        {
            string productIconFolder = string.Empty;

            Logger.Instance.Debug("Get product icon folder");

            RegistryKey productIconKey = null;
            try
            {
                productIconKey = RegistryHelper.OpenSubKey(Registry.LocalMachine, $@"SOFTWARE\Classes\Installer\Products\" + productCode);
                if (productIconKey != null)
                {
                    var productIconFile = productIconKey.GetValue("ProductIcon", string.Empty).ToString();
                    if (!string.IsNullOrEmpty(productIconFile))
                    {
                        // GetMsiUninstallerFolder compares this by case-insensitive equality with
                        // the Installer\Folders value names, which its fallback search expects to
                        // end in a backslash, so the separator is appended here.
                        productIconFolder = Path.GetDirectoryName(productIconFile) + "\\";
                    }
                    else
                    {
                        Logger.Instance.Debug("Product icon file path is empty");
                    }

                    // Closed and set to null on the normal path so the finally block does not
                    // close it again; after an exception the finally closes it.
                    productIconKey.Close();
                    productIconKey = null;
                }
                else
                {
                    Logger.Instance.Debug($"Failed to open icon product key: " + productCode);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Info($"An exception occurred during GetProductIconFolder: {ex}");
            }
            finally
            {
                if (productIconKey != null)
                    productIconKey.Close();

                if (!string.IsNullOrEmpty(productIconFolder))
                {
                    Logger.Instance.Debug($"Product icon folder is {productIconFolder}");
                }
                else
                {
                    Logger.Instance.Debug($"Product icon folder is empty");
                }
            }

            return productIconFolder;
        }

        /// <summary>
        /// Picks the Installer\Folders value name that belongs to the old product. The icon folder
        /// wins when some value name equals it ignoring case; otherwise the first value name ending
        /// in uninstallerName plus a backslash is taken. For example, uninstallerName {AB12}
        /// matches C:\Windows\Installer\{AB12}\. It returns empty when the key will not open,
        /// neither test matches, or an exception is caught.
        /// </summary>
        private static string GetMsiUninstallerFolder(string uninstallerName, string productIconFolder)
        {
            string uninstallerFolder = string.Empty;

            Logger.Instance.Debug("Get uninstaller folder");

            RegistryKey installerFoldersKey = null;
            try
            {
                installerFoldersKey = RegistryHelper.OpenSubKey(Registry.LocalMachine, InstallerFolders);
                if (installerFoldersKey != null)
                {
                    bool piconFolderFound = false;
                    string[] valueNames = installerFoldersKey.GetValueNames();

                    // With an empty icon folder the equality scan is skipped entirely and only the
                    // name-based search can succeed.
                    if (!string.IsNullOrEmpty(productIconFolder))
                    {
                        for (int index = 0; index < valueNames.Length; index++)
                        {
                            if (string.Equals(valueNames[index], productIconFolder, StringComparison.InvariantCultureIgnoreCase))
                            {
                                piconFolderFound = true;
                                break;
                            }
                        }
                    }

                    if (piconFolderFound)
                    {
                        Logger.Instance.Debug("Product icon folder matches the uninstall folder");
                        uninstallerFolder = productIconFolder;
                    }
                    else if (!string.IsNullOrEmpty(uninstallerName))
                    {
                        // look for a folder name containing \UNINSTALLNMAME\
                        var uninstallFolderPhrase = uninstallerName + "\\";
                        for (int index = 0; index < valueNames.Length; index++)
                        {
                            // EndsWith ignores case, so the upper-cased uninstallerName matches a
                            // mixed-case path. A path that holds the phrase only in the middle is
                            // not matched.
                            if (valueNames[index].EndsWith(uninstallFolderPhrase, StringComparison.InvariantCultureIgnoreCase))
                            {
                                Logger.Instance.Debug($"Found uninstall folder based on uninstaller name {uninstallerName}");
                                uninstallerFolder = valueNames[index];
                                break;
                            }
                        }
                    }

                    installerFoldersKey.Close();
                    installerFoldersKey = null;
                }
                else
                {
                    Logger.Instance.Debug($"Failed to open installer folders key");
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Info($"An exception occurred during GetMsiUninstallerFolder: {ex}");
            }
            finally
            {
                if (installerFoldersKey != null)
                    installerFoldersKey.Close();

                if (!string.IsNullOrEmpty(uninstallerFolder))
                {
                    Logger.Instance.Debug($"Uninstaller folder is {uninstallerFolder}");
                }
                else
                {
                    Logger.Instance.Debug($"Uninstaller folder is empty");
                }
            }

            return uninstallerFolder;
        }

        /// <summary>
        /// Reads the old product's InstallProperties from the LocalSystem UserData Products key.
        /// All three outputs start empty and stay empty when a key or value is missing or an
        /// exception is caught. The finally block closes any key still open and logs each result.
        /// </summary>
        private static void GetMsiInstallProperties(string productCode, out string uninstallerName, out string localPackage, out string displayName)
        {
            uninstallerName = string.Empty;
            localPackage = string.Empty;
            displayName = string.Empty;

            Logger.Instance.Debug("Get installer properties");

            RegistryKey key = null;
            RegistryKey installKey = null;
            try
            {
                key = RegistryHelper.OpenSubKey(Registry.LocalMachine, $@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\" + productCode);
                if (key != null)
                {
                    installKey = key.OpenSubKey("InstallProperties");
                    if (installKey != null)
                    {
                        var uninstallString = installKey.GetValue("UninstallString", string.Empty).ToString();
                        if (!string.IsNullOrEmpty(uninstallString))
                        {
                            string[] splitIndicator = new string[] { "/X", "/I" };
                            // The uninstall string is upper-cased and split on /X or /I, keeping
                            // the last piece. For example, MsiExec.exe /X{AB12} becomes
                            // MSIEXEC.EXE /X{AB12}, which splits into MSIEXEC.EXE and {AB12},
                            // giving {AB12}. Without either switch the whole upper-cased string is
                            // returned, and a lower-case switch still matches because the split
                            // runs after ToUpper.
                            uninstallerName = uninstallString.ToUpper().Split(splitIndicator, StringSplitOptions.None).Last();
                        }
                        else
                        {
                            Logger.Instance.Debug($"Could not locate uninstall string for {productCode}");
                        }

                        localPackage = installKey.GetValue("LocalPackage", string.Empty).ToString(); //Full path to the MSI file on the disk.

                        displayName = installKey.GetValue("DisplayName", string.Empty).ToString();

                        installKey.Close();
                        installKey = null;
                    }
                    else
                    {
                        Logger.Instance.Debug($"Failed to open InstallProperties");
                    }

                    key.Close();
                    key = null;
                }
                else
                {
                    Logger.Instance.Debug($"Failed to open product key: " + productCode);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Info($"An exception occurred during GetMsiUninstallName: {ex}");
            }
            finally
            {
                if (installKey != null)
                    installKey.Close();

                if (key != null)
                    key.Close();

                if (!string.IsNullOrEmpty(uninstallerName))
                {
                    Logger.Instance.Debug($"Uninstaller name is {uninstallerName}");
                }
                else
                {
                    Logger.Instance.Debug($"Uninstaller name is empty");
                }

                if (!string.IsNullOrEmpty(localPackage))
                {
                    Logger.Instance.Debug($"Local package is {localPackage}");
                }
                else
                {
                    Logger.Instance.Debug($"Local package is empty");
                }

                if (!string.IsNullOrEmpty(displayName))
                {
                    Logger.Instance.Debug($"Display name is {displayName}");
                }
                else
                {
                    Logger.Instance.Debug($"Display name is empty");
                }
            }
        }

        /// <summary>
        /// Scans the subkeys of the LocalSystem UserData Products key and returns the name of the
        /// first one whose InstallProperties DisplayName equals productName ignoring case, or an
        /// empty string if none does. An exception is logged at Warn instead of being thrown, and
        /// the finally block closes whichever keys are still open.
        /// </summary>
        private static string GetMsiProductCode(string productName)
        {
            string productCode = string.Empty;

            Logger.Instance.Debug("Get client product code");

            RegistryKey productsKey = null, subkey = null, installKey = null;
            try
            {
                productsKey = RegistryHelper.OpenSubKey(Registry.LocalMachine, ProductsUserData);
                if (productsKey != null)
                {
                    int productCnt = productsKey.SubKeyCount;
                    string[] names = productsKey.GetSubKeyNames();
                    string name;
                    Logger.Instance.Debug("Found products count: " + productCnt.ToString());
                    for (int index = 0; index < productCnt; index++)
                    {
                        subkey = productsKey.OpenSubKey(names[index], false);
                        if (subkey == null)
                        {
                            // Falls back to opening the same subkey through its full path from
                            // HKLM when the relative open returns null; the same fallback is used
                            // for InstallProperties below.
                            subkey = RegistryHelper.OpenSubKey(Registry.LocalMachine, $@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\" + names[index]);
                        }

                        if (subkey != null)
                        {
                            installKey = subkey.OpenSubKey("InstallProperties");
                            if (installKey == null)
                            {
                                installKey = RegistryHelper.OpenSubKey(Registry.LocalMachine, $@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\" + names[index] + "\\InstallProperties");
                            }

                            if (installKey != null)
                            {
                                name = installKey.GetValue("DisplayName", string.Empty).ToString();

                                Logger.Instance.Debug("The product name is: " + name);

                                // Case-insensitive comparison; if several products share the
                                // display name, the first one enumerated wins.
                                if (string.Compare(name, productName, true) == 0)
                                {
                                    productCode = names[index];

                                    Logger.Instance.Debug("Found the right product code: " + productCode);
                                    // The loop exits with installKey and subkey still open, and
                                    // the finally block closes them.
                                    break;
                                }

                                installKey.Close();
                                installKey = null;
                            }
                            else
                            {
                                Logger.Instance.Debug("Failed to open InstallProperties");
                            }

                            subkey.Close();
                            subkey = null;
                        }
                        else
                        {
                            Logger.Instance.Debug("Failed to open sub key: " + names[index]);
                        }
                    }

                    productsKey.Close();
                    productsKey = null;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn($"An exception occurred getting the MSI product code: {ex}");
            }
            finally
            {
                if (installKey != null)
                    installKey.Close();
                if (subkey != null)
                    subkey.Close();
                if (productsKey != null)
                    productsKey.Close();

                if (!string.IsNullOrEmpty(productCode))
                {
                    Logger.Instance.Debug($"Product code is {productCode}");
                }
                else
                {
                    Logger.Instance.Debug($"Product code is empty");
                }
            }

            return productCode;
        }

        /// <summary>
        /// Returns the name of the first UpgradeCodes subkey that holds a value named productCode,
        /// or an empty string. It has no try/catch of its own, so a registry exception here reaches
        /// the handler in Uninstall. The using declaration still disposes upgradeCodesKey.
        /// </summary>
        private static string GetMsiUpgradeCode(string productCode)
        {
            string upgradeCode = string.Empty;

            Logger.Instance.Debug("Get client upgrade code");

            using RegistryKey upgradeCodesKey = RegistryHelper.OpenSubKey(Registry.LocalMachine, UpgradeCodes);
            if (upgradeCodesKey != null)
            {
                int upgradeCodeCnt = upgradeCodesKey.SubKeyCount;
                string[] names = upgradeCodesKey.GetSubKeyNames();
                Logger.Instance.Debug("Found upgrade codes count: " + upgradeCodeCnt.ToString());
                for (int index = 0; index < upgradeCodeCnt; index++)
                {
                    RegistryKey keyValue = upgradeCodesKey.OpenSubKey(names[index], false);
                    if (keyValue == null)
                    {
                        keyValue = RegistryHelper.OpenSubKey(Registry.LocalMachine, $@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UpgradeCodes\" + names[index]);
                    }

                    if (keyValue != null)
                    {
                        // Only the presence of a value named by the product code matters; its data
                        // is never read.
                        if (keyValue.GetValue(productCode) != null)
                        {
                            upgradeCode = names[index];

                            Logger.Instance.Debug("Found the right upgrade code: " + upgradeCode);
                            keyValue.Close();
                            break;
                        }
                        keyValue.Close();
                    }
                    else
                    {
                        Logger.Instance.Debug("Failed to open sub key: " + names[index]);
                    }
                }
            }

            return upgradeCode;
        }

        /// <summary>
        /// Returns DisplayVersion from the product's InstallProperties, or an empty string. The
        /// product key is opened only to confirm it exists before InstallProperties is opened by
        /// its full path. Exceptions are logged at Debug and give an empty result.
        /// </summary>
        private static string GetMsiInstalledVersion(string productCode)
        {
            string version = string.Empty;

            Logger.Instance.Debug("Get product version by product code: " + productCode);

            RegistryKey key = null;
            try
            {
                key = RegistryHelper.OpenSubKey(Registry.LocalMachine, $@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\" + productCode);
                if (key != null)
                {
                    RegistryKey version64Key = RegistryHelper.OpenSubKey(Registry.LocalMachine, $@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\" + productCode + "\\InstallProperties");

                    if (version64Key != null)
                    {
                        version = version64Key.GetValue("DisplayVersion", string.Empty).ToString();

                        version64Key.Close();

                        Logger.Instance.Debug("The product version is: " + version);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Debug(ex.ToString());
            }
            finally
            {
                if (key != null)
                    key.Close();
            }

            return version;
        }

        private static void RemoveMsiHistoryInstallInfo(string productCode, string installingVersion, string installedVersion)
        {
            /* If the target system has installed our app,
			 * because the system components have not been uninstalled,
			 * references to system parts are left in the registry, so the second secondary installation is not normal
			 * The second installation error is caused by the presence of remaining key values.
			 *
			 * To eradicate this situation, write some useless information into the registry in the relevant directory during the installation process.
			 * And when uninstalling, delete the registry with this information
			 * Because other software may refer to system components
			 * In order to avoid deleting other keys, the components are collected after collection (environment information of other software on 12/13/2016)
			 * The ID is deleted
			 */
            Logger.Instance.Info("RemoveMsiHistoryInstallInfo");
            // The two version arguments are only logged and do not affect which entries are
            // removed.
            Logger.Instance.Debug("Current installing client version is: " + installingVersion);
            Logger.Instance.Debug("Current installed client version is: " + installedVersion);
            Logger.Instance.Debug("Current installed client code is: " + productCode);

            // An empty product code returns before any change, since every component is matched
            // against it.
            if (string.IsNullOrEmpty(productCode))
            {
                Logger.Instance.Debug("Product code is empty, exiting RemoveMsiHistoryInstallInfo");
                return;
            }

            string[] componentIdArray = new string[] { "5C9414C2E5ABB387B6961AE6A4D8948D",
                                                        "D5893182AD9979701A3E03B3DC5BC423",
                                                        "1D6248484064B682FFF4782884FD5141",
                                                        "3F104CA3803A5CF90F430F8B28E15A54",
                                                        "954C88A306FA95B7E57338411A11CF22",
                                                        "9D0137F821CEBFD7805C18AA54756BEE",
                                                        "C4940A687A3B2D83014B344234BCDA02",
                                                        "C5C49F29DCCB3F35C343C8AF2B519192",
                                                        "D153D0C45561646CFE9B7F06DA78AABE",
                                                        "56FE13AA4D96C8266F147660FF8C1229",
                                                        "20ADFA3F7A598F224B57B7C4202B709B",
                                                        "5A2A7B8E3987C067FD612E35FFDE247B",
                                                        "73A5D9B0BBB78DC96485B2A1EB162E40",
                                                        "7976FC9562C6C0C24BD5FA8B5C73976C",
                                                        "1FB05C8793E685F158157FEF5F1EDED9",
                                                        "23C643F96A037FF504741DFD34EE8454",
                                                        "24C216EAED01DCECBBC8F53D9C9AF5FA",
                                                        "2E49C35EAB25E79591D45F6D01BB3CDC",
                                                        "96D50E348DF64DC9F10BB657BFAB0BE4",
                                                        "99207AE6E3C3146FEADABC709EE77F35",
                                                        "A049D7B018077EF52888B47EB4C5B2E9",
                                                        "A8A9FB9D296F1EA28A3BE87E0B043AC1",
                                                        "CE4EDE046F2434522F566B0C3DC5072A",
                                                        "CE5EAF6B63D185AEDD1AC4332264B5E3",
                                                        "DEC994DEE4C8FDEB49464796E77F0779",
                                                        "B513DEBFC8C7BAF543E75192D47DB287"
                                                       };

            // Each component ID gets its own try, so an exception on one is logged and the rest
            // are still processed.
            int length = componentIdArray.Length;
            for (int i = 0; i < length; i++)
            {
                try
                {
                    RemoveMsiComponentInfo(componentIdArray[i], productCode);
                }
                catch (Exception ex)
                {
                    Logger.Instance.Debug($"RemoveMsiHistoryInstallInfo exception: {ex}");
                }
            }
        }

        /// <summary>
        /// For one component key, deletes the value and the subkey named productCode, matched
        /// ignoring case. It then removes the whole component key when the product was its only
        /// reference. Nothing happens when the key is missing, cannot be opened writable, or has no
        /// values.
        /// </summary>
        private static void RemoveMsiComponentInfo(string componentID, string productCode)
        {
            // when components value name/value count is 1 and sub key name count is 0
            // this means some can find components registry, but is cruft key
            var componentsKey = $"{ComponentsUserData}\\{componentID}";
            if (!RegistryHelper.SubKeyExists(Registry.LocalMachine, componentsKey))
            {
                Logger.Instance.Debug($"Registry key was not found, path: {componentsKey}, it could be first time product install");
                return;
            }

            using RegistryKey key = RegistryHelper.OpenSubKey(Registry.LocalMachine, componentsKey, true);
            if (key == null)
            {
                Logger.Instance.Debug($"Failed to open component registry key: {componentsKey}");
                return;
            }

            Logger.Instance.Debug($"Find component registry key: {componentsKey}");

            int valueCount = key.ValueCount;
            // A key with no values is left untouched, even if it has a subkey named by the product
            // code.
            if (valueCount > 0)
            {
                Logger.Instance.Debug($"The component registry value: {valueCount}");

                // get all value names
                string[] names = key.GetValueNames();

                // get all sub key names and count
                string[] subKeyNames = key.GetSubKeyNames();
                int subKeyNameCount = subKeyNames.Length;

                bool isNeedDeleteParentKey = false;
                bool isNeedDeleteSubkey = false;

                // when valueCount is 1, means it is cruft key, need also delete parentKey
                for (int i = 0; i < valueCount; i++)
                {
                    // The value's data is read only for the log line; matching uses the value
                    // name.
                    string value = key.GetValue(names[i], string.Empty).ToString();

                    Logger.Instance.Debug($"Find registry key, key value: {names[i]}, file name: {value}");

                    if (string.Equals(names[i], productCode, StringComparison.InvariantCultureIgnoreCase))
                    {
                        Logger.Instance.Debug($"The component key value {names[i]} is residual information, delete it");

                        // With throwOnMissingValue set to false, a value that is already gone is
                        // ignored rather than raising an exception.
                        key.DeleteValue(names[i], false);

                        // The parent flag is set only when the deleted value was the key's single
                        // value, so the key now has no values left.
                        if (valueCount == 1)
                        {
                            isNeedDeleteParentKey = true;
                        }
                    }
                }

                // when subKeyNameCount is 1, means it is cruft key, need also delete parentKey
                if (subKeyNameCount != 0)
                {
                    for (int i = 0; i < subKeyNameCount; i++)
                    {
                        Logger.Instance.Debug($"Find registry key, key value: {subKeyNames[i]}");

                        if (string.Equals(subKeyNames[i], productCode, StringComparison.InvariantCultureIgnoreCase))
                        {
                            Logger.Instance.Debug($"The component key value {subKeyNames[i]} is residual information, delete it");
                            key.DeleteSubKeyTree(subKeyNames[i]);

                            // Likewise, the subkey flag is set only when the deleted subkey was
                            // the only one; a key with no subkeys at all sets it in the else
                            // branch.
                            if (subKeyNameCount == 1)
                            {
                                isNeedDeleteSubkey = true;
                            }
                        }
                    }
                }
                else
                {
                    isNeedDeleteSubkey = true;
                }

                // Both conditions must hold. One value named by the product code and no subkeys
                // means the value is deleted and then the whole key. A second value from another
                // product keeps the key with just that value.
                if (isNeedDeleteSubkey && isNeedDeleteParentKey)
                {
                    // The one-argument overload deletes the tree through the Components parent
                    // while this method's own key is still open under its using declaration.
                    RemoveMsiComponentInfo(componentID);
                }
            }
        }

        /// <summary>
        /// Removes a whole component key. It rechecks that the key exists and opens it read-only
        /// only to confirm access, then closes it, opens the Components parent writable and deletes
        /// the component's subtree. A missing key or one that fails to open is logged and left
        /// alone.
        /// </summary>
        private static void RemoveMsiComponentInfo(string componentID)
        {
            var subKeyFullPath = $@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Components\" + componentID;
            if (!RegistryHelper.SubKeyExists(Registry.LocalMachine, subKeyFullPath))
            {
                Logger.Instance.Debug($"Registry key was not found, path: {subKeyFullPath}, it could be first time product install");
                return;
            }

            RegistryKey key = RegistryHelper.OpenSubKey(Registry.LocalMachine, subKeyFullPath);
            if (key == null)
            {
                Logger.Instance.Debug($"Failed to open component registry key: {subKeyFullPath}");
                return;
            }
            else
            {
                key.Close();

                Logger.Instance.Debug($"Find component registry key: {subKeyFullPath}");

                // If the parent cannot be opened writable, nothing is deleted and nothing is
                // logged.
                RegistryKey componentsKey = RegistryHelper.OpenSubKey(Registry.LocalMachine, ComponentsUserData, true);
                if (componentsKey != null)
                {
                    Logger.Instance.Debug($"The registry {subKeyFullPath} is residual information, delete it");
                    componentsKey.DeleteSubKeyTree(componentID);
                    componentsKey.Close();
                }
            }
        }
    }
}
