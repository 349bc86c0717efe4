namespace Obbevan.eApp.Entities
{
    /// <summary>
    /// Whether a report row's record, or its skin, is stored on the device.
    /// </summary>
    public enum ReportCacheStatus
    {
        Cached = 1
    }

    /// <summary>
    /// How a report shows its rows, by the type of its skin.
    /// </summary>
    public enum ReportType
    {
        /// <summary>
        /// A mobile-app form (SkinType.Mobapp) report: each row is a record of its own.
        /// </summary>
        ListViewer = SkinType.Mobapp
    }

    /// <summary>
    /// What opening a report row does, by the report's skin action.
    /// </summary>
    public enum ReportSkinListItemAction
    {
        /// <summary>
        /// The selected record is read (SkinAction.Read).
        /// </summary>
        Selection = SkinAction.Read
    }

    /// <summary>
    /// Whether a report row's local record has been sent to the server.
    /// </summary>
    public enum ReportSyncStatus
    {
        Synced = 1
    }

    /// <summary>
    /// Kind of a report filter, by its column data type.
    /// </summary>
    public enum ReportFilterType
    {
        DateRange = ReportColumnDataType.DateTime
    }
}
