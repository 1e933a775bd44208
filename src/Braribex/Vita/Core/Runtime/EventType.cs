namespace Braribex.Vita.Core.Runtime
{
    /// <summary>
    /// Kind of process event a ProcessWatcher reports.
    /// </summary>
    public enum EventType
    {
        Start,
        Stop
    }
}
