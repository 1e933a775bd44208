/*
 * Supplies the name and version that WebRequestFactory joins with a slash into the User-Agent
 * header. Both come from the entry assembly, or from this library's own assembly when there is no
 * entry assembly.
 */
using System.Diagnostics;
using System.Reflection;

namespace Braribex.Vita.Core.Net
{
    /// <summary>
    /// Name and version of the running program, as told to services.
    /// </summary>
    public static class WebUserAgent
    {
        private static Assembly Module => Assembly.GetEntryAssembly() ?? typeof(WebUserAgent).Assembly;

        public static string GetModuleInstanceName()
        {
            return Module.GetName().Name;
        }

        public static string GetModuleVersion()
        {
            var location = Module.Location;
            // An assembly loaded without a file path has an empty Location, so the file version
            // resource is skipped.
            var fileVersion = string.IsNullOrEmpty(location) ? null : FileVersionInfo.GetVersionInfo(location).FileVersion;
            // Falls back to the assembly version, and the result is null when the assembly has no
            // version either.
            return fileVersion ?? Module.GetName().Version?.ToString();
        }
    }
}
