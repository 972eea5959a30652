namespace DALRITRO.Client.SCComm.MELRETROLogs
{
    /// <summary>
    /// Results of log cleaning.
    /// </summary>
    public enum CleanResults
    {
        /// <summary>
        /// Cleaning was not started.
        /// </summary>
        NotStarted = 0,

        /// <summary>
        /// Operation was cancelled.
        /// </summary>
        Cancelled = 1,

        /// <summary>
        /// The first major log has been successfully saved,
        /// second major log and all small records have been successfully compressed
        /// and deleted.
        /// </summary>
        Successful = 2,

        /// <summary>
        /// Special state for successful, but the local processing command is executed in the background.
        /// </summary>
        DorQueued = 3,

        /// <summary>
        /// Cleaning failed.
        /// </summary>
        Error = 4,

        /// <summary>
        /// Record is ignored because the category or RuleId or ThreatName or Path is not be configured.
        /// </summary>
        Ignored = 5,

        /// <summary>
        /// Record has been ignored because the corresponding file in
        /// scan log has been whitelisted.
        /// </summary>
        Whitelisted = 6,

        /// <summary>
        ///  A duplicate record from all previously processed records.
        /// </summary>
        Duplicate = 7,
    }
}
