/*
 * Constant status texts that the log collection tool shows. None of them has a format placeholder,
 * so each is shown exactly as written.
 */
namespace DALRITRO.Client.Tools.CollectLog
{
    /// <summary>
    /// Messages the progress dialog shows.
    /// </summary>
    internal static class GlobalStrings
    {
        public const string CreateDumpFile_Message = "Creating the memory dump file...";
        public const string MoveClientInformationLogs_Message = "Collecting client information and logs...";
        public const string MoveMBAELogs = "Collecting anti-exploit logs...";
        public const string CompressingClientInformationLogs_Message = "Compressing client information and logs...";
        public const string CouldNotFindPath_Message = "Could not find the output folder.";
    }
}
