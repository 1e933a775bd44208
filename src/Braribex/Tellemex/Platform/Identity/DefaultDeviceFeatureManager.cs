/*
 * Supplies a placeholder device feature manager that does no real work. Initialization and
 * disposal only log a warning. The feature query logs the same warning and returns a new empty
 * list, so callers get an empty result instead of null.
 */
using System.Collections.Generic;

using Braribex.Vita.Core.Log;

namespace Braribex.Tellemex.Platform.Identity
{
    internal class DefaultDeviceFeatureManager : DeviceFeatureManager
    {
        protected override void OnDispose()
        {
            Logger.GetInstance(typeof(DefaultDeviceFeatureManager)).Warn("This is a default class for overriding. DO NOT use it in production environment.");
        }

        protected override IReadOnlyList<DeviceFeatureInfo> OnGetDeviceFeatures()
        {
            Logger.GetInstance(typeof(DefaultDeviceFeatureManager)).Warn("This is a default class for overriding. DO NOT use it in production environment.");
            return new List<DeviceFeatureInfo>();
        }

        protected override void OnInitialize(DeviceFeatureConfig config)
        {
            Logger.GetInstance(typeof(DefaultDeviceFeatureManager)).Warn("This is a default class for overriding. DO NOT use it in production environment.");
        }
    }
}
