using System;
using System.Threading.Tasks;
using Braribex.Vita.Core.Log;
using Braribex.Tellemex.Platform.Identity;

namespace Braribex.Tellemex.Platform.Store
{
    /// <summary>
    /// Client package manager.
    /// </summary>
    internal abstract class ClientPackageManager
    {
        /// <summary>
        /// Asynchronously check if the package EOL.
        /// </summary>
        /// <param name="clientContextInfo">Client context</param>
        /// <returns>
        /// Package EOL result.
        /// </returns>
        protected abstract Task<PackageEolResult> OnCheckIfPackageEolAsync(
            ClientContextInfo clientContextInfo);

        /// <summary>
        /// Asynchronously check if the package EOL asynchronously.
        /// </summary>
        /// <param name="clientContextInfo">Client context</param>
        /// <returns>
        /// Package EOL result.
        /// </returns>
        public async Task<PackageEolResult> CheckIfPackageEolAsync(
            ClientContextInfo clientContextInfo)
        {
            // Null means no answer, either because the hook threw or because it returned null. It
            // does not mean "not EOL", so check for null before reading IsEol or Status.
            PackageEolResult result = null;

            try
            {
                // clientContextInfo is passed on unchecked, null included; validating it is up to
                // the hook.
                result = await OnCheckIfPackageEolAsync(clientContextInfo).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // The exception is logged here and not rethrown; the null result is the only sign
                // of failure.
                Logger.GetInstance(typeof(ClientPackageManager)).Error(
                    e.ToString(),
                    "CheckIfPackageEolAsync");
            }

            return result;
        }

        /// <summary>
        /// Check if the package EOL.
        /// </summary>
        /// <param name="clientContextInfo">Client context</param>
        /// <returns>
        /// Package EOL result.
        /// </returns>
        protected abstract PackageEolResult OnCheckIfPackageEol(ClientContextInfo clientContextInfo);

        /// <summary>
        /// Check if the package EOL.
        /// </summary>
        /// <param name="clientContextInfo">Client context</param>
        /// <returns>
        /// Package EOL result.
        /// </returns>
        public PackageEolResult CheckIfPackageEol(ClientContextInfo clientContextInfo)
        {
            // Same contract as the async form: null on a hook exception or a null hook result.
            PackageEolResult result = null;

            try
            {
                // No argument checks here either; a null context reaches the hook as is.
                result = OnCheckIfPackageEol(clientContextInfo);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ClientPackageManager)).Error(
                    e.ToString(),
                    "CheckIfPackageEol");
            }

            return result;
        }

        /// <summary>
        /// Client context information class.
        /// </summary>
        public class ClientContextInfo
        {
            /// <summary>
            /// Gets or sets the client identifier.
            /// </summary>
            /// <value>
            /// The client identifier.
            /// </value>
            public string ClientId { get; set; }

            /// <summary>
            /// Gets or sets the account identifier.
            /// </summary>
            /// <value>
            /// The account identifier.
            /// </value>
            public string AccountId { get; set; }

            /// <summary>
            /// Gets or sets the machine identifier.
            /// </summary>
            /// <value>
            /// The machine identifier.
            /// </value>
            public string MachineId { get; set; }

            /// <summary>
            /// Gets or sets the key for EOL check if using with company private server.
            /// </summary>
            /// <value>
            /// The key for EOL check if using with company private server.
            /// </value>
            public string CustomKey { get; set; }

            /// <summary>
            /// Gets or sets the OS type.
            /// </summary>
            /// <value>
            /// The OS type.
            /// </value>
            public string OsType { get; set; }

            /// <summary>
            /// Gets or sets the name of the package.
            /// </summary>
            /// <value>
            /// The name of the package.
            /// </value>
            public string PackageName { get; set; }

            /// <summary>
            /// Gets or sets the package version.
            /// </summary>
            /// <value>
            /// The package version.
            /// </value>
            public string PackageVersion { get; set; }
        }

        /// <summary>
        /// Package EOL result information class.
        /// </summary>
        public class PackageEolResult
        {
            /// <summary>
            /// Gets or sets whether the package EOL
            /// </summary>
            /// <value>
            /// Returns true if the package EOL.
            /// </value>
            public bool IsEol { get; set; }

            /// <summary>
            /// Gets or sets query result status.
            /// </summary>
            /// <value>
            /// The query result status.
            /// </value>
            public ServiceManagerFactory.ResultStatus Status { get; set; }
        }
    }
}
