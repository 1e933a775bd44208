using System;
using System.IO;
using System.Linq;

namespace Braribex.Vita.Core.IO
{
    public static class FileSystemManager
    {
        /// <summary>
        /// Bytes free to this user on the drive (mount) holding dir, or -1 when unknown.
        /// </summary>
        public static long GetDiskFreeSpaceFor(DirectoryInfo dir)
        {
            try
            {
                var path = dir.FullName;
                var comparison = Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
                var drive = DriveInfo.GetDrives()
                    .Where(d => path.StartsWith(d.Name, comparison))
                    .OrderByDescending(d => d.Name.Length)
                    .FirstOrDefault();
                return drive?.AvailableFreeSpace ?? -1;
            }
            catch (Exception)
            {
                return -1;
            }
        }
    }
}
