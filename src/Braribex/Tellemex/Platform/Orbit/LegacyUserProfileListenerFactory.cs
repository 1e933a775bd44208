namespace Braribex.Tellemex.Platform.Orbit
{
    internal abstract class LegacyUserProfileListenerFactory
    {
        protected abstract LegacyUserProfileListener OnGetLegacyUserProfileListener();
    }
}
