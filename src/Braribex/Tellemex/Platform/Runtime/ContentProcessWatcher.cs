/*
 * Builds a WQL event query for Win32_Process instances run from a viveapps or .vp*.tmp folder,
 * optionally narrowed to one process name.
 */
using Braribex.Vita.Core.Runtime;

namespace Braribex.Tellemex.Platform.Runtime
{
    internal class ContentProcessWatcher : WmiProcessWatcher
    {
        private const string ViveAppsPathCondition = @"TargetInstance.ExecutablePath Like '%\\viveapps\\%'";
        private const string VpPath4NBCondition = @"TargetInstance.ExecutablePath Like '%\\.vp%.tmp\\%'";

        protected override string OnGetWmiQuery(EventType eventType)
        {
            var condition = $" and ({ViveAppsPathCondition} OR {VpPath4NBCondition})";
            var keyTargetName = GetTargetProcessName();
            if (!string.IsNullOrWhiteSpace(keyTargetName))
            {
                // Backslashes are doubled before quotes are escaped, so the backslash added before
                // each quote is not doubled again.
                condition += " and TargetInstance.Name = '" + keyTargetName.Replace("\\", "\\\\").Replace("'", "\\'") + "'";
            }

            // WITHIN 5 makes WMI poll for matching instance events every five seconds.
            return $"SELECT * FROM {WmiInstanceEvents[eventType]}" +
                        " WITHIN 5" +
                        " WHERE TargetInstance ISA 'Win32_Process'" +
                        condition;
        }
    }
}
