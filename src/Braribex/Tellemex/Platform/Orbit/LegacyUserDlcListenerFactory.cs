namespace Braribex.Tellemex.Platform.Orbit
{
    internal abstract class LegacyUserDlcListenerFactory
    {
        protected abstract LegacyUserDlcListener OnGetLegacyUserDlcListener();
    }
}
