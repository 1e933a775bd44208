/*
 * Checks with a remote service whether a client package has reached end of life and reports the
 * outcome as a PackageEolResult status. The factory returns a new DefaultClientPackageManager on
 * each call. Its synchronous and asynchronous checks follow the same path. They build a service
 * URI from the escaped package name and version, send a GET with the client context in custom
 * headers, and map the response status to a result status. On an Ok response they parse the JSON
 * body. IsEol is set only when the body parses and contains data.isEndOfLife; every other path
 * returns a non-Ok status.
 */
using System;
using System.Threading.Tasks;
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Tellemex.Platform.Util;

namespace Braribex.Tellemex.Platform.Store
{
    /// <summary>
    /// Default implementation of client package manager factory.
    /// </summary>
    internal class DefaultClientPackageManagerFactory : ClientPackageManagerFactory
    {
        /// <inheritdoc />
        /// <summary>
        /// Gets the client package manager.
        /// </summary>
        /// <returns>A DefaultClientPackageManager.</returns>
        protected override ClientPackageManager OnGetClientPackageManager()
        {
            // Each call gets a fresh manager, and the manager declares no fields, so instances
            // share no state.
            return new DefaultClientPackageManager();
        }

        /// <summary>
        /// Default implementation of client package manager.
        /// </summary>
        public class DefaultClientPackageManager : ClientPackageManager
        {
            /// <inheritdoc />
            /// <summary>
            /// Asynchronously checks if package end of life.
            /// </summary>
            /// <param name="clientContextInfo">Information of client context.</param>
            /// <returns>A Task of task for checking if package end of life.</returns>
            protected override async Task<PackageEolResult> OnCheckIfPackageEolAsync(ClientContextInfo clientContextInfo)
            {
                // Name and version are percent-escaped first, so a null PackageName or
                // PackageVersion throws ArgumentNullException from Uri.EscapeDataString before any
                // request is built.
                var usoppUri = GetCheckIfPackageEolUri(clientContextInfo.PackageName, clientContextInfo.PackageVersion);
                // A null URI leaves serviceRequest null, so the check below is really the URI
                // check. It returns InvalidUri without making any network call.
                var serviceRequest = usoppUri != null ? new ServiceRequest(usoppUri) : null;
                if (serviceRequest == null)
                {
                    Logger.GetInstance(typeof(DefaultClientPackageManager))
                        .Error("Invalid CheckPackageEol service Uri in async.", "OnCheckIfPackageEolAsync");

                    return new PackageEolResult
                    {
                        Status = ServiceManagerFactory.ResultStatus.InvalidUri
                    };
                }

                // Each header copies one client context value. ConfigureAwait(false) lets the
                // status mapping below run without returning to the caller's synchronization
                // context.
                var response = await serviceRequest
                    .SetVerb("GET")
                    .SetAccept("application/json")
                    .SetContentType("application/json")
                    .SetCustomHeader("X-BRARIBEX-Usopp-Account-Id", clientContextInfo.AccountId)
                    .SetCustomHeader("X-BRARIBEX-Usopp-Client-Id", clientContextInfo.ClientId)
                    .SetCustomHeader("X-BRARIBEX-Usopp-Machine-Id", clientContextInfo.MachineId)
                    .SetCustomHeader("X-BRARIBEX-Usopp-Custom-Key", clientContextInfo.CustomKey)
                    .SetCustomHeader("X-BRARIBEX-Usopp-OS-Type", clientContextInfo.OsType)
                    .ProcessAsync().ConfigureAwait(false);

                // Only an Ok response reaches the parser, and even then the result is
                // InvalidResponse if the body lacks the expected shape.
                if (response.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    return ParseEolResultFrom(response.Content);
                }

                // Every non-Ok response is logged with its status, HTTP code and error before
                // being mapped, so even the Unknown outcome leaves a trace.
                Logger.GetInstance(typeof(DefaultClientPackageManager))
                    .Error($"ErrorStatus: {response.Status} HttpStatus: {response.HttpStatus} Exception: {response.Error} in async.", "OnCheckIfPackageEolAsync");

                if (response.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new PackageEolResult
                    {
                        Status = ServiceManagerFactory.ResultStatus.NetworkError
                    };
                }
                if (response.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new PackageEolResult
                    {
                        Status = ServiceManagerFactory.ResultStatus.ServerError
                    };
                }
                
                // Any status other than Ok, NetworkError or ServerError collapses to Unknown, so
                // any further ResponseStatus value lands here unless it gets its own branch above.
                return new PackageEolResult
                {
                    Status = ServiceManagerFactory.ResultStatus.Unknown
                };
            }

