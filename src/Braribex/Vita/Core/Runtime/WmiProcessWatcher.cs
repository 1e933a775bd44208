using System.Collections.Generic;

namespace Braribex.Vita.Core.Runtime
{
    /// <summary>
    /// A ProcessWatcher over WMI instance events; subclasses give the query for each event type.
    /// </summary>
    public abstract class WmiProcessWatcher : ProcessWatcher
    {
        protected static readonly Dictionary<EventType, string> WmiInstanceEvents = new Dictionary<EventType, string>
        {
            {EventType.Start, "__InstanceCreationEvent"},
            {EventType.Stop, "__InstanceDeletionEvent"}
        };

        protected abstract string OnGetWmiQuery(EventType eventType);
    }
}
