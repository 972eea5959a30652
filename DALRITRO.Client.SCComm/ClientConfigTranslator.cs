/*
 * Turns a policy from the service proxy into local client configuration by running command-line
 * tools, writing registry values and replacing data files. UsePolicy starts nine background
 * threads, each running one Save or Set step under LogFailure, and blocks until every step has
 * signalled its ManualResetEvent. Core-client steps send arguments through ExecuteCoreClientAPI
 * and do nothing when ClientCommService.ClientVersion is empty; MBAE steps go through
 * ExecuteMBAEAPI and need ClientCommService.MbaeVersion. Shield and exclusion lists are reconciled
 * by having the tool write its current list to a temp file, comparing it with the policy, then
 * sending delete and add commands. Encrypted blobs are written to files under
 * ClientConsts.ClientCommonDataPath only when their bytes differ, and a named event tells other
 * processes. Languages and the static path fields are computed once, when the type is initialized.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Text;
using System.Threading;
using ApiClients.SCClientServiceApi;
using SCClientServiceProxy = ApiClients.SCClientServiceApi.SCClientServiceProxy;
using SC.Common;
using Microsoft.Win32;
using System.Globalization;

namespace DALRITRO.Client.SCComm
{
    /// <summary>
    /// provide methods to translat web services protocol to local configuration, such as protection engine, client updater, scheduler, shield software...
    /// </summary>
    internal class ClientConfigTranslator
    {
        #region Const Properties

        /// <summary>
        /// The default name of the DB event
        /// </summary>
        private const string DBEventName = "Global\\MBAMUpdateDB";

        /// <summary>
        /// The default name of the DB file 
        /// </summary>
        private const string DBFileName = "rules.new";

        /// <summary>
        /// The event name of the DB update
        /// </summary>
        private const string DBUpdateNotificationEvent = "Global\\MBAMUpdateDB";

        /// <summary>
        /// The name of the exclusion file, it must be the same as SC.Service
        /// </summary>
        private const string IgnoreListFileName = "ignore.dat";

        /// <summary>
        /// The event name of the ignore list update
        /// </summary>
        private const string IgnoreListUpdateNotificationEvent = "Global\\MBAMUpdateConfig";

        /// <summary>
        /// The name of custom signature updater file name, it must be the same as SC.Service
        /// </summary>
        private const string SignatureUpdaterFileName = "custom.conf";

        #endregion Const Properties

        /// <summary>
        /// Selects how SaveSettingToRegistry converts its string value before writing it; Bool is 0
        /// and the others follow as 1, 2 and 3.
        /// </summary>
        private enum SettingType
        {
            Bool = 0,
            Time,
            String,
            Number
        }

        // schedule flags
        private const int SCHEDULE_REALTIME = 0x01;
        /// <summary>
        /// Each flag is a separate bit, so any set of them can be combined with bitwise OR into one
        /// integer mask without overlap.
        /// </summary>
        private const int SCHEDULE_HOURLY = 0x02;
        private const int SCHEDULE_DAILY = 0x04;
        private const int SCHEDULE_WEEKLY = 0x08;
        private const int SCHEDULE_MONTHLY = 0x10;
        private const int SCHEDULE_ONCE = 0x20;
        private const int SCHEDULE_ONREBOOT = 0x40;
        /// <summary>
        /// Action and scan-kind flags start at 0x1000, leaving the low bits for the frequency flags
        /// above.
        /// </summary>
        private const int SCHEDULE_UPDATE = 0x1000;
        private const int SCHEDULE_SCAN_QUICK = 0x2000;
        private const int SCHEDULE_SCAN_FULL = 0x4000;
        private const int SCHEDULE_SCAN_FLASH = 0x8000;
        /// <summary>
        /// Behaviour modifiers use the bits from 0x100000 upward, above the scan-kind group.
        /// </summary>
        private const int SCHEDULE_SILENT = 0x100000;
        private const int SCHEDULE_WAKEFROMSLEEP = 0x200000;
        private const int SCHEDULE_SCAN_REMOVE = 0x400000;
        private const int SCHEDULE_SCAN_TERMINATE = 0x800000;
        private const int SCHEDULE_SCAN_REBOOT = 0x1000000;
        private const int SCHEDULE_SCAN_LOG = 0x2000000;

        /// <summary>
        /// Maps policy setting paths to client registry values
        /// </summary>
        private readonly Dictionary<string, string> NameMap = new Dictionary<string, string>()
        {
            {"//PolicyContentInfo/Setting/IsCloseIE", @"HKEY_CURRENT_USER\Software\Draberia' Anti-Malware\terminateie"},
            {"//PolicyContentInfo/Setting/IsSaveLogFile", @"HKEY_CURRENT_USER\Software\Draberia' Anti-Malware\autosavelog"}
        };

        /// <summary>
        /// Save the configuration to registry
        /// </summary>
        /// <param name="type">The setting type</param>
        /// <param name="dstRegKeyName">The registry key name</param>
        /// <param name="dstRegValueName">The registry value name</param>
        /// <param name="dstRegValue">The value to save</param>
        /// <returns>Return value indicates a successful translation, otherwise false</returns>
        private static bool SaveSettingToRegistry(SettingType type, string dstRegKeyName, string dstRegValueName, string dstRegValue)
        {
            // Any parse, conversion or registry exception inside the branches lands in the catch
            // below and the method returns false instead of throwing.
            try
            {
                if (type == SettingType.Bool)
                {
                    // bool.Parse accepts only "True" or "False", in any letter case and with
                    // surrounding spaces; a value such as "1" or "yes" throws FormatException and
                    // ends in the catch.
                    bool bValue = bool.Parse(dstRegValue);
                    // Convert.ToUInt32 maps true to 1 and false to 0, so "True" is stored as DWORD
                    // 1.
                    uint value = Convert.ToUInt32(bValue);
                    Microsoft.Win32.Registry.SetValue(dstRegKeyName, dstRegValueName, value, RegistryValueKind.DWord);

                    Logger.Instance.Debug(string.Format("Bool Translated, name: {0}, value: {1}", dstRegValueName, value));

                    return true;
                }

                if (type == SettingType.Time)
                {
                    // Only the hour of the parsed time is kept: "14:30" parses to today at 14:30
                    // and is stored as DWORD 14, so the minutes are lost.
                    DateTime time = DateTime.Parse(dstRegValue);
                    uint value = (uint)time.Hour;
                    Microsoft.Win32.Registry.SetValue(dstRegKeyName, dstRegValueName, value, RegistryValueKind.DWord);

                    Logger.Instance.Debug(string.Format("Time Translated, name: {0}, value: {1}", dstRegValueName, value));

                    return true;
                }

                if (type == SettingType.String)
                {
                    // String values go into the registry unchanged as a REG_SZ value.
                    Microsoft.Win32.Registry.SetValue(dstRegKeyName, dstRegValueName, dstRegValue, RegistryValueKind.String);

                    Logger.Instance.Debug(string.Format("String Translated, name: {0}, value: {1}", dstRegValueName, dstRegValue));

                    return true;
                }
                
                if (type == SettingType.Number)
                {
                    // "42" becomes 42; a negative or non-numeric text throws OverflowException or
                    // FormatException and the method returns false.
                    uint value = Convert.ToUInt32(dstRegValue);
                    Microsoft.Win32.Registry.SetValue(dstRegKeyName, dstRegValueName, value, RegistryValueKind.DWord);

                    Logger.Instance.Debug(string.Format("Number Translated, name: {0}, value: {1}", dstRegValueName, value));

                    return true;
                }

                // Reached only for a SettingType value outside the four named members, for example
                // an integer cast to the enum.
                Logger.Instance.Error("translating setting failed.");
            }
            catch(Exception ex)
            {
                Logger.Instance.Error(ex.ToString());
            }

            // False covers both the unknown type and any caught exception; the caller gets no
            // detail beyond the log.
            return false;
        }

        /// <summary>
        /// Applys the specified policy to the client.
        /// </summary>
        /// <param name="policy">the policy to use.</param>
        public static void UsePolicy(SCClientServiceProxy.PolicyContentInfo policy)
        {
            // policy is dereferenced here, on the calling thread, so a null policy throws before
            // any worker thread starts.
            Logger.Instance.Debug("Use Policy: " + policy.Name + " Ver:" + policy.x_Version);

            // These checks only log; the method goes on, and each step checks the version again
            // and skips itself.
            if (string.IsNullOrEmpty(ClientCommService.ClientVersion))
            {
                Logger.Instance.Debug("WARNING: MBAM configuration in policy has been skipped because MBAM was not found on this computer");
            }
            if (string.IsNullOrEmpty(ClientCommService.MbaeVersion))
            {
                Logger.Instance.Debug("WARNING: MBAE configuration in policy has been skipped because MBAE was not found on this computer");
            }

            // set policy settings and schedules asynchronously
            Thread[] saveThreads = new[]
                {
                    new Thread(LogFailure(obj =>
                        {
                            // obj is the ManualResetEvent passed to Start below; setting it is how
                            // this step reports completion to the WaitAll further down.
                            ManualResetEvent saveThreadCompletedEvent = obj as ManualResetEvent;
                            // set the policy settings
                            SaveSettings(policy.Setting);
                            saveThreadCompletedEvent.Set();
                        }
                    )),

                    new Thread(LogFailure(obj =>
                        {
                            ManualResetEvent saveThreadCompletedEvent = obj as ManualResetEvent;
                            // delete and set schedules via client api            
                            SaveSchedule(policy.Schedule);
                            saveThreadCompletedEvent.Set();
                        }
                    )),

                    new Thread(LogFailure(obj =>
                        {
                            ManualResetEvent saveThreadCompletedEvent = obj as ManualResetEvent;
                            // SaveUpdater gets the whole policy because it reads both Updater and
                            // SignatureUpdater.
                            SaveUpdater(policy); 
                            saveThreadCompletedEvent.Set();
                        }
                    )),

                    // save signature updater            
                    new Thread(LogFailure(obj =>
                        {
                            ManualResetEvent saveThreadCompletedEvent = obj as ManualResetEvent;
                            // A null SignatureUpdater makes this call throw; LogFailure then logs
                            // the error and signals the event.
                            SaveSignatureUpdater(policy.SignatureUpdater);
                            saveThreadCompletedEvent.Set();
                        }
                    )),

                    // save exclusions via client api            
                    new Thread(LogFailure(obj =>
                        {
                            ManualResetEvent saveThreadCompletedEvent = obj as ManualResetEvent;
                            SaveIgnoreList(policy.IgnoreList);
                            saveThreadCompletedEvent.Set();
                        }
                    )),

                    // save protection settings            
                    new Thread(LogFailure(obj =>
                        {
                            ManualResetEvent saveThreadCompletedEvent = obj as ManualResetEvent;
                            SaveProtectionModule(policy.Protection);
                            saveThreadCompletedEvent.Set();
                        }
                    )),

                    // set protection mode             
                    new Thread(LogFailure(obj => 
                        {
                            ManualResetEvent saveThreadCompletedEvent = obj as ManualResetEvent;
                            // policy.Protection is read here and in the SaveProtectionModule
                            // thread at the same time; a null Protection throws and is handled by
                            // LogFailure.
                            SetProtectionMode(policy.Protection.IsEnabledProtection);

                            if (!string.IsNullOrEmpty(ClientCommService.ClientVersion))
                            {
                                // Runs after SetProtectionMode in the same thread, so
                                // SetProtectionMode decides using the registry value left by the
                                // previous policy, and this line then records the new one for
                                // CoreClientPMIsEnabled to read next time.
                                SaveSettingToRegistry(SettingType.Bool, ClientConsts.ClientHLMKey, "startwithwindows", policy.Protection.IsEnabledProtection.ToString());
                            }

                            saveThreadCompletedEvent.Set();
                        }
                    )),

                    // save MBAE protection module settings
                    new Thread(LogFailure(obj =>
                        {
                            ManualResetEvent saveThreadCompletedEvent = obj as ManualResetEvent;
                            // A null MBAESetting is passed through as is; SaveMBAEProtectionModule
                            // treats null as a request to stop protection.
                            SaveMBAEProtectionModule(policy.MBAESetting);
                            saveThreadCompletedEvent.Set();
                        }
                    )),

                    // save MBAE exclusion list
                    new Thread(LogFailure(obj =>
                        {
                            ManualResetEvent saveThreadCompletedEvent = obj as ManualResetEvent;
                            SaveMBAEExclusionList(policy.ExclusionList);
                            saveThreadCompletedEvent.Set();
                        }
                    ))
                };

            // Thread i gets event i as its start argument, so both arrays must keep the same
            // length and order.
            int length = saveThreads.Length;
            ManualResetEvent[] saveCompletedEvents = new ManualResetEvent[length];
            for (int index = 0; index < length; index++)
            {
                saveCompletedEvents[index] = new ManualResetEvent(false);
                // Background threads do not keep the process alive if it is shutting down while a
                // step is still running.
                saveThreads[index].IsBackground = true;
                saveThreads[index].Start(saveCompletedEvents[index]);
            }

            // Blocks the caller until all nine steps have signalled. The steps run in parallel, so
            // the order of tool invocations across steps is not fixed. WaitHandle.WaitAll accepts
            // at most 64 handles.
            WaitHandle.WaitAll(saveCompletedEvents);
            foreach (ManualResetEvent saveCompletedEvent in saveCompletedEvents)
            {
                // The events are closed only after WaitAll returns, when no thread will set them
                // again.
                saveCompletedEvent.Close();
            }

            Logger.Instance.Debug("Policy settings completed.");
        }

        /// <summary>
        /// Wraps a policy save step: a failure is logged and still signals the step's completion
        /// event, so it neither ends the process nor keeps UsePolicy waiting.
        /// </summary>
        private static ParameterizedThreadStart LogFailure(ParameterizedThreadStart save)
        {
            // The returned delegate runs on the worker thread and forwards the same obj, the
            // completion event, to the wrapped step.
            return obj =>
            {
                // Each step calls Set as its last statement, so a step that finishes normally
                // signals once; a step that throws skips its own Set and is signalled by the catch
                // instead. Without this, an unhandled exception on a worker thread would end the
                // process, or WaitAll would wait forever.
                try
                {
                    save(obj);
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error(ex, "Failed to apply a policy setting.");
                    (obj as ManualResetEvent).Set();
                }
            };
        }

        /// <summary>
        /// Saves the policy settings via Draberia Anti-Malware Client API
        /// </summary>
        /// <param name="setting">The policy settings</param>
        private static void SaveSettings(SCClientServiceProxy.PolicySetting setting)
        {
            // With no core client version the whole method does nothing; the policy values are
            // neither applied nor stored.
            if (!string.IsNullOrEmpty(ClientCommService.ClientVersion))
            {
                // Each flag becomes a separate tool run of the form "/set name on|off"; for
                // example IsCloseIE true gives "/set terminateie on". Every run waits up to
                // ClientConsts.ExecutionTimeout, so these calls make this the longest step.
                ExecuteCoreClientAPI(ClientConsts.ClientAPIExecFileName, "/set terminateie " + (setting.IsCloseIE ? "on" : "off"));
                ExecuteCoreClientAPI(ClientConsts.ClientAPIExecFileName, "/set autosavelog " + (setting.IsSaveLogFile ? "on" : "off"));
                ExecuteCoreClientAPI(ClientConsts.ClientAPIExecFileName, "/set reportthreats " + (setting.IsReportStatistics ? "on" : "off"));
                ExecuteCoreClientAPI(ClientConsts.ClientAPIExecFileName, "/set contextmenu " + (setting.IsCreateContextMenu ? "on" : "off"));
                ExecuteCoreClientAPI(ClientConsts.ClientAPIExecFileName, "/set openlog " + (setting.IsOpenLogFile ? "on" : "off"));
                ExecuteCoreClientAPI(ClientConsts.ClientAPIExecFileName, "/set updatewarn " + (setting.IsWarnWhenDBOutdated ? "on" : "off"));
                // WarnDays is appended in its string form; a value of 7 gives "/set updatewarndays
                // 7".
                ExecuteCoreClientAPI(ClientConsts.ClientAPIExecFileName, "/set updatewarndays " + setting.WarnDays);
                ExecuteCoreClientAPI(ClientConsts.ClientAPIExecFileName, "/set alwaysscanregistry " + (setting.IsScanRegistryObjects ? "on" : "off"));
                ExecuteCoreClientAPI(ClientConsts.ClientAPIExecFileName, "/set alwaysscanmemory " + (setting.IsScanMemoryObjects ? "on" : "off"));
                ExecuteCoreClientAPI(ClientConsts.ClientAPIExecFileName, "/set alwaysscanfiles " + (setting.IsScanFileSystem ? "on" : "off"));
                ExecuteCoreClientAPI(ClientConsts.ClientAPIExecFileName, "/set alwaysscanheuristics " + (setting.IsScanExtraObjects ? "on" : "off"));
                ExecuteCoreClientAPI(ClientConsts.ClientAPIExecFileName, "/set alwaysscanstartups " + (setting.IsScanStartupObject ? "on" : "off"));
                ExecuteCoreClientAPI(ClientConsts.ClientAPIExecFileName, "/set advancedHeuristics " + (setting.IsEnableHeuristicsEngine ? "on" : "off"));
                ExecuteCoreClientAPI(ClientConsts.ClientAPIExecFileName, "/set alwaysscanarchives " + (setting.IsEnableScanArchive ? "on" : "off"));
                // The three detection settings pass the policy's action value as text instead of
                // on/off.
                ExecuteCoreClientAPI(ClientConsts.ClientAPIExecFileName, "/set detectpup " + setting.ActionForPUP);
                ExecuteCoreClientAPI(ClientConsts.ClientAPIExecFileName, "/set detectpum " + setting.ActionForPUM);
                ExecuteCoreClientAPI(ClientConsts.ClientAPIExecFileName, "/set detectp2p " + setting.ActionForP2P);

                // Languages is filled once at type initialization; when the language directory is
                // missing it is empty and the language is left unchanged.
                if (Languages != null && Languages.Count > 0)
                {
                    string languageDirName;
                    // The policy language must match a nickname read from the first line of a
                    // language file; the matching file name is what the tool receives. The null
                    // test matters because Dictionary.TryGetValue throws ArgumentNullException on
                    // a null key.
                    if (setting.Language != null && Languages.TryGetValue(setting.Language, out languageDirName))
                    {
                        ExecuteCoreClientAPI(ClientConsts.ClientAPIExecFileName, "/set language " + languageDirName);
                    }
                }
            }
	    }

        /// <summary>
        /// Saves the policy updater settings via Draberia Anti-Malware Client API
        /// </summary>
        /// <param name="policy">The policy</param>
        private static void SaveUpdater(SCClientServiceProxy.PolicyContentInfo policy)
        {
            // These throws are caught by LogFailure, which logs them and still signals this step's
            // completion.
            if (policy == null)
            {
                throw new ArgumentNullException("policy");
            }

            if (policy.Updater == null)
            {
                throw new ArgumentNullException("policy.Updater");
            }

            if (!string.IsNullOrEmpty(ClientCommService.ClientVersion))
            {
                ExecuteCoreClientAPI(ClientConsts.ClientAPIExecFileName, "/set downloadprogram " + ((policy.Updater.IsDownloadProgram == true) ? "on" : "off"));
                
                ExecuteCoreClientAPI(ClientConsts.ClientAPIExecFileName, "/set notifyinstallprogram " + ((policy.Updater.NotifyProgramUpdate == true) ? "on" : "off"));

                // The bare "/proxy" is sent on every run before the conditional command below, so
                // it is also sent when no proxy server is configured.
                ExecuteCoreClientAPI(ClientConsts.ClientAPIExecFileName, "/proxy");

                // do not set proxy for self service mode
                if (!policy.SignatureUpdater.IsFromMEEServer && policy.Updater.ProxyServer != null && policy.Updater.ProxyServer.IsUseProxyServer)
                {
                    // Without authentication, credentials stays empty and loggableCredentials
                    // stays null, so the argument holds only address and port.
                    string credentials = string.Empty;
                    string loggableCredentials = null;
                    if (policy.Updater.ProxyServer.IsNeedAuthentication)
                    {
                        // Decrypt first if they are credentials then hide them for logs
                        if (policy.Updater.ProxyServer.Password != null)
                        {
                            var aes = new AESEncryption();
                            // The decrypted password is used twice: in the real argument, and as
                            // the text to be masked in the logged copy.
                            loggableCredentials = aes.Decrypt(policy.Updater.ProxyServer.Password);
                        }

                        // With a null password the result is the user name plus a trailing space,
                        // which the Trim on the next line removes.
                        credentials = string.Format("{0} {1}", policy.Updater.ProxyServer.UserName, loggableCredentials);
                    }

                    // Address "host", Port 8080, user "u" and password "p" give "/proxy host 8080
                    // u p"; without credentials the trailing space from the format is trimmed,
                    // giving "/proxy host 8080".
                    string fullProxyArg = string.Format("/proxy {0} {1} {2}", policy.Updater.ProxyServer.Address, policy.Updater.ProxyServer.Port, credentials).Trim();
                    // Only this masked copy is logged; ExecuteCoreClientAPI passes fullProxyArg
                    // unchanged to the tool.
                    string loggableProxyArg = Utility.ReplaceAtEnd(fullProxyArg, loggableCredentials, "[hidden]");
                    ExecuteCoreClientAPI(ClientConsts.ClientAPIExecFileName, fullProxyArg, loggableProxyArg);
                }
            }
        }

        /// <summary>
        /// Saves the policy protection via Draberia Anti-Malware Client API
        /// </summary>
        /// <param name="protection">The policy protection</param>
        private static void SaveProtectionModule(SCClientServiceProxy.PolicyProtection protection)
        {
            if (!string.IsNullOrEmpty(ClientCommService.ClientVersion))
            {
                // Each protection flag is sent in a separate tool run, in this order.
                ExecuteCoreClientAPI(ClientConsts.ClientAPIExecFileName, "/set fullsilentmode " + ((protection.IsSilentMode == true) ? "on" : "off"));

                ExecuteCoreClientAPI(ClientConsts.ClientAPIExecFileName, "/set limitedusermode " + ((protection.IsLimitedUserMode == true) ? "on" : "off"));

                ExecuteCoreClientAPI(ClientConsts.ClientAPIExecFileName, "/set autoquarantine " + ((protection.IsAutoQuarantine == true) ? "on" : "off"));

                // autoquarantinenotify is sent only while auto quarantine is on; when it is off,
                // the tool keeps its previous notify setting.
                if (protection.IsAutoQuarantine)
                {
                    ExecuteCoreClientAPI(ClientConsts.ClientAPIExecFileName, "/set autoquarantinenotify " + ((protection.IsShowTooltipWhenFileBlock == true) ? "on" : "off"));
                }

                ExecuteCoreClientAPI(ClientConsts.ClientAPIExecFileName, "/set disableipblocking " + ((protection.IsDisableWebsiteBlocking == true) ? "on" : "off"));

                // With a startup delay, the number of seconds is sent, for example "/set
                // delayguistart 30"; otherwise the literal "off".
                if (protection.IsStartupDelay)
                {
                    ExecuteCoreClientAPI(ClientConsts.ClientAPIExecFileName, "/set delayguistart " + protection.StartupDelaySeconds);
                }
                else
                {
                    ExecuteCoreClientAPI(ClientConsts.ClientAPIExecFileName, "/set delayguistart off");
                }

                // The tool setting means "start disabled", so the policy value is inverted:
                // IsStartFileBlock true sends "off".
                ExecuteCoreClientAPI(ClientConsts.ClientAPIExecFileName, "/set startfsdisabled " + (!protection.IsStartFileBlock ? "on" : "off"));

                ExecuteCoreClientAPI(ClientConsts.ClientAPIExecFileName, "/set startipdisabled " + (!protection.IsStartWebSiteBlock ? "on" : "off"));

                // Silent mode is the inverse of showing tooltips: IsShowTooltip false sends "on".
                ExecuteCoreClientAPI(ClientConsts.ClientAPIExecFileName, "/set silentipmode " + ((protection.IsShowTooltip == false) ? "on" : "off"));
            }
        }

        /// <summary>
        /// True for the thirteen techniques listed; SaveMBAETechnique sends these a separate
        /// command for each of the chromebrowser, pdfreader, office, mediaplayer and other
        /// families.
        /// </summary>
        private static bool MBAETechniqueSupportsAllFamilies(SCClientServiceProxy.MbaeTechnique technique)
        {
            bool ret = false;

            switch (technique)
            {
                case SCClientServiceProxy.MbaeTechnique.StackPivotMem:
                case SCClientServiceProxy.MbaeTechnique.SehOverwriteMem:
                case SCClientServiceProxy.MbaeTechnique.SehOverwriteProtectionMem:
                case SCClientServiceProxy.MbaeTechnique.CallerMem:
                case SCClientServiceProxy.MbaeTechnique.SimExecutionFlowMem:
                case SCClientServiceProxy.MbaeTechnique.SetSecurityCookieMem:
                case SCClientServiceProxy.MbaeTechnique.SecurityCookieMem:
                case SCClientServiceProxy.MbaeTechnique.LoadLibraryMem:
                case SCClientServiceProxy.MbaeTechnique.MemProt:
                case SCClientServiceProxy.MbaeTechnique.VtableHijackingMem:
                case SCClientServiceProxy.MbaeTechnique.ShellCodeMem:
                case SCClientServiceProxy.MbaeTechnique.LoadLibraryProtect:
                case SCClientServiceProxy.MbaeTechnique.OldMon:
                    ret = true;
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Covers every technique accepted by MBAETechniqueSupportsAllFamilies plus four more, so
        /// all-family techniques also receive the browser family command.
        /// </summary>
        private static bool MBAETechniqueSupportsBrowser(SCClientServiceProxy.MbaeTechnique technique)
        {
            bool ret = MBAETechniqueSupportsAllFamilies(technique);

            if (!ret)
            {
                switch (technique)
                {
                    case SCClientServiceProxy.MbaeTechnique.ApcPreventCopy:
                    case SCClientServiceProxy.MbaeTechnique.ApcPreventPageFilter:
                    case SCClientServiceProxy.MbaeTechnique.SkipControlFlowMem:
                    case SCClientServiceProxy.MbaeTechnique.TaintPropagation:
                        ret = true;
                        break;
                }
            }

            return ret;
        }

        /// <summary>
        /// The six Java techniques get a single on/off command with no family token.
        /// </summary>
        private static bool MBAETechniqueIsJava(SCClientServiceProxy.MbaeTechnique technique)
        {
            bool ret = false;

            switch (technique)
            {
                case SCClientServiceProxy.MbaeTechnique.JavaSetUnsignedAttachmentPermissionMem:
                case SCClientServiceProxy.MbaeTechnique.JavaLoadDllMem:
                case SCClientServiceProxy.MbaeTechnique.JavaForceLoadLibraryMem:
                case SCClientServiceProxy.MbaeTechnique.JavaParseExpressionMem:
                case SCClientServiceProxy.MbaeTechnique.JavaDesearializeData:
                case SCClientServiceProxy.MbaeTechnique.JavaDeepAccess:
                    ret = true;
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Builds "/{technique} /on|off /{family}" using the enum member's name; StackPivotMem,
        /// "browser" and true give "/StackPivotMem /on /browser". The exit code is ignored.
        /// </summary>
        private static void SaveMBAETechniqueForFamily(SCClientServiceProxy.MbaeTechnique technique, string family, bool enabled)
        {
            var builder = new StringBuilder();
            builder.AppendFormat("/{0} ", technique);
            if (enabled)
            {
                builder.Append("/on ");
            }
            else
            {
                builder.Append("/off ");
            }
            builder.AppendFormat("/{0}", family);

            ExecuteMBAEAPI(MBAEPathConsts.MBAEAPIExecFileName, builder.ToString());
        }

        /// <summary>
        /// These wrappers fix the family token the tool expects; the tokens are lowercase and
        /// differ from the readable labels SaveMBAETechnique builds for its log.
        /// </summary>
        private static void SaveMBAETechniqueForBrowserFamily(SCClientServiceProxy.MbaeTechnique technique, bool enabled)
        {
            SaveMBAETechniqueForFamily(technique, "browser", enabled);
        }

        private static void SaveMBAETechniqueForChromeBrowserFamily(SCClientServiceProxy.MbaeTechnique technique, bool enabled)
        {
            SaveMBAETechniqueForFamily(technique, "chromebrowser", enabled);
        }

        private static void SaveMBAETechniqueForPdfReaderFamily(SCClientServiceProxy.MbaeTechnique technique, bool enabled)
        {
            SaveMBAETechniqueForFamily(technique, "pdfreader", enabled);
        }

        private static void SaveMBAETechniqueForOfficeFamily(SCClientServiceProxy.MbaeTechnique technique, bool enabled)
        {
            SaveMBAETechniqueForFamily(technique, "office", enabled);
        }

        private static void SaveMBAETechniqueForMediaPlayerFamily(SCClientServiceProxy.MbaeTechnique technique, bool enabled)
        {
            SaveMBAETechniqueForFamily(technique, "mediaplayer", enabled);
        }

        private static void SaveMBAETechniqueForOtherFamily(SCClientServiceProxy.MbaeTechnique technique, bool enabled)
        {
            SaveMBAETechniqueForFamily(technique, "other", enabled);
        }

        /// <summary>
        /// Java techniques take their on/off state from the Other flag; JavaDeepAccess with Other
        /// false gives "/JavaDeepAccess /off", with no trailing space.
        /// </summary>
        private static void SaveMBAEJavaTechnique(SCClientServiceProxy.MBAETechnique technique)
        {
            var builder = new StringBuilder();
            builder.AppendFormat("/{0} ", technique.Technique);
            if (technique.Other)
            {
                builder.Append("/on");
            }
            else
            {
                builder.Append("/off");
            }

            ExecuteMBAEAPI(MBAEPathConsts.MBAEAPIExecFileName, builder.ToString());
        }

        private static void SaveMBAETechnique(SCClientServiceProxy.MBAETechnique technique)
        {
            // familyList is used only for the debug log below; the commands are built from the
            // technique flags directly.
            var familyList = new List<string>();
            if (technique.Browser)
            {
                familyList.Add("browser");
            }
            if (technique.ChromeBrowser)
            {
                familyList.Add("Chrome browser");
            }
            if (technique.PdfReader)
            {
                familyList.Add("PDF reader");
            }
            if (technique.Office)
            {
                familyList.Add("Microsoft Office");
            }
            if (technique.MediaPlayer)
            {
                familyList.Add("media player");
            }
            if (technique.Other)
            {
                familyList.Add("other");
            }

            Logger.Instance.Debug(string.Format("About to configure {0} technique with families: {1}", technique.Technique, familyList.Count == 0 ? "(none)" : string.Join(", ", familyList.ToArray())));

            // Java techniques return here, before any family checks, so they never get per-family
            // commands.
            if (MBAETechniqueIsJava(technique.Technique))
            {
                SaveMBAEJavaTechnique(technique);
                return;
            }

            bool isSupportedTechnique = false;

            // These five family commands plus the browser one at the next check give every
            // all-family technique six commands in total.
            if (MBAETechniqueSupportsAllFamilies(technique.Technique))
            {
                SaveMBAETechniqueForChromeBrowserFamily(technique.Technique, technique.ChromeBrowser);
                SaveMBAETechniqueForPdfReaderFamily(technique.Technique, technique.PdfReader);
                SaveMBAETechniqueForOfficeFamily(technique.Technique, technique.Office);
                SaveMBAETechniqueForMediaPlayerFamily(technique.Technique, technique.MediaPlayer);
                SaveMBAETechniqueForOtherFamily(technique.Technique, technique.Other);

                isSupportedTechnique = true;
            }

            if (MBAETechniqueSupportsBrowser(technique.Technique))
            {
                SaveMBAETechniqueForBrowserFamily(technique.Technique, technique.Browser);

                isSupportedTechnique = true;
            }

            // The office-only techniques are not in the all-family list, so no technique receives
            // the office command twice.
            if (MBAETechniqueSupportsOffice(technique.Technique))
            {
                SaveMBAETechniqueForOfficeFamily(technique.Technique, technique.Office);

                isSupportedTechnique = true;
            }

            // NoUnknown is logged as an error but counted as handled, which prevents the second
            // "not supported" message.
            if (technique.Technique == SCClientServiceProxy.MbaeTechnique.NoUnknown)
            {
                Logger.Instance.Error("Nothing to configure for this technique");
                isSupportedTechnique = true;
            }

            // Techniques in none of the lists end here with no command sent, only a log entry.
            if (!isSupportedTechnique)
            {
                // should never reach this point if we have support for all of the technologies
                Logger.Instance.Error("This technique is not yet supported.");
            }
        }

        /// <summary>
        /// ActiveXRestrict and OfficeReplacedPointer are the only techniques that get the office
        /// family command alone.
        /// </summary>
        private static bool MBAETechniqueSupportsOffice(SCClientServiceProxy.MbaeTechnique technique)
        {
            if (technique == SCClientServiceProxy.MbaeTechnique.ActiveXRestrict || technique == SCClientServiceProxy.MbaeTechnique.OfficeReplacedPointer)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// A null settings object means no technique commands are sent, and each technique keeps
        /// its current state.
        /// </summary>
        private static void SaveMBAEAdvancedConfiguration(SCClientServiceProxy.MBAETechniqueSettings techniques)
        {
            if (techniques == null)
            {
                return;
            }

            Logger.Instance.Debug(string.Format("Configuring {0} MBAE techniques", techniques.Techniques.Length));
            // Techniques are applied one after another in array order, and each can start up to
            // six tool runs.
            foreach (var technique in techniques.Techniques)
            {
                SaveMBAETechnique(technique);
            }
        }
        
        /// <summary>
        /// With null settings no general command is sent, and the tool keeps its current values.
        /// </summary>
        private static void SaveMBAEGeneralConfiguration(SCClientServiceProxy.MBAESetting settings)
        {
            if (settings == null)
            {
                return;
            }

            // Each general option is a separate run in the form "/option /on|off".
            ExecuteMBAEAPI(MBAEPathConsts.MBAEAPIExecFileName, string.Format("/autoupgrades /{0}", settings.EnableAutomaticSoftwareUpgrades ? "on" : "off"));
            ExecuteMBAEAPI(MBAEPathConsts.MBAEAPIExecFileName, string.Format("/tooltips /{0}", settings.ShowNotificationBallons ? "on" : "off"));
            ExecuteMBAEAPI(MBAEPathConsts.MBAEAPIExecFileName, string.Format("/logprotectionevents /{0}", settings.LogProtectionEvents ? "on" : "off"));
            // A missing nullable value counts as on: null gives "on", false gives "off", true
            // gives "on". The same rule applies to the two submit settings below.
            bool enabled = !settings.SubmitDriveByExploitUrls.HasValue || settings.SubmitDriveByExploitUrls.Value;
            ExecuteMBAEAPI(MBAEPathConsts.MBAEAPIExecFileName, string.Format("/submitexploitkiturls /{0}", enabled ? "on" : "off"));
            enabled = !settings.SubmitDriveByExploitPayloads.HasValue || settings.SubmitDriveByExploitPayloads.Value;
            ExecuteMBAEAPI(MBAEPathConsts.MBAEAPIExecFileName, string.Format("/submitexploitpayloads /{0}", enabled ? "on" : "off"));
            enabled = !settings.SubmitFileFormatExploitFiles.HasValue || settings.SubmitFileFormatExploitFiles.Value;
            ExecuteMBAEAPI(MBAEPathConsts.MBAEAPIExecFileName, string.Format("/submitfileformat /{0}", enabled ? "on" : "off"));
        }

        /// <summary>
        /// Saves the MBAE protection module settings
        /// </summary>
        /// <param name="protection">the desired MBAE protection configuration</param>
        private static void SaveMBAEProtectionModule(SCClientServiceProxy.MBAESetting protection)
        {
            // It is possible for the MBAE service to have been installed but not have the MBAE client software installed.
            // In this situation just do nothing as there will be nothing to give configuration information to.            
            if (!string.IsNullOrEmpty(ClientCommService.MbaeVersion))
            {
                // A null MBAE setting sends only "/stop"; shields, exclusions and options are left
                // as they are.
                if (protection == null)
                {
                    // protection is off
                    ExecuteMBAEAPI(MBAEPathConsts.MBAEAPIExecFileName, "/stop");
                }
                else
                {                    
                    // Any exception in the steps below skips the remaining ones and is logged at
                    // debug level; the status refresh after this block still runs.
                    try
                    {
                        // Protection, alert and GUI mode are set before the shield lists are
                        // reconciled.
                        ExecuteMBAEAPI(MBAEPathConsts.MBAEAPIExecFileName, protection.IsEnableProtection ? "/start" : "/stop");
                        ExecuteMBAEAPI(MBAEPathConsts.MBAEAPIExecFileName, protection.IsNoMsgBox ? "/noalert" : "/alert");
                        ExecuteMBAEAPI(MBAEPathConsts.MBAEAPIExecFileName, protection.IsNoGUI ? "/nogui" : "/gui");

                        // mbae-cli writes the current shield configuration to the text file whose path is passed on the command-line
                        string pipeNonce = Guid.NewGuid().ToString();
                        string tempFilename = Path.Combine(Path.GetTempPath(), "customShields_" + pipeNonce + ".txt");
                        if (File.Exists(tempFilename))
                        {
                            File.Delete(tempFilename);
                        }
                        File.Create(tempFilename).Close();

                        ExecuteMBAEAPI(MBAEPathConsts.MBAEAPIExecFileName, "/shield-list " + tempFilename);
                        // build the dictionary of applications which should be added or removed from MBAE
                        var compareAgainstApps = new Hashtable();
                        List<string> appsToRemove = new List<string>();
                        StringBuilder commandLineArg = new StringBuilder();
                        for (int i = 0; i < protection.Shields.Length; i++)
                        {
                            commandLineArg.Length = 0;
                            // Only shields with a ShieldType take part in add and delete
                            // reconciliation; the others are only shielded or unshielded by name
                            // in the loop further down.
                            if (protection.Shields[i].ShieldType != null)
                            {
                                // Name "App One.exe", DisplayName "App One" and ProfileType P give
                                // the argument -e "App One.exe" -n sc_AppOne -d "App One" -p P and
                                // the key "App One.exe,sc_AppOne,App One,P".
                                commandLineArg.AppendFormat("-e \"{0}\" -n {1} -d \"{2}\" -p {3}",
                                    protection.Shields[i].Name,
                                    CreateNickname(protection.Shields[i].Name),
                                    protection.Shields[i].DisplayName,
                                    protection.Shields[i].ProfileType);
                                // Hashtable.Add throws ArgumentException on a duplicate key, so
                                // two policy shields that produce the same four fields land in the
                                // catch below and the remaining steps are skipped.
                                compareAgainstApps.Add(string.Format("{0},{1},{2},{3}",
                                    protection.Shields[i].Name,
                                    CreateNickname(protection.Shields[i].Name),
                                    protection.Shields[i].DisplayName,
                                    protection.Shields[i].ProfileType), commandLineArg.ToString());
                            }
                            // else this is a non-MBAE shield configuration, so do nothing with it
                        }

                        // shields that match the desired configuration are removed from the dictionary,
                        // the others are removed from the client; all remaining applications need to be added.
                        string[] existingSCApps = File.ReadAllLines(tempFilename, Encoding.Unicode);
                        File.Delete(tempFilename);
                        foreach (var configuration in existingSCApps)
                        {
                            string[] configBits = Regex.Split(configuration, ";", RegexOptions.IgnoreCase);
                            if (configBits.Length == 5)
                            {
                                string hashKey = string.Format("{0},{1},{2},{3}", configBits[0], configBits[1], configBits[2], configBits[3]);
                                // A line whose first four fields match a policy key is already
                                // correct, so its key is removed and no add is sent for it.
                                if (compareAgainstApps.ContainsKey(hashKey))
                                {
                                    // already correct
                                    compareAgainstApps.Remove(hashKey);
                                }
                                else
                                {
                                    // The second field, the nickname position in the key layout,
                                    // is what "/shield-del" receives.
                                    appsToRemove.Add(configBits[1]);
                                }
                            }
                        }

                        // what isn't within the policy but is in the shield list should be removed
                        if (appsToRemove.Count > 0)
                        {
                            for (int i = 0; i < appsToRemove.Count; i++)
                            {
                                // Deletes are sent before adds, so an entry that changed only in
                                // display name or profile is removed and then added again in its
                                // new form.
                                ExecuteMBAEAPI(MBAEPathConsts.MBAEAPIExecFileName, "/shield-del " + appsToRemove[i]);
                            }
                        }

                        // what is within the policy but doesn't exist in mbae shield configuration should be added
                        if (compareAgainstApps.Count > 0)
                        {
                            foreach (DictionaryEntry de in compareAgainstApps)
                            {
                                // Adds go out in Hashtable enumeration order, which is not the
                                // policy order.
                                ExecuteMBAEAPI(MBAEPathConsts.MBAEAPIExecFileName, "/shield-add " + de.Value);
                            }
                        }

                        // Every policy shield, whether typed or not, then gets "/shield" or
                        // "/unshield"; typed shields are addressed by their nickname, the others
                        // by their raw name.
                        for (int i = 0; i < protection.Shields.Length; i++)
                        {
                            SCClientServiceProxy.ApplicationName shieldedApplication = protection.Shields[i];
                            if (shieldedApplication.IsEnabled)
                            {
                                ExecuteMBAEAPI(MBAEPathConsts.MBAEAPIExecFileName, string.Format("/shield {0}",
                                    shieldedApplication.ShieldType == null ? shieldedApplication.Name : CreateNickname(shieldedApplication.Name)));
                            }
                            else
                            {
                                ExecuteMBAEAPI(MBAEPathConsts.MBAEAPIExecFileName, string.Format("/unshield {0}",
                                    shieldedApplication.ShieldType == null ? shieldedApplication.Name : CreateNickname(shieldedApplication.Name)));
                            }
                        }

                        // General options and technique settings are applied last, after all
                        // shield commands.
                        SaveMBAEGeneralConfiguration(protection);
                        SaveMBAEAdvancedConfiguration(protection.Techniques);
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Debug(ex.ToString());
                    }
                }

                // The cached status is refreshed after every run, including the null-setting path,
                // so MBAEProtectionStatus reflects the state after this policy.
                _MBAEProtectionStatus = GetMBAEStatus(MBAEPathConsts.MBAEAPIExecFileName, "/status");
            }
        }

        /// <summary>
        /// Creates the nickname for shield applications
        /// </summary>
        /// <param name="appName">the executable name of the application</param>
        /// <returns>The nickname value required by MBAE Client API</returns>
        private static string CreateNickname(string appName)
        {
            // Only the last extension is removed and spaces are dropped: "My App.v2.exe" gives
            // "sc_MyApp.v2", and a name without a dot keeps its full text.
            int fileExtensionIndex = appName.LastIndexOf(".");
            if (fileExtensionIndex > -1)
            {
                appName = appName.Substring(0, fileExtensionIndex);
            }

            return string.Format("sc_{0}", appName.Replace(" ", ""));
        }

        /// <summary>
        /// Executes the client api 
        /// </summary>
        /// <param name="arguments">the arguments.</param>
        public static void ExecuteCoreClientAPI(string fileName, string arguments, string loggableArguments = null)
        {
            // Logs the masked arguments when the caller supplies them, so SaveUpdater's decrypted
            // password is not logged.
            Logger.Instance.Debug(string.Format("Launch client api, filename: {0}, args: {1}", fileName, loggableArguments ?? arguments));

            try
            {
                int exitCode;
                // The exit code is only logged, never returned, so callers of this method cannot
                // tell success from failure.
                bool finished = Utility.ExecuteProgramWithExitCode(fileName, arguments, ClientConsts.ExecutionTimeout, out exitCode);
                
                if (finished)
                {
                    Logger.Instance.Debug("mbamapi.exe exit code: " + exitCode);
                }
                else
                {
                    Logger.Instance.Error("mbamapi.exe execution timeout, it didn’t finish in 2 minutes.");
                }
            }
            catch (Exception ex)
            {
                // Launch errors are logged and swallowed, and the caller goes on to its next
                // command.
                Logger.Instance.Error("There was a problem calling the client API: " + ex);
            }
        }

        /// <summary>
        /// Executes the MBAE Client Api
        /// </summary>
        /// <param name="fileName">the path and filename of the exe file to execute</param>
        /// <param name="parameter">the parameter to give the exe</param>
        /// <returns>the return value of the process, non-zero for command not run/other failure</returns>
        public static int ExecuteMBAEAPI(string fileName, string parameter)
        {
            // The full parameter is traced before launch; unlike ExecuteCoreClientAPI there is no
            // masked variant.
            Logger.Instance.Trace("Launch mbae api, filename: " + fileName + ", parm: " + parameter);

            try
            {
                int exitCode;
                bool finished = Utility.ExecuteProgramWithExitCode(fileName, parameter, ClientConsts.ExecutionTimeout, out exitCode);
             
                if (finished)
                {
                    Logger.Instance.Debug("mbae-cli.exe exit code: " + exitCode + ", parm: " + parameter);
                }
                else
                {
                    Logger.Instance.Error("mbae-cli.exe execution timeout, it didn’t finish in 2 minutes. parm: " + parameter);
                }

                // The exit code is returned whether or not the run finished within the timeout.
                return exitCode;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex.ToString());
            }

            // 16 is returned when launching throws; being non-zero, it makes GetMBAEStatus report
            // false.
            return 16;
        }

        /// <summary>
        /// Cached protection status; null until the first read of MBAEProtectionStatus or the next
        /// refresh by SaveMBAEProtectionModule.
        /// </summary>
        private static bool? _MBAEProtectionStatus = null;
        /// <summary>
        /// Gets the status of the MBAE service
        /// </summary>
        /// <returns></returns>
        public static bool MBAEProtectionStatus
        {
            get
            {
                // The first read runs the tool with "/status"; later reads return the cached value
                // until SaveMBAEProtectionModule replaces it.
                if (!_MBAEProtectionStatus.HasValue)
                {
                    _MBAEProtectionStatus = GetMBAEStatus(MBAEPathConsts.MBAEAPIExecFileName, "/status");
                }

                return _MBAEProtectionStatus.Value;
            }
        }

        /// <summary>
        /// Gets the status of the MBAE service
        /// </summary>
        /// <param name="fileName">the exe file to run</param>
        /// <param name="parameter">the signals mbae-cli what to look for</param>
        /// <returns></returns>
        private static bool GetMBAEStatus(string fileName, string parameter)
        {
            // Only exit code 0 counts as protected; any other code, including the 16 for a failed
            // launch, gives false.
            return ExecuteMBAEAPI(fileName, parameter) == 0;
        }

        /// <summary>
        /// Save ignore list
        /// </summary>
        /// <param name="ignoreList">The whitelist policy</param>
        private static void SaveIgnoreList(SCClientServiceProxy.PolicyIgnoreList ignoreList)
        {
            try
            {
                if (!string.IsNullOrEmpty(ClientCommService.ClientVersion))
                {
                    // exclusions.dat is deleted on every policy application while the core client
                    // is present, whether or not the ignore list changed.
                    string localCoreClientExclusionFullPath = Path.Combine(ClientConsts.ClientCommonDataPath, "exclusions.dat");
                    Logger.Instance.Debug("Deleting local ignore list file: " + localCoreClientExclusionFullPath);
                    File.Delete(localCoreClientExclusionFullPath);
                    Logger.Instance.Debug("Local ignore list file was deleted.");

                    byte[] encryptBuffer = null;
                    // A missing ignore.dat leaves encryptBuffer null.
                    if (File.Exists(IgnoreListFileFullPath))
                    {
                        encryptBuffer = File.ReadAllBytes(IgnoreListFileFullPath);
                    }

                    byte[] policyBuffer = null;
                    // An empty encrypted array is treated the same as no ignore list.
                    if (ignoreList != null && ignoreList.EncryptedText != null && ignoreList.EncryptedText.Length > 0)
                    {
                        policyBuffer = ignoreList.EncryptedText;
                    }

                    bool byteComparisonIsDifferent = false;
                    // When the comparison reports a difference, the policy bytes replace the file,
                    // or the file is deleted if the policy has none.
                    if (!Utility.ByteArrayCompare(encryptBuffer, policyBuffer))
                    {
                        if ((null == encryptBuffer) && (null == policyBuffer))
                        {
                            Logger.Instance.Debug("Ignore list setting is not changed.");
                        }
                        else
                        {
                            if (policyBuffer != null)
                            {
                                Logger.Instance.Debug("Creating ignore list file: " + IgnoreListFileFullPath);
                                File.WriteAllBytes(IgnoreListFileFullPath, policyBuffer);
                                byteComparisonIsDifferent = true;
                                Logger.Instance.Debug("Ignore list file was created.");
                            }
                            else
                            {
                                Logger.Instance.Debug("Deleting ignore list file: " + IgnoreListFileFullPath);
                                File.Delete(IgnoreListFileFullPath);
                                byteComparisonIsDifferent = true;
                                Logger.Instance.Debug("Ignore list file was deleted.");
                            }                                
                                                           
                            Logger.Instance.Debug("Trigger notification event..");
                            EventWaitHandle notificationEvent;
                            // TryOpenExisting returns false when no process has created the event,
                            // and signalling is then skipped without an error; the file change is
                            // not undone.
                            if (EventWaitHandle.TryOpenExisting(IgnoreListUpdateNotificationEvent, out notificationEvent))
                            {
                                using (notificationEvent)
                                {
                                    notificationEvent.Set();
                                }
                            }
                        }
                    }
                    else
                    {
                        Logger.Instance.Debug("Ignore list setting is not changed.");
                    }

                    if (byteComparisonIsDifferent)
                    {
                        // The reload runs only after the file was actually written or deleted, and
                        // after the notification event.
                        ExecuteCoreClientAPI(ClientConsts.ClientAPIExecFileName, "/reloadignore");
                    }
                }
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                Logger.Instance.Debug("Event is not available, skip it.");
            }
            catch (Exception ex)
            {
                Logger.Instance.Debug(ex.ToString());
            }
        }

        /// <summary>
        /// Saves the MBAE exclusion list
        /// </summary>
        /// <param name="exclusionList">the desired normalized list of exclusions</param>
        private static void SaveMBAEExclusionList(SCClientServiceProxy.MBAEExclusionList exclusionList)
        {
            // It is possible for the MBAE service to have been installed but not have the MBAE client software installed.
            // In this situation just do nothing as there will be nothing to give configuration information to.            
            if (!string.IsNullOrEmpty(ClientCommService.MbaeVersion) && exclusionList != null)
            {
                try
                {
                    // A GUID-based temp name keeps this run's list file separate from the shield
                    // list file and from other runs.
                    string tempSCMBAEExclusionFilename = Guid.NewGuid().ToString();
                    string tempMBAEExclusionFilename = Path.Combine(Path.GetTempPath(), "exclusion_" + tempSCMBAEExclusionFilename + ".txt");
                    if (File.Exists(tempMBAEExclusionFilename))
                    {
                        File.Delete(tempMBAEExclusionFilename);
                    }
                    File.Create(tempMBAEExclusionFilename).Close();
                    // The tool writes its current exclusions into the empty temp file, one entry
                    // per line.
                    ExecuteMBAEAPI(MBAEPathConsts.MBAEAPIExecFileName, "/excl-list " + tempMBAEExclusionFilename);

                    List<string> persistencyList = new List<string>();
                    List<string> toRemove = new List<string>();
                    // The policy text is split on "\n"; the Trim below removes a trailing "\r", so
                    // CRLF text also works.
                    string[] lines = Regex.Split(exclusionList.PlainText, "\n", RegexOptions.IgnoreCase);
                    string currentLine = string.Empty;
                    var aes = new AESEncryption();
                    int index = 0;
                    string theline = string.Empty;
                    for (int i = 0; i < lines.Length; i++)
                    {
                        currentLine = lines[i].Trim();
                        if (string.IsNullOrEmpty(currentLine))
                        {
                            continue;
                        }

                        // Only lines containing "; " are used: "[abc]; note" has its brackets
                        // removed and "abc" is decrypted, while lines without the separator are
                        // skipped.
                        index = currentLine.IndexOf("; ");
                        if (index > -1)
                        {
                            theline = aes.Decrypt(currentLine.Substring(0, index).Replace("[", "").Replace("]", ""));
                            persistencyList.Add(theline);
                        }
                    }

                    // The tool's output is read as UTF-16, and each entry is trimmed before
                    // comparison.
                    string[] existingSCMBAExclusionList = File.ReadAllLines(tempMBAEExclusionFilename, Encoding.Unicode);
                    for (int i = 0; i < existingSCMBAExclusionList.Length; i++)
                    {
                        if (string.IsNullOrEmpty(existingSCMBAExclusionList[i].Trim()))
                        {
                            continue;
                        }

                        // An exclusion found in both lists is removed from persistencyList and
                        // needs no command; List.Remove drops one occurrence, so a duplicated
                        // policy entry is still added once.
                        if (persistencyList.Contains(existingSCMBAExclusionList[i].Trim()))
                        {
                            persistencyList.Remove(existingSCMBAExclusionList[i].Trim());
                        }
                        else
                        {
                            // Anything in the tool's list that the policy does not hold is queued
                            // for "/excl-del".
                            toRemove.Add(existingSCMBAExclusionList[i].Trim());
                        }
                    }

                    // Adds are sent before deletes here, the opposite of the shield
                    // reconciliation.
                    if (persistencyList.Count > 0)
                    {
                        Logger.Instance.Debug("Exclusion list difference, add: " + persistencyList.Count);
                        for (int i = 0; i < persistencyList.Count; i++)
                        {
                            ExecuteMBAEAPI(MBAEPathConsts.MBAEAPIExecFileName, "/excl-add " + persistencyList[i]);
                        }
                    }
                    
                    if (toRemove.Count > 0)
                    {
                        Logger.Instance.Debug("Exclusion list difference, remove: " + toRemove.Count);
                        for (int i = 0; i < toRemove.Count; i++)
                        {
                            ExecuteMBAEAPI(MBAEPathConsts.MBAEAPIExecFileName, "/excl-del " + toRemove[i]);
                        }
                    }

                    File.Delete(tempMBAEExclusionFilename);
                }
                catch (WaitHandleCannotBeOpenedException)
                {
                    Logger.Instance.Debug("Event is not available, skip it.");
                }
                catch (Exception ex)
                {
                    Logger.Instance.Debug(ex.ToString());
                }
            }
        }

        /// <summary>
        /// Public and without a try, so exceptions other than a missing file reach the caller;
        /// File.Delete does not throw when the file does not exist.
        /// </summary>
        public static void DeleteSignatureUpdater()
        {
            Logger.Instance.Debug("Delete signature updater file: " + SignatureUpdaterFileFullPath);
            File.Delete(SignatureUpdaterFileFullPath);
        }

        /// <summary>
        /// Save signature updater
        /// </summary>
        /// <param name="signatureUpdater">The signature updater setting</param>
        private static void SaveSignatureUpdater(SCClientServiceProxy.SignatureUpdater signatureUpdater)
        {
            try
            {
                // Only the server and user-defined path modes touch the custom file; any other
                // mode leaves it as it is.
                if (signatureUpdater.IsFromMEEServer || signatureUpdater.IsFromUserDefinedPath)
                {
                    string pathType = null;
                    // pathType is used only for the log line; with both fail-over flags set, the
                    // two fail-over phrases are appended one after the other.
                    if (signatureUpdater.IsFromMEEServer)
                    {
                        StringBuilder failMessage = new StringBuilder();
                        failMessage.Append("MEE Server with");
                        if (signatureUpdater.IsCustomizedURL)
                        {
                            failMessage.Append(" User defined fail over");
                        }
                        if (signatureUpdater.IsFromInternet)
                        {
                            failMessage.Append(" Internet fail over");
                        }
                        if (!signatureUpdater.IsCustomizedURL && !signatureUpdater.IsFromInternet)
                        {
                            failMessage.Append(" No fail over options selected");
                        }

                        pathType = failMessage.ToString();
                    }
                    else
                    {
                        pathType = "User defined location";
                    }

                    Logger.Instance.Debug("Signatures assigned to download from {0}", pathType); 
                    
                    if (!string.IsNullOrEmpty(ClientCommService.ClientVersion))
                    {
                        byte[] encryptBuffer = null;
                        if (File.Exists(SignatureUpdaterFileFullPath))
                        {
                            encryptBuffer = File.ReadAllBytes(SignatureUpdaterFileFullPath);
                        }

                        byte[] policyBuffer = null;
                        // Only a non-empty policy blob is written; an empty one leaves any
                        // existing custom file in place, unlike the ignore list, which deletes it.
                        if (signatureUpdater != null && signatureUpdater.EncryptedSetting != null && signatureUpdater.EncryptedSetting.Length > 0)
                        {
                            policyBuffer = signatureUpdater.EncryptedSetting;

                            // The file is rewritten only when its bytes differ, so an unchanged
                            // policy causes no disk write.
                            if (!Utility.ByteArrayCompare(encryptBuffer, policyBuffer))
                            {
                                if (policyBuffer != null)
                                {
                                    Logger.Instance.Debug("Create signature updater file: " + SignatureUpdaterFileFullPath);
                                    File.WriteAllBytes(SignatureUpdaterFileFullPath, policyBuffer);
                                }
                            }
                            else
                            {
                                Logger.Instance.Debug("Signature update setting is not changed.");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Debug(ex.ToString());
            }
        }

        /// <summary>
        /// Client PM status(install + enable or disable) in registry
        /// </summary>
        /// <returns>Return true if PM is installed and enabled; false if PM is installed but disabled; null if PM is not installed</returns>
        public static bool? CoreClientPMIsEnabled()
        {
            bool? ret = null;
            // Registry.GetValue returns null when the key does not exist and the default 0 when
            // the value is missing, so null means not installed and a missing value means
            // installed but off.
            object value = Microsoft.Win32.Registry.GetValue(ClientConsts.ClientHLMKey, "startwithwindows", 0);
            if (value != null)
            {   
                // Convert.ToBoolean treats any non-zero DWORD as true.
                ret = Convert.ToBoolean(value);
            }

            return ret;
        }

        /// <summary>
        /// Saves the policy scan and update schedules via Draberia Anti-Malware Client API
        /// </summary>
        /// <param name="schedules">The policy schedules</param>
        private static void SaveSchedule(SCClientServiceProxy.PolicySchedule schedules)
        {
            if (!string.IsNullOrEmpty(ClientCommService.ClientVersion))
            {
                // delete schedule via client api
                Logger.Instance.Debug("Clear schedule.");
                // All schedules are cleared first, so schedules dropped from the policy disappear
                // and the remaining ones are not duplicated.
                ExecuteCoreClientAPI(ClientConsts.ClientAPIExecFileName, "/unschedule /all");

                // set schedule via client api
                Logger.Instance.Debug("Save schedule.");
                // A null schedule list leaves the client with no schedules after the clear above.
                if (schedules != null && schedules.ScheduleList != null)
                {
                    int scheduleCount = schedules.ScheduleList.Length;
                    for (int i = 0; i < scheduleCount; i++)
                    {
                        // Each schedule is a separate "/schedule" run built by
                        // GenerateScheduleFlagMask.
                        ExecuteCoreClientAPI(ClientConsts.ClientAPIExecFileName, "/schedule " + GenerateScheduleFlagMask(schedules.ScheduleList[i]));
                    }
                }
            }
        }

        /// <summary>
        /// Sets the protection mode via Draberia Anti-Malware client API.
        /// </summary>
        /// <param name="isEnabled">if true then run client in protection mode, otherwise monitor only mode.</param>
        private static void SetProtectionMode(bool isEnabled)
        {
            if (!string.IsNullOrEmpty(ClientCommService.ClientVersion))
            {
                // Enabling acts only when the registry key exists and reports off: install, then
                // start. With no key nothing happens.
                if (isEnabled)
                {
                    // CoreClientPMIsEnabled is called twice here, so the registry is read twice.
                    bool pmEnabled = CoreClientPMIsEnabled().HasValue;
                    if (pmEnabled)
                    {
                        if (!CoreClientPMIsEnabled().Value)
                        {
                            Logger.Instance.Debug("Start protection module.");
                            ExecuteCoreClientAPI(ClientConsts.ClientAPIExecFileName, "/protection -install");
                            ExecuteCoreClientAPI(ClientConsts.ClientAPIExecFileName, "/protection -start");
                        }
                    }
                }
                else
                {
                    // Disabling acts only when the key reports on: stop, then uninstall, the
                    // reverse of the enable order.
                    bool pmEnabled = CoreClientPMIsEnabled().HasValue;
                    if (pmEnabled)
                    {
                        if (CoreClientPMIsEnabled().Value)
                        {
                            Logger.Instance.Debug("Exit protection module.");
                            ExecuteCoreClientAPI(ClientConsts.ClientAPIExecFileName, "/protection -stop");
                            ExecuteCoreClientAPI(ClientConsts.ClientAPIExecFileName, "/protection -uninstall");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Generates the schedule flag mask
        /// </summary>
        /// <param name="setting">The scan and update setting</param>
        /// <returns>Return the schedule flag mask</returns>
        private static string GenerateScheduleFlagMask(SCClientServiceProxy.ScanAndUpdateSetting setting)
        {
            StringBuilder flags = new StringBuilder();
            // Types and values are compared in lower case, so "Scan" and "SCAN" match as well.
            string type =  setting.SettingType.ToLower();
            if (type == "scan")
            {
                string scanType = setting.ScanType.ToLower();
                // An unrecognised scan type adds no scan token, but the scan options below are
                // still appended.
                if (scanType == "quick scan")
                {
                    flags.Append("/scan -quick ");
                }
                else if (scanType == "full scan")
                {
                    flags.Append("/scan -full ");
                }
                else if (scanType == "flash scan")
                {
                    flags.Append("/scan -flash ");
                }
                
                // Every scan schedule gets "-log", whatever the policy says.
                flags.Append("-log ");
                if (setting.IsTerminateProgram)
                {
                    flags.Append("-terminate ");
                }
                if (setting.IsAutoRemoveThreads)
                {
                    flags.Append("-remove ");
                }
                if (setting.IsRestartComputer)
                {
                    flags.Append("-reboot ");
                }
            }
            else if (type == "update")
            {
                // For updates, "/flash" asks for a flash scan after the update when the policy
                // requests one.
                flags.Append("/update ");
                if (setting.IsRunFlashScan)
                {
                    flags.Append("/flash ");
                }
            }

            if (setting.IsWakeComputer)
            {
                flags.Append("/wakefromsleep ");
            }

            // An unknown frequency falls to default and adds no frequency token.
            string frequency = setting.Frequency.ToLower();
            switch (frequency)
            {
                case "realtime":
                    flags.Append("/realtime ");
                    break;
                case "hourly":
                    flags.Append("/hourly ");
                    break;
                case "daily":
                    flags.Append("/daily ");
                    break;
                case "weekly":
                    flags.Append("/weekly ");
                    break;
                case "monthly":
                    flags.Append("/monthly ");
                    // Monthly schedules overwrite the caller's setting object so "/every 1
                    // /recover 0" is emitted below, whatever the policy held.
                    setting.RecoverInterval = 0;
                    setting.RepeatInterval = 1;
                    break;
                case "once":
                    flags.Append("/once ");
                    break;
                case "on reboot":
                    flags.Append("/onreboot ");
                    break;                
                default:
                    break;
            }

            // not append /starting for "on reboot" flag
            if (frequency != "on reboot")
            {
                // A start time beginning with "00", including "00:30", becomes the all-zero
                // placeholder; otherwise ":00" is added and the time is parsed as en-US, so
                // "14:30" becomes today's date in MM/dd/yyyy followed by 14:30:00.
                flags.AppendFormat("/starting {0} ", setting.StartTime.StartsWith("00") ? "00/00/0000 00:00:00" : Convert.ToDateTime(setting.StartTime + ":00", CultureInfo.GetCultureInfo("en-US")).ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.GetCultureInfo("en-US")));
            }

            // Repeat and recover intervals are always appended, including for on-reboot schedules.
            flags.AppendFormat("/every {0} /recover {1} ", setting.RepeatInterval, setting.RecoverInterval);

            if (type == "scan")
            {
                if (setting.IsPerformScanSilently)
                {
                    // For scans, "/silent" follows the silent flag directly; for updates it is the
                    // inverse of IsShowTooltip.
                    flags.Append("/silent ");
                }
            }
            else if (type == "update")
            {
                if (!setting.IsShowTooltip)
                {
                    flags.Append("/silent ");
                }
            }

            // A daily silent quick scan with auto-remove, start "14:30", repeat 1 and recover 0
            // gives "/scan -quick -log -remove /daily /starting MM/dd/yyyy 14:30:00 /every 1
            // /recover 0 /silent /xml".
            flags.Append("/xml");
            return flags.ToString();
        }

        /// <summary>
        /// The path of signature updater file
        /// </summary>
        private static string SignatureUpdaterFileFullPath
        {
            get
            {
                // Combined from the Configuration folder under the common data path and
                // custom.conf, so it is the same file that SaveSignatureUpdater writes and
                // DeleteSignatureUpdater removes.
                return Path.Combine(ConfigurationFullPath, SignatureUpdaterFileName);
            }
        }

        /// <summary>
        /// Get map collection of client supported languages
        /// </summary>
        /// <returns>The dictionary which Key is the language nick name, and Value is the language file dir name</returns>
        private static Dictionary<string, string> GetLanguages()
        {
            // Runs from the static field initializer, so any exception here surfaces as a
            // TypeInitializationException on first use of the class.
            Dictionary<string, string> languages = new Dictionary<string, string>();
            if (Directory.Exists(ClientConsts.ClientLanguageDirName))
            {
                string[] files = Directory.GetFiles(ClientConsts.ClientLanguageDirName);
                foreach (string file in files)
                {
                    using (StreamReader reader = new StreamReader(file))
                    {
                        // The second "="-separated piece of each file's first line is the key:
                        // "name = English UK" gives "EnglishUK". An empty file makes ReadLine
                        // return null, and a line without "=" has no second piece; both throw.
                        string[] contents = reader.ReadLine().Split("=".ToCharArray());
                        reader.Close();
                        // The value is the bare file name. Dictionary.Add throws when two files
                        // give the same key.
                        languages.Add(contents[1].Replace(" ", ""), new FileInfo(file).Name);
                    }
                }
            }

            return languages;
        }

        /// <summary>
        /// Languages dictionary
        /// </summary>
        private static readonly Dictionary<string, string> Languages = GetLanguages();

        /// <summary>
        /// The database file full path
        /// </summary>
        public static readonly string DBFileFullPath = Path.Combine(ClientConsts.ClientCommonDataPath, DBFileName);

        /// <summary>
        /// The ignore list file full path
        /// </summary>
        private static readonly string IgnoreListFileFullPath = Path.Combine(ClientConsts.ClientCommonDataPath, IgnoreListFileName);

        /// <summary>
        /// The configuraton file full path
        /// </summary>
        private static readonly string ConfigurationFullPath = Path.Combine(ClientConsts.ClientCommonDataPath, "Configuration");

        public static void ResetDBFileAccessToEveryone()
        {
            // Does nothing when no database file has been copied yet; a failure while changing
            // access is only logged.
            if (File.Exists(DBFileFullPath))
            {
                try
                {
                    Utility.SetFileAccessToAnyone(DBFileFullPath);
                }
                catch (Exception ex)
                {
                    Logger.Instance.Debug("failed to set DB files...");
                    Logger.Instance.Debug(ex.ToString());
                }
            }
        }

		/// <summary>
        /// Copies the specified database file to the client and notifies the other processes
		/// </summary>
		/// <param name="srcDBFile">the source database file</param>
		public static void UseDB(string srcDBFile)
		{
            string dstDBFile = DBFileFullPath;
            try
            {
                Logger.Instance.Debug("Copy DB file, src: " + srcDBFile + ", dst: " + dstDBFile);
                // Overwrites any existing database file; a failed copy goes to the general catch
                // and no notification is sent.
                File.Copy(srcDBFile, dstDBFile, true);
                Logger.Instance.Debug("DB file copied.");

                // let other process know that the database file has changed
                Logger.Instance.Debug("Trigger notification event..");
                // OpenExisting throws when no process has created the event; the copy has already
                // succeeded by then, and the exception is caught just below.
                using (EventWaitHandle dbEvent = EventWaitHandle.OpenExisting(DBEventName))
                {
                    dbEvent.Set();
                }
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                // Only the notification is skipped here; the new database file stays in place.
                Logger.Instance.Debug("Event is not available, skip it.");
            }
            catch (Exception ex)
            {
                Logger.Instance.Debug(ex.ToString());
            }
		}
	}
}
