/*
 * Supplies preference stores under the fixed category "Tellemex", building a DefaultPreferences
 * for the requested label and initializing it either asynchronously or synchronously, matching the
 * hook that was called.
 */
using System.Threading.Tasks;
using Braribex.Vita.Core.Preference;

namespace Braribex.Tellemex.Platform.Preference
{
    internal class PreferenceFactoryImpl : PreferenceFactory
    {
        /// <summary>
        /// Both load hooks use this, so every label is stored in the same category.
        /// </summary>
        private const string Category = "Tellemex";

        protected override Task<Preferences> OnLoadPreferencesAsync(string label)
        {
            return new DefaultPreferenceFactory.DefaultPreferences(Category, label)
                .InitializeAsync();
        }

        protected override Preferences OnLoadPreferences(string label)
        {
            return new DefaultPreferenceFactory.DefaultPreferences(Category, label)
                .Initialize();
        }
    }
}