            /// <inheritdoc />
            /// <summary>
            /// Checks if package end of life.
            /// </summary>
            /// <param name="clientContextInfo">Information of client context.</param>
            /// <returns>A result of package end of life check.</returns>
            protected override PackageEolResult OnCheckIfPackageEol(ClientContextInfo clientContextInfo)
            {
                // Same steps as the asynchronous check, but Process returns only when the response
                // is complete. Keep the two status mappings in step when changing either.
                var usoppUri = GetCheckIfPackageEolUri(clientContextInfo.PackageName, clientContextInfo.PackageVersion);
                var serviceRequest = usoppUri != null ? new ServiceRequest(usoppUri) : null;
                if (serviceRequest == null)
                {
                    Logger.GetInstance(typeof(DefaultClientPackageManager))
                        .Error("Invalid CheckPackageEol service Uri.", "OnCheckIfPackageEol");

                    return new PackageEolResult
                    {
                        Status = ServiceManagerFactory.ResultStatus.InvalidUri
                    };
                }

                var response = serviceRequest
                    .SetVerb("GET")
                    .SetAccept("application/json")
                    .SetContentType("application/json")
                    .SetCustomHeader("X-BRARIBEX-Usopp-Account-Id", clientContextInfo.AccountId)
                    .SetCustomHeader("X-BRARIBEX-Usopp-Client-Id", clientContextInfo.ClientId)
                    .SetCustomHeader("X-BRARIBEX-Usopp-Machine-Id", clientContextInfo.MachineId)
                    .SetCustomHeader("X-BRARIBEX-Usopp-Custom-Key", clientContextInfo.CustomKey)
                    .SetCustomHeader("X-BRARIBEX-Usopp-OS-Type", clientContextInfo.OsType)
                    .Process();

                if (response.Status == ServiceResponse.ResponseStatus.Ok)
                {
                    return ParseEolResultFrom(response.Content);
                }

                Logger.GetInstance(typeof(DefaultClientPackageManager))
                    .Error($"ErrorStatus: {response.Status} HttpStatus: {response.HttpStatus} Exception: {response.Error}.", "OnCheckIfPackageEol");

                if (response.Status == ServiceResponse.ResponseStatus.NetworkError)
                {
                    return new PackageEolResult
                    {
                        Status = ServiceManagerFactory.ResultStatus.NetworkError
                    };
                }
                if (response.Status == ServiceResponse.ResponseStatus.ServerError)
                {
                    return new PackageEolResult
                    {
                        Status = ServiceManagerFactory.ResultStatus.ServerError
                    };
                }

                return new PackageEolResult
                {
                    Status = ServiceManagerFactory.ResultStatus.Unknown
                };
            }

            /// <summary>
            /// Parses the content as EoL result.
            /// </summary>
            /// <param name="content">The content.</param>
            /// <returns>A EoL result parsed from content.</returns>
            private static PackageEolResult ParseEolResultFrom(string content)
            {
                // Four shape checks run in order and each returns InvalidResponse: blank content,
                // content that does not parse to a JSON object, no "data" object, and no
                // "isEndOfLife" key inside it.
                if (string.IsNullOrWhiteSpace(content))
                {
                    return new PackageEolResult
                    {
                        Status = ServiceManagerFactory.ResultStatus.InvalidResponse
                    };
                }

                var root = JsonFactory.GetInstance().GetJsonObject(content);
                if (root == null)
                {
                    return new PackageEolResult
                    {
                        Status = ServiceManagerFactory.ResultStatus.InvalidResponse
                    };
                }

                var data = root.ParseJsonObject("data");
                if (data == null)
                {
                    return new PackageEolResult
                    {
                        Status = ServiceManagerFactory.ResultStatus.InvalidResponse
                    };
                }

                // Checking for the key first separates a missing flag from a present one:
                // {"data":{}} gives InvalidResponse, while {"data":{"isEndOfLife":false}} gives Ok
                // with IsEol false.
                if (!data.HasKey("isEndOfLife"))
                {
                    return new PackageEolResult
                    {
                        Status = ServiceManagerFactory.ResultStatus.InvalidResponse
                    };
                }

                // Only this branch sets IsEol, so callers should read it only when Status is Ok;
                // every other result leaves it unset.
                return new PackageEolResult
                {
                    Status = ServiceManagerFactory.ResultStatus.Ok,
                    IsEol = data.ParseBool("isEndOfLife")
                };
            }

            /// <summary>
            /// Gets the Uri for CheckIfPackageEol from USOPP.
            /// </summary>
            /// <param name="packageName">Name of the target package.</param>
            /// <param name="packageVersion">Version of the target package.</param>
            /// <returns>A Uri.</returns>
            private static Uri GetCheckIfPackageEolUri(string packageName, string packageVersion)
            {
                // Escaping keeps reserved characters from altering the URI. For example, a name
                // "My App" becomes "My%20App" and a version "1.0+beta" becomes "1.0%2Bbeta".
                var encodedPackageName = Uri.EscapeDataString(packageName);
                var encodedPackageVersion = Uri.EscapeDataString(packageVersion);

                // The first argument is passed as null. A null return from this builder is what
                // produces the InvalidUri result in both callers.
                return FeatureFactory.Internal.GetUsoppUriWith(null, encodedPackageName, encodedPackageVersion);
            }
        }
    }
}
