/*
 * Creates a ContentProcessWatcher for each requested process name, so every watcher it makes uses
 * the path-restricted query.
 */
using Braribex.Vita.Core.Runtime;

namespace Braribex.Tellemex.Platform.Runtime
{
    internal class ContentProcessWatcherFactory : ProcessWatcherFactory
    {
        protected override ProcessWatcher OnCreateProcessWatcher(string targetProcessName)
        {
            return new ContentProcessWatcher().SetTargetProcessName(targetProcessName);
        }
    }
}
