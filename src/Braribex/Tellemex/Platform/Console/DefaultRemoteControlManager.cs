/*
 * Remote control manager whose start and stop do no work and always return
 * RemoteControlStatus.Success, ignoring the config.
 */
namespace Braribex.Tellemex.Platform.Console
{
    internal class DefaultRemoteControlManager : RemoteControlManager
    {
        protected override OperationResult OnStart(RemoteControlConfig remoteControlConfig)
        {
            return RemoteControlStatus.Success;
        }

        protected override OperationResult OnStop()
        {
            return RemoteControlStatus.Success;
        }
    }
}
