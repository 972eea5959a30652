//------------------------------------------------------------------------------
// The policy types of the SCClientService web service, in the style of a wsdl.exe generated
// proxy.
//------------------------------------------------------------------------------
using System;
using System.Xml.Serialization;

namespace ApiClients.SCClientServiceApi.SCClientServiceProxy
{
    [Serializable]
    [XmlType(Namespace = SCClientService.Namespace)]
    [XmlRoot(Namespace = SCClientService.Namespace)]
    public partial class PolicyContentInfo
    {
        /// <summary>
        /// Unlike the other policy types, this one has an XmlRoot, so it can also be serialized on
        /// its own as a document root in the service namespace.
        /// </summary>
        public Guid x_ID { get; set; }
        public string Name { get; set; }
        public int x_Version { get; set; }
        /// <summary>
        /// XmlSerializer leaves each section null when its element is missing, so readers must
        /// null-check every one of them.
        /// </summary>
        public PolicySetting Setting { get; set; }
        public PolicySchedule Schedule { get; set; }
        public PolicyUpdater Updater { get; set; }
        public SignatureUpdater SignatureUpdater { get; set; }
        public PolicyIgnoreList IgnoreList { get; set; }
        public PolicyProtection Protection { get; set; }
        public MBAESetting MBAESetting { get; set; }
        public MBAEExclusionList ExclusionList { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SCClientService.Namespace)]
    public partial class PolicySetting
    {
        public bool IsCloseIE { get; set; }
        public bool IsSaveLogFile { get; set; }
        public bool IsReportStatistics { get; set; }
        public bool IsCreateContextMenu { get; set; }
        public bool IsOpenLogFile { get; set; }
        public bool IsWarnWhenDBOutdated { get; set; }
        /// <summary>
        /// The warning threshold is kept apart from IsWarnWhenDBOutdated, so it keeps its value
        /// even while warnings are off.
        /// </summary>
        public int WarnDays { get; set; }
        public bool IsScanRegistryObjects { get; set; }
        public bool IsScanMemoryObjects { get; set; }
        public bool IsScanFileSystem { get; set; }
        public bool IsScanExtraObjects { get; set; }
        public bool IsScanStartupObject { get; set; }
        public bool IsEnableHeuristicsEngine { get; set; }
        public bool IsEnableScanArchive { get; set; }
        /// <summary>
        /// These actions are free strings rather than an enum, so the serializer accepts any value
        /// and the reader must deal with unknown ones.
        /// </summary>
        public string ActionForPUP { get; set; }
        public string ActionForPUM { get; set; }
        public string ActionForP2P { get; set; }
        public string Language { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SCClientService.Namespace)]
    public partial class PolicySchedule
    {
        /// <summary>
        /// Null when the element is missing and empty when it is present with no items. Each item
        /// is a scan or an update as its SettingType says.
        /// </summary>
        public ScanAndUpdateSetting[] ScheduleList { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SCClientService.Namespace)]
    public partial class ScanAndUpdateSetting
    {
        /// <summary>"Scan" or "Update".</summary>
        public string SettingType { get; set; }
        /// <summary>"Quick Scan", "Full Scan" or "Flash Scan".</summary>
        public string ScanType { get; set; }
        /// <summary>Realtime, Hourly, Daily, Weekly, Monthly, Once or On Reboot.</summary>
        public string Frequency { get; set; }
        /// <summary>HH:mm.</summary>
        public string StartTime { get; set; }
        /// <summary>
        /// Both intervals are bare ints; nothing here states their unit, unlike CheckInterval and
        /// CheckMEEInterval.
        /// </summary>
        public int RepeatInterval { get; set; }
        public int RecoverInterval { get; set; }
        public bool IsTerminateProgram { get; set; }
        public bool IsAutoRemoveThreads { get; set; }
        public bool IsRestartComputer { get; set; }
        public bool IsRunFlashScan { get; set; }
        public bool IsWakeComputer { get; set; }
        public bool IsPerformScanSilently { get; set; }
        public bool IsShowTooltip { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SCClientService.Namespace)]
    public partial class PolicyUpdater
    {
        /// <summary>Heartbeat interval in seconds.</summary>
        public int CheckInterval { get; set; }
        public bool UseIEProxy { get; set; }
        /// <summary>
        /// These are nullable, so an absent value stays distinct from false and each reader must
        /// choose its own default.
        /// </summary>
        public bool? IsDownloadProgram { get; set; }
        public bool? NotifyProgramUpdate { get; set; }
        /// <summary>
        /// The proxy's own settings sit beside UseIEProxy; this type does not say which one wins.
        /// </summary>
        public ProxyServerInfo ProxyServer { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SCClientService.Namespace)]
    public partial class ProxyServerInfo
    {
        public bool IsUseProxyServer { get; set; }
        public string Address { get; set; }
        /// <summary>
        /// The port is kept as a string and is not checked as a number, so it must be parsed before
        /// use.
        /// </summary>
        public string Port { get; set; }
        public bool IsNeedAuthentication { get; set; }
        public string UserName { get; set; }
        /// <summary>Encrypted (AESEncryption).</summary>
        public string Password { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SCClientService.Namespace)]
    public partial class SignatureUpdater
    {
        /// <summary>
        /// The source flags are independent booleans, and nothing here makes them exclusive or
        /// orders them.
        /// </summary>
        public bool IsFromMEEServer { get; set; }
        public bool IsFromInternet { get; set; }
        public bool IsFromShareNetwork { get; set; }
        public bool IsCustomizedURL { get; set; }
        public bool IsFromUserDefinedPath { get; set; }
        public string ShareNetwork { get; set; }
        public string UserDefinedPath { get; set; }
        /// <summary>Hours.</summary>
        public int CheckMEEInterval { get; set; }
        public int CheckInternetInterval { get; set; }
        public int CheckUserDefinedPathInterval { get; set; }
        public int CheckInternetIntervalDirectly { get; set; }
        /// <summary>
        /// XmlSerializer sends a byte[] as base64 text; what the decrypted bytes contain is not
        /// defined by this type.
        /// </summary>
        public byte[] EncryptedSetting { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SCClientService.Namespace)]
    public partial class PolicyIgnoreList
    {
        /// <summary>
        /// Also sent as base64; its plain form is not given by the proxy.
        /// </summary>
        public byte[] EncryptedText { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SCClientService.Namespace)]
    public partial class PolicyProtection
    {
        public bool IsEnabledProtection { get; set; }
        public bool IsSilentMode { get; set; }
        public bool IsLimitedUserMode { get; set; }
        public bool IsAutoQuarantine { get; set; }
        public bool IsShowTooltipWhenFileBlock { get; set; }
        public bool IsDisableWebsiteBlocking { get; set; }
        public bool IsStartupDelay { get; set; }
        /// <summary>
        /// Taken in seconds, as its name carries; it only matters when IsStartupDelay is set.
        /// </summary>
        public int StartupDelaySeconds { get; set; }
        public bool IsStartFileBlock { get; set; }
        public bool IsStartWebSiteBlock { get; set; }
        public bool IsShowTooltip { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SCClientService.Namespace)]
    public partial class MBAESetting
    {
        public bool IsEnableProtection { get; set; }
        public bool IsNoMsgBox { get; set; }
        public bool IsNoGUI { get; set; }
        /// <summary>
        /// Each shield is one ApplicationName; null when the element is missing.
        /// </summary>
        public ApplicationName[] Shields { get; set; }
        public bool EnableAutomaticSoftwareUpgrades { get; set; }
        public bool ShowNotificationBallons { get; set; }
        public bool LogProtectionEvents { get; set; }
        /// <summary>
        /// The three submit options are nullable, so an absent value is kept apart from false.
        /// </summary>
        public bool? SubmitDriveByExploitUrls { get; set; }
        public bool? SubmitDriveByExploitPayloads { get; set; }
        public bool? SubmitFileFormatExploitFiles { get; set; }
        /// <summary>
        /// The wrapper type puts the technique array one level deeper, under a second Techniques
        /// element.
        /// </summary>
        public MBAETechniqueSettings Techniques { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SCClientService.Namespace)]
    public partial class ApplicationName
    {
        /// <summary>The program's file name, lower case without extension for log matching.</summary>
        public string Name { get; set; }
        public string DisplayName { get; set; }
        /// <summary>Null for a shield that is not the anti-exploit's.</summary>
        public int? ShieldType { get; set; }
        /// <summary>
        /// A raw int whose values this proxy does not define.
        /// </summary>
        public int ProfileType { get; set; }
        public bool IsEnabled { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SCClientService.Namespace)]
    public partial class MBAETechniqueSettings
    {
        public MBAETechnique[] Techniques { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SCClientService.Namespace)]
    public partial class MBAETechnique
    {
        /// <summary>
        /// Sent by member name like the other enums; an unknown name in a reply makes
        /// deserialization throw.
        /// </summary>
        public MbaeTechnique Technique { get; set; }
        /// <summary>
        /// A raw int beside the named technique; this proxy gives no meaning to its values.
        /// </summary>
        public int AdvancedTechnique { get; set; }
        public bool Browser { get; set; }
        public bool ChromeBrowser { get; set; }
        public bool PdfReader { get; set; }
        public bool Office { get; set; }
        public bool MediaPlayer { get; set; }
        public bool Other { get; set; }
    }

