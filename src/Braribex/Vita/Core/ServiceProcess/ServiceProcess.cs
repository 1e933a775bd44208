// Files import this namespace (Store/DefaultSubscriptionSeatManagerFactory.cs) but use nothing
// from it; ServiceManager is in Braribex.Vita.Core.Runtime, which its caller imports.
namespace Braribex.Vita.Core.ServiceProcess
{
}
