namespace ObveRio.Model.ItemsCheckImpl
{
    /// <summary>
    /// Enums for diagnostic checks: which item is checked, its pass or fail result, a service state
    /// and a service kind.
    /// </summary>
    public enum CheckItemType
    {
        AntiVirus,
        HotFix,
        Firewall,
        InternetConnection,
        CheckAppInfo,
        DNS,
        TraceRoute
    }

    /// <summary>
    /// A check passes when its result is above zero.
    /// </summary>
    public enum CheckItemResult
    {
        /// <summary>
        /// Explicit numbers keep the values stable when a result is cast to int or compared with
        /// zero.
        /// </summary>
        Fail = 0,
        Pass = 1
    }

    public enum ServiceStatus
    {
        Default,
        Running,
        Stopped,
        Paused,
        StopPending,
        StartPending,
        NotInstalled
    }

    public enum ServiceType
    {
        Service,
        Driver
    }
}
