using System;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Braribex.Vita.Core.Shell
{
    /// <summary>
    /// URL protocols registered with the Windows shell (HKCR\scheme\shell\open\command).
    /// </summary>
    public class UriSchemeManager
    {
        private static readonly UriSchemeManager Instance = new UriSchemeManager();

        public class UriSchemeInfo
        {
            /// <summary>
            /// The handler executable, or null when the scheme is not registered.
            /// </summary>
            public string CommandPath { get; set; }
        }

        public static UriSchemeManager GetInstance()
        {
            return Instance;
        }

        /// <summary>
        /// Never null: an unregistered scheme, or any failure (off Windows), has a null CommandPath.
        /// </summary>
        public UriSchemeInfo GetSystemUriScheme(string scheme)
        {
            var info = new UriSchemeInfo();
            try
            {
                using (var key = Registry.ClassesRoot.OpenSubKey(scheme + @"\shell\open\command"))
                {
                    var command = key?.GetValue(string.Empty) as string;
                    if (!string.IsNullOrWhiteSpace(command))
                    {
                        // "C:\path\app.exe" "%1" or C:\path\app.exe %1: the quoted or first token.
                        var match = Regex.Match(command.Trim(), "^\"([^\"]+)\"|^(\\S+)");
                        info.CommandPath = match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value;
                    }
                }
            }
            catch (Exception)
            {
                // Windows-only.
            }
            return info;
        }
    }
}
