/*
 * Base class for factories whose subclasses build a ProcessWatcher for a process name.
 */
namespace Braribex.Vita.Core.Runtime
{
    public abstract class ProcessWatcherFactory
    {
        protected abstract ProcessWatcher OnCreateProcessWatcher(string targetProcessName);
    }
}
