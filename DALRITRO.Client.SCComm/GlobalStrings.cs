/*
 * Constant texts that the SCComm agent logs or throws. Only the last one is a format string: its
 * {0} takes the registry value name.
 */
namespace DALRITRO.Client.SCComm
{
    /// <summary>
    /// Messages the agent logs or throws.
    /// </summary>
    internal static class GlobalStrings
    {
        public const string ClientConfigurationIsEmpty_Message = "The client ID is not configured.";
        public const string ClientNotRegisteredToServer_Message = "The client is not registered with the management server.";
        public const string FailedRegisterClient_Message = "The management server did not return a client ID.";
        public const string LogFileNameNotMeetRequirements_Message = "The log file name does not meet the naming requirements (protection-log-yyyy-MM-dd).";
        public const string MBAMRegistryKeyDetectedFormat = "The core client registry value \"{0}\" is empty.";
    }
}
