using Braribex.Vita.Core.Log;

namespace Braribex.Tellemex.Platform.Util
{
    /// <summary>
    /// Template base: subclasses supply the On* probes, and the public wrappers turn any exception
    /// from a probe into a logged warning and a false result.
    /// </summary>
    internal abstract class Features
    {
        /// <summary>
        /// Each probe may throw. Callers then see false from the wrapper, so a throwing probe looks
        /// the same as a mode that is off.
        /// </summary>
        protected abstract bool OnIsArcadeRuntimeModeEnabled();

        protected abstract bool OnIsDesktopRuntimeModeEnabled();

        protected abstract bool OnIsDogfoodUserModeEnabled();

        protected abstract bool OnIsGodUserModeEnabled();

        protected abstract bool OnIsTesterUserModeEnabled();

        /// <summary>
        /// Checks if the plugin is for Arcade.
        /// </summary>
        /// <returns>
        /// True if the plugin is for Arcade, false otherwise.
        /// </returns>
        public bool IsArcadeRuntimeModeEnabled()
        {
            // Starts false and changes only to the probe's own result, so a failed probe never
            // reports the mode as on.
            var isArcade = false;

            try
            {
                isArcade = OnIsArcadeRuntimeModeEnabled();
            }
            catch (System.Exception)
            {
                // Only this fixed message and the method name are logged; the caught exception is
                // dropped.
                Logger.GetInstance(typeof(Features)).Warn(
                    "Cannot detect if runtime mode is Arcade or not",
                    "IsArcadeRuntimeModeEnabled");
            }

            return isArcade;
        }

        /// <summary>
        /// Checks if the plugin is for Desktop.
        /// </summary>
        /// <returns>
        /// True if the plugin is for Desktop, false otherwise.
        /// </returns>
        public bool IsDesktopRuntimeModeEnabled()
        {
            var isDesktop = false;

            try
            {
                isDesktop = OnIsDesktopRuntimeModeEnabled();
            }
            catch (System.Exception)
            {
                Logger.GetInstance(typeof(Features)).Warn(
                    "Cannot detect if runtime mode is Desktop or not",
                    "IsDesktopRuntimeModeEnabled");
            }

            return isDesktop;
        }

        /// <summary>
        /// Checks if this is Dogfood build.
        /// </summary>
        /// <returns>
        /// True if this is Dogfood build, false otherwise.
        /// </returns>
        public bool IsDogfoodUserModeEnabled()
        {
            var isDogfood = false;

            try
            {
                isDogfood = OnIsDogfoodUserModeEnabled();
            }
            catch (System.Exception)
            {
                Logger.GetInstance(typeof(Features)).Warn(
                    "Cannot detect if user mode is Dogfood or not",
                    "IsDogfoodUserModeEnabled");
            }

            return isDogfood;
        }

        /// <summary>
        /// Checks if this is God build.
        /// </summary>
        /// <returns>
        /// True if this is God build, false otherwise.
        /// </returns>
        public bool IsGodUserModeEnabled()
        {
            // Same pattern as the other wrappers: a failing probe leaves this user mode reported
            // as off.
            var isGod = false;

            try
            {
                isGod = OnIsGodUserModeEnabled();
            }
            catch (System.Exception)
            {
                Logger.GetInstance(typeof(Features)).Warn(
                    "Cannot detect if user mode is God or not",
                    "IsGodUserModeEnabled");
            }

            return isGod;
        }

        /// <summary>
        /// Checks if this is Tester build.
        /// </summary>
        /// <returns>
        /// True if this is Tester build, false otherwise.
        /// </returns>
        public bool IsTesterUserModeEnabled()
        {
            var isTester = false;

            try
            {
                isTester = OnIsTesterUserModeEnabled();
            }
            catch (System.Exception)
            {
                Logger.GetInstance(typeof(Features)).Warn(
                    "Cannot detect if user mode is Tester or not",
                    "IsTesterUserModeEnabled");
            }

            return isTester;
        }
    }
}
