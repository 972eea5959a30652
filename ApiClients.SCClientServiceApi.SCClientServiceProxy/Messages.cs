//------------------------------------------------------------------------------
// Message and policy types of the SCClientService web service, in the style of a wsdl.exe
// generated proxy.
//------------------------------------------------------------------------------
using System;
using System.Xml.Serialization;

namespace ApiClients.SCClientServiceApi.SCClientServiceProxy
{
    /// <summary>
    /// XmlSerializer writes enum members by their names, so renaming a member changes what is sent
    /// and what can be read back; reordering changes only the numeric values.
    /// </summary>
    [XmlType(Namespace = SCClientService.Namespace)]
    public enum StatusEnum
    {
        Online,
        Offline,
        Scanning
    }

    /// <summary>
    /// ClientCommandMonitor finds the command type by testing file names for each member name
    /// followed by '_'. Member names here are therefore also file-name prefixes.
    /// ExecuteUpgradeClient has no case in RunCommand and ends up as "not supported".
    /// </summary>
    [XmlType(Namespace = SCClientService.Namespace)]
    public enum CommandTypeEnum
    {
        Quick_Scan,
        Full_Scan,
        Flash_Scan,
        Database_Update,
        Security_Protection_Exclusion,
        ExecuteUpgradeClient
    }

    [Serializable]
    [XmlType(Namespace = SCClientService.Namespace)]
    public partial class ClientInfo
    {
        public Guid? x_ID { get; set; }
        public string HostName { get; set; }
        /// <summary>
        /// A plain bool here, while MessageRequest carries the same-named value as bool?, so a
        /// registration always sends a value even when the caller set none.
        /// </summary>
        public bool IsDomainOrWorkgroup { get; set; }
        public string Domain { get; set; }
        public string DomainHostUUID { get; set; }
        public string MacAddress { get; set; }
        public string IPAddress { get; set; }
        public string SubnetMask { get; set; }
        public string DefaultGateway { get; set; }
        public string PreferredDNS { get; set; }
        public string AlternateDNS { get; set; }
        public string CurrentLogonUser { get; set; }
        public string MbamVersion { get; set; }
        public string ClientVersion { get; set; }
        public string MbaeVersion { get; set; }
        public string DatabaseVersion { get; set; }
        public DateTime? DatabaseDate { get; set; }
        public string ManagedClientVersion { get; set; }
        public string OS { get; set; }
        public string ServicePack { get; set; }
        public bool? PMEnabled { get; set; }
        public bool? IsMbaeActive { get; set; }
        public Guid? GroupID { get; set; }
        public DateTime? x_LastScanTime { get; set; }
        public string x_LastScanResult { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SCClientService.Namespace)]
    public partial class MessageRequest
    {
        public bool IsOnlyForSendStatus { get; set; }
        public StatusEnum ClientStatus { get; set; }
        public string LogonUser { get; set; }
        public string SignatureVersion { get; set; }
        /// <summary>
        /// This field is a plain string, unlike the DateTime? dates in ClientInfo, so its format is
        /// whatever the sender puts in rather than xs:dateTime.
        /// </summary>
        public string SignatureUpdateDate { get; set; }
        public string ClientVersion { get; set; }
        public string MBAEVersion { get; set; }
        public string ManagedClientVersion { get; set; }
        public string HostName { get; set; }
        public string Domain { get; set; }
        public string DomainId { get; set; }
        public bool? IsDomainOrWorkgroup { get; set; }
        public string MacAddress { get; set; }
        public string IPAddress { get; set; }
        public string SubnetMask { get; set; }
        public string DefaultGateway { get; set; }
        public string PreferredDNS { get; set; }
        public string AlternateDNS { get; set; }
        public string OS { get; set; }
        public string ServicePack { get; set; }
        public bool? PMEnabled { get; set; }
        public bool? IsMbaeActive { get; set; }
        public Guid? GroupID { get; set; }
        public string OUFullPath { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SCClientService.Namespace)]
    public partial class MessageResponse
    {
        public StatusEnum ClientStatus { get; set; }
        public string PolicySummary { get; set; }
        public string SignatureVersion { get; set; }
        public string SignaturePath { get; set; }
        public string ServerAddress { get; set; }
        public bool ForceClientsToUseUpdatedServerAddress { get; set; }
        public Guid? GroupID { get; set; }
        /// <summary>
        /// Each entry's ClientCommandID and CommandType are the values that StartCommand and
        /// FinishCommand take back.
        /// </summary>
        public ClientCommandInfo[] CommandList { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SCClientService.Namespace)]
    public partial class ClientCommandInfo
    {
        /// <summary>
        /// A long, so IDs above the int range survive the round trip to StartCommand and
        /// FinishCommand.
        /// </summary>
        public long ClientCommandID { get; set; }
        public CommandTypeEnum CommandType { get; set; }
        public string CommandData { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SCClientService.Namespace)]
    public partial class ClientSystemLogInfo
    {
        /// <summary>
        /// Sent along with a separate clientID argument in AddSystemLog and BatchAddSystemLog;
        /// nothing in the proxy checks that the two agree.
        /// </summary>
        public Guid ClientID { get; set; }
        /// <summary>
        /// The value is carried as a raw byte; nothing in these types gives its values a meaning.
        /// </summary>
        public byte LogType { get; set; }
        /// <summary>
        /// XmlSerializer writes a DateTime according to its Kind: a local time gets an offset, a
        /// UTC time gets Z, and an unspecified one gets neither.
        /// </summary>
        public DateTime Time { get; set; }
        public string HostName { get; set; }
        public string Domain { get; set; }
        public string LogonUser { get; set; }
        public string IPAddress { get; set; }
        public string MacAddress { get; set; }
        public string Source { get; set; }
        public string Event { get; set; }
        public string Results { get; set; }
        public string Description { get; set; }
        public string Data { get; set; }
    }

    [Serializable]
    [XmlType(Namespace = SCClientService.Namespace)]
    public partial class ClientSecurityLogInfo
    {
        public Guid ClientID { get; set; }
        public DateTime Time { get; set; }
        public string HostName { get; set; }
        public string Domain { get; set; }
        public string LogonUser { get; set; }
        public string IPAddress { get; set; }
        public string MacAddress { get; set; }
        public string ObjectScanned { get; set; }
        public int ObjectTypeScanned { get; set; }
        public string Operation { get; set; }
        public string ThreatName { get; set; }
        /// <summary>
        /// ThreatLevel and Action are raw bytes whose values are not defined anywhere in this
        /// proxy.
        /// </summary>
        public byte ThreatLevel { get; set; }
        public bool IsResolved { get; set; }
        public byte Action { get; set; }
        public string Application { get; set; }
        public string ApplicationFullPath { get; set; }
        public string Payload { get; set; }
        public string PayloadChecksum { get; set; }
        public string PayloadUrl { get; set; }
        public string PayloadProc { get; set; }
        public string Source { get; set; }
        public string Event { get; set; }
        public string Description { get; set; }
        public string Data { get; set; }
    }

    /// <summary>
    /// The server's reply to DownloadSignatureDatabase; the agent reads none of it.
    /// </summary>
    [Serializable]
    [XmlType(Namespace = SCClientService.Namespace)]
    public partial class SignatureDatabaseInfo
    {
    }
}
