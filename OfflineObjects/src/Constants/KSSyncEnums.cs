namespace OfflineObjects.Constants
{
    /// <summary>
    /// Scope of a sync request, from a single object up to the whole application.
    /// </summary>
    enum KSSyncLevel
    {
        Object,
        ObjectService,
        Application
    }
    /// <summary>
    /// The three tables a record can live in: current data, the original copy, and history.
    /// </summary>
    enum KSTableType
    {
        Main,
        Original,
        History,
    }

    /// <summary>
    /// Phase reported to listeners; Sync names the combined upload-and-download run.
    /// </summary>
    enum KSSyncSessionPhase
    {
        Upload,
        Download,
        Sync
    }

    enum KSSyncSessionState
    {
        NotStarted,
        Started,
        Paused,
        Ended,
        Errored,
        InProgress
    }

    /// <summary>
    /// Status given with a sync that could not start.
    /// </summary>
    enum KSHTTPStatus
    {
        ServerNotReachable
    }
}
