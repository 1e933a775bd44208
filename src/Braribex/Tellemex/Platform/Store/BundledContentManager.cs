/*
 * Defines the base for bundled-content managers, whose public methods each wrap a protected
 * abstract On* hook that subclasses implement, in both synchronous and asynchronous forms. Each
 * wrapper catches and logs any exception from its hook and turns failure into a safe value: an
 * empty list for loads, Unknown for registration, and the current manager for SetAccount. Loading
 * without arguments first resolves a directory from the registry and checks that it exists, then
 * hands a DirectoryInfo to the overload that calls the hook. Registration and account setting
 * reject null or blank input before any hook runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Util;
using Braribex.Tellemex.Platform.Identity;

namespace Braribex.Tellemex.Platform.Store
{
    internal abstract class BundledContentManager
    {
        /// <summary>
        /// The hook may throw or return null. LoadBundledContentListAsync(DirectoryInfo) handles
        /// both cases, so an implementation needs no guard of its own.
        /// </summary>
        protected abstract Task<List<BundledContentInfo>> OnLoadBundledContentListAsync(DirectoryInfo directory);

        /// <summary>
        /// Any status is passed through unchanged. If the hook throws, callers see Unknown instead.
        /// </summary>
        protected abstract Task<RegisterStatus> OnRegisterBundledContentToUserAsync(
            BundledContentInfo bundledContent);

        public async Task<List<BundledContentInfo>> LoadBundledContentListAsync()
        {
            // The path is the InstallPath value under HKLM SOFTWARE\BraribexVive\PreloadContent. A
            // missing value or a missing directory both give an empty list, not null.
            var directoryPath = GetDefaultBundledContentPath();
            // IsNullOrWhiteSpace treats a null registry value and a blank one the same way, so an
            // InstallPath of "  " is logged and gives an empty list.
            if (string.IsNullOrWhiteSpace(directoryPath))
            {
                Logger.GetInstance(typeof(BundledContentManager)).Error(
                    "Can not find default bundled content path in async",
                    "LoadBundledContentListAsync");
                return new List<BundledContentInfo>();
            }

            if (!Directory.Exists(directoryPath))
            {
                Logger.GetInstance(typeof(BundledContentManager)).Error(
                    "Can not find existing bundled content path in async",
                    "LoadBundledContentListAsync");
                return new List<BundledContentInfo>();
            }

            // Exceptions from the hook are caught inside the DirectoryInfo overload, so they never
            // reach this caller.
            return await LoadBundledContentListAsync(new DirectoryInfo(directoryPath)).ConfigureAwait(false)
                ?? new List<BundledContentInfo>();
        }

        public async Task<List<BundledContentInfo>> LoadBundledContentListAsync(DirectoryInfo directory)
        {
            // Starts as an empty list so that a throwing hook still leaves a list to return.
            var result = new List<BundledContentInfo>();

            try
            {
                result = await OnLoadBundledContentListAsync(directory).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(BundledContentManager)).Error(
                    e.ToString(),
                    "LoadBundledContentListAsync");
            }

            // A hook that returns null is normalised to an empty list, so callers can always
            // iterate the result.
            return result ?? new List<BundledContentInfo>();
        }

        public async Task<RegisterStatus> RegisterBundledContentToUserAsync(
            BundledContentInfo bundledContent)
        {
            // A null package returns InvalidPackage without calling the hook.
            if (bundledContent == null)
            {
                return RegisterStatus.InvalidPackage;
            }

            // Unknown is returned only when the hook throws, which separates a crash from the
            // hook's own failure statuses.
            var result = RegisterStatus.Unknown;

            try
            {
                result = await OnRegisterBundledContentToUserAsync(bundledContent).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(BundledContentManager)).Error(
                    e.ToString(),
                    "RegisterBundledContentToUserAsync");
            }

            return result;
        }

        /// <summary>
        /// Gets default bundled content path.
        /// </summary>
        /// <returns>
        /// The default bundled content path.
        /// </returns>
        private static string GetDefaultBundledContentPath()
        {
            // note: HKEY_LOCAL_MACHINE\\SOFTWARE\\BraribexVive\\PreloadContent
            return Registry.GetStringValue(
                Registry.Hive.LocalMachine,
                "SOFTWARE\\BraribexVive\\PreloadContent",
                "InstallPath");
        }

        protected abstract List<BundledContentInfo> OnLoadBundledContentList(DirectoryInfo directory);

        protected abstract RegisterStatus OnRegisterBundledContentToUser(
            BundledContentInfo bundledContent);

        /// <summary>
        /// The hook may return this manager or a different one. SetAccount hands back whatever it
        /// returns.
        /// </summary>
        protected abstract BundledContentManager OnSetAccount(Account account);

        protected abstract BundledContentManager OnSetAccount(string accountId, string accountToken);

        /// <summary>
        /// Synchronous twin of the parameterless async load. It runs the same two checks, and
        /// Directory.Exists is also false when the path names a file.
        /// </summary>
        public List<BundledContentInfo> LoadBundledContentList()
        {
            var directoryPath = GetDefaultBundledContentPath();
            if (string.IsNullOrWhiteSpace(directoryPath))
            {
                Logger.GetInstance(typeof(BundledContentManager)).Error(
                    "Can not find default bundled content path",
                    "LoadBundledContentList");
                return new List<BundledContentInfo>();
            }

            if (!Directory.Exists(directoryPath))
            {
                Logger.GetInstance(typeof(BundledContentManager)).Error(
                    "Can not find existing bundled content path",
                    "LoadBundledContentList");
                return new List<BundledContentInfo>();
            }

            return LoadBundledContentList(new DirectoryInfo(directoryPath)) ?? new List<BundledContentInfo>();
        }

        public List<BundledContentInfo> LoadBundledContentList(DirectoryInfo directory)
        {
            // Kept as the result if the hook throws.
            var result = new List<BundledContentInfo>();

            try
            {
                result = OnLoadBundledContentList(directory);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(BundledContentManager)).Error(
                    e.ToString(),
                    "LoadBundledContentList");
            }

            // A null from the hook becomes an empty list, matching the async overload.
            return result ?? new List<BundledContentInfo>();
        }

        public RegisterStatus RegisterBundledContentToUser(
            BundledContentInfo bundledContent)
        {
            // A null package gets InvalidPackage and the hook is not called.
            if (bundledContent == null)
            {
                return RegisterStatus.InvalidPackage;
            }

            // Left as Unknown only when the hook throws.
            var result = RegisterStatus.Unknown;

            try
            {
                result = OnRegisterBundledContentToUser(bundledContent);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(BundledContentManager)).Error(
                    e.ToString(),
                    "RegisterBundledContentToUser");
            }

            return result;
        }

        /// <summary>
        /// Applies an Account to the manager and returns the manager to use afterwards.
        /// </summary>
        public BundledContentManager SetAccount(Account account)
        {
            // A null account returns this manager unchanged and never reaches the hook.
            if (account == null)
            {
                return this;
            }

            // Starting from this means a throwing hook leaves the caller with the unchanged
            // manager, not null.
            var result = this;

            try
            {
                result = OnSetAccount(account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(BundledContentManager)).Error(
                    e.ToString(),
                    "SetAccount");
            }

            return result;
        }

        public BundledContentManager SetAccount(string accountId, string accountToken)
        {
            // If either value is null or whitespace, the hook is skipped and this manager is
            // returned. For example, id "u1" with token "" returns this.
            if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(accountToken))
            {
                return this;
            }

            // Falls back to this if the hook throws.
            var result = this;

            try
            {
                result = OnSetAccount(accountId, accountToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(BundledContentManager)).Error(
                    e.ToString(),
                    "SetAccount");
            }

            return result;
        }

        /// <summary>
        /// Bundled content information class.
        /// </summary>
        public class BundledContentInfo
        {
            /// <summary>
            /// Gets or sets the application identifier.
            /// </summary>
            /// <value>
            /// The application identifier.
            /// </value>
            public string AppId { get; set; }

            /// <summary>
            /// Gets or sets the offer identifier.
            /// </summary>
            /// <value>
            /// The offer identifier.
            /// </value>
            public string OfferId { get; set; }

            /// <summary>
            /// Gets or sets the product identifier.
            /// </summary>
            /// <value>
            /// The product identifier.
            /// </value>
            public string ProductId { get; set; }
        }

        /// <summary>
        /// Register status enum.
        /// </summary>
        public enum RegisterStatus
        {
            /// <summary>
            /// Unknown is the first member, so it has value 0 and is also default(RegisterStatus).
            /// </summary>
            Unknown,
            Ok,
            InvalidAccount,
            InvalidOffer,
            InvalidPackage,
            InvalidProduct,
            InvalidUri,
            NetworkError,
            ServerError,
            UnexpectedResponse,
            InvalidToken
        }
    }
}
