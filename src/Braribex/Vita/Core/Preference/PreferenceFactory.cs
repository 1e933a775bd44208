/*
 * Base class for loaders of labelled Preferences. Callers get a factory through GetInstance<T>,
 * which keeps one lazily created instance per concrete subclass, and then call the public Load
 * methods, which only forward to the subclass hooks.
 */
using System.Threading.Tasks;

namespace Braribex.Vita.Core.Preference
{
    /// <summary>
    /// Loads the Preferences of a label; one instance per subclass.
    /// </summary>
    public abstract class PreferenceFactory
    {
        /// <summary>
        /// The runtime gives each closed Singleton&lt;T&gt; its own static field and initializes it
        /// once, thread-safely, on first use.
        /// </summary>
        private static class Singleton<T> where T : PreferenceFactory, new()
        {
            internal static readonly T Instance = new T();
        }

        public static T GetInstance<T>() where T : PreferenceFactory, new()
        {
            return Singleton<T>.Instance;
        }

        public Preferences LoadPreferences(string label)
        {
            return OnLoadPreferences(label);
        }

        public Task<Preferences> LoadPreferencesAsync(string label)
        {
            return OnLoadPreferencesAsync(label);
        }

        protected abstract Preferences OnLoadPreferences(string label);

        protected abstract Task<Preferences> OnLoadPreferencesAsync(string label);
    }
}
