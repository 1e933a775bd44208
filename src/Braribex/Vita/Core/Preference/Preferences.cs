using System.Collections.Generic;
using System.Threading.Tasks;

namespace Braribex.Vita.Core.Preference
{
    /// <summary>
    /// Key-value store of one label. Put and Clear change it in memory; Commit persists it.
    /// </summary>
    public abstract class Preferences
    {
        /// <summary>
        /// The value, or null when the key is absent.
        /// </summary>
        public abstract string ParseString(string key);

        /// <summary>
        /// The value, or 0 when the key is absent or not a number.
        /// </summary>
        public abstract long ParseLong(string key);

        public abstract Preferences Put(string key, string value);

        public abstract Preferences Put(string key, long value);

        public abstract bool HasKey(string key);

        public abstract ICollection<string> AllKeys();

        public abstract Preferences Clear();

        public abstract bool Commit();

        public abstract Task<bool> CommitAsync();
    }
}
