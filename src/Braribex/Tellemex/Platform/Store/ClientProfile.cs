using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Braribex.Vita.Core.Log;

namespace Braribex.Tellemex.Platform.Store
{
    /// <summary>
    /// Client profile class.
    /// </summary>
    internal abstract class ClientProfile
    {
        /// <summary>
        /// Asynchronously initialize client profile.
        /// </summary>
        /// <returns>
        /// Client profile instance.
        /// </returns>
        protected abstract Task<ClientProfile> OnInitializeAsync();

        /// <summary>
        /// Asynchronously initialize client profile.
        /// </summary>
        /// <returns>
        /// Client profile instance.
        /// </returns>
        public Task<ClientProfile> InitializeAsync()
        {
            // Not wrapped like the getters: an exception from the hook, whether thrown or carried
            // by the task, reaches the caller.
            return OnInitializeAsync();
        }

        /// <summary>
        /// Gets Tellemex URI.
        /// </summary>
        /// <returns>
        /// Tellemex URI.
        /// </returns>
        protected abstract Uri OnGetServerUri();

        /// <summary>
        /// Gets Tellemex URI.
        /// </summary>
        /// <returns>
        /// Tellemex URI.
        /// </returns>
        public Uri GetServerUri()
        {
            // Null when the hook throws, so callers must handle a missing server URI.
            Uri uri = null;

            try
            {
                uri = OnGetServerUri();
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ClientProfile)).Error(
                    e.ToString(),
                    "GetServerUri");
            }

            return uri;
        }

        /// <summary>
        /// Gets client profile tags.
        /// </summary>
        /// <returns>
        /// Client profile tags.
        /// </returns>
        protected abstract List<string> OnGetTags();

        /// <summary>
        /// Gets client profile tags.
        /// </summary>
        /// <returns>
        /// Client profile tags.
        /// </returns>
        public List<string> GetTags()
        {
            List<string> tags = null;

            try
            {
                tags = OnGetTags();
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ClientProfile)).Error(
                    e.ToString(),
                    "GetTags");
            }

            // Never null: a throwing hook and a null list both give an empty list.
            return tags ?? new List<string>();
        }

        /// <summary>
        /// Initialize client profile.
        /// </summary>
        /// <returns>
        /// Client profile instance.
        /// </returns>
        protected abstract ClientProfile OnInitialize();

        /// <summary>
        /// Initialize client profile.
        /// </summary>
        /// <returns>
        /// Client profile instance.
        /// </returns>
        public ClientProfile Initialize()
        {
            // Exceptions from OnInitialize are not caught here and reach the caller.
            return OnInitialize();
        }
    }
}
