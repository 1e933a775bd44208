using Braribex.Tellemex.Platform.Identity;

namespace Braribex.Tellemex.Platform.Orbit
{
    /// <summary>
    /// Hands the legacy listeners the account to answer for.
    /// </summary>
    internal interface IAccountProvider
    {
        AccountProxy GetAccount();
    }
}