    [XmlType(Namespace = SCClientService.Namespace)]
    public enum MbaeTechnique
    {
        /// <summary>
        /// A default-built MBAETechnique sends "None" here, since 0 is that member.
        /// </summary>
        None = 0,
        StackPivotMem,
        SehOverwriteMem,
        SehOverwriteProtectionMem,
        CallerMem,
        SimExecutionFlowMem,
        SetSecurityCookieMem,
        SecurityCookieMem,
        LoadLibraryMem,
        MemProt,
        VtableHijackingMem,
        ShellCodeMem,
        LoadLibraryProtect,
        OldMon,
        ApcPreventCopy,
        ApcPreventPageFilter,
        SkipControlFlowMem,
        TaintPropagation,
        JavaSetUnsignedAttachmentPermissionMem,
        JavaLoadDllMem,
        JavaForceLoadLibraryMem,
        JavaParseExpressionMem,
        JavaDesearializeData,
        JavaDeepAccess,
        NoUnknown,
        ActiveXRestrict,
        OfficeReplacedPointer
    }

    [Serializable]
    [XmlType(Namespace = SCClientService.Namespace)]
    public partial class MBAEExclusionList
    {
        /// <summary>One exclusion a line: "[encrypted entry]; comment".</summary>
        public string PlainText { get; set; }
    }
}
