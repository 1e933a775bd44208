/*
 * Defines the abstract product-metadata lookup by application id, together with the enums and data
 * classes its results use. GetProductMetadata and GetProductMetadataAsync reject a null or blank
 * appId with an InvalidData status before any hook runs. Otherwise they call the matching
 * protected hook and log any exception, returning a newly constructed result in that case.
 * SetAccount forwards to OnSetAccount and returns the manager as
 * ServiceManagerFactory.IIdentifiable, falling back to this on blank input or failure.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Braribex.Vita.Core.Log;
using Braribex.Tellemex.Platform.Identity;

namespace Braribex.Tellemex.Platform.Store
{
    /// <summary>
    /// Meets ServiceManagerFactory.IIdentifiable through the two SetAccount methods, which return
    /// that interface rather than this class.
    /// </summary>
    internal abstract class ProductMetadataManager : ServiceManagerFactory.IIdentifiable
    {
        protected abstract Task<GetProductMetadataResult> OnGetProductMetadataAsync(string appId);

        protected abstract GetProductMetadataResult OnGetProductMetadata(string appId);

        protected abstract ProductMetadataManager OnSetAccount(Account account);

        protected abstract ProductMetadataManager OnSetAccount(string accountId, string accountToken);

        public async Task<GetProductMetadataResult> GetProductMetadataAsync(string appId)
        {
            if (string.IsNullOrWhiteSpace(appId))
            {
                // Blank ids never reach the hook; for example "  " yields Status InvalidData with
                // ProductMetadata null.
                return new GetProductMetadataResult { Status = ServiceManagerFactory.ResultStatus.InvalidData };
            }

            // If the hook throws, this result is returned with ProductMetadata null and Status
            // holding ResultStatus's default value.
            var result = new GetProductMetadataResult();
            try
            {
                result = await OnGetProductMetadataAsync(appId).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ProductMetadataManager)).Error(e.ToString(), "GetProductMetadataAsync");
            }

            return result;
        }

        public GetProductMetadataResult GetProductMetadata(string appId)
        {
            if (string.IsNullOrWhiteSpace(appId))
            {
                return new GetProductMetadataResult { Status = ServiceManagerFactory.ResultStatus.InvalidData };
            }

            var result = new GetProductMetadataResult();
            try
            {
                // The synchronous path calls its own hook, OnGetProductMetadata, so both hooks
                // must be implemented.
                result = OnGetProductMetadata(appId);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ProductMetadataManager)).Error(e.ToString(), "GetProductMetadata");
            }

            return result;
        }

        public ServiceManagerFactory.IIdentifiable SetAccount(Account account)
        {
            if (account == null)
            {
                return this;
            }

            // manager is typed as ProductMetadataManager, so both the hook's result and the
            // fallback this are returned through the interface.
            var manager = this;
            try
            {
                manager = OnSetAccount(account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ProductMetadataManager)).Error(e.ToString(), "SetAccount");
            }

            return manager;
        }

        public ServiceManagerFactory.IIdentifiable SetAccount(string accountId, string accountToken)
        {
            // Like the Account overload, except that a null or whitespace id or token skips the
            // hook entirely.
            if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(accountToken))
            {
                return this;
            }

            var manager = this;
            try
            {
                manager = OnSetAccount(accountId, accountToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ProductMetadataManager)).Error(e.ToString(), "SetAccount");
            }

            return manager;
        }

        /// <summary>
        /// Each member carries a Description string, and Unknown comes first, so it is the default
        /// value.
        /// </summary>
        public enum OsBitType
        {
            [Description("unknown")]
            Unknown,

            [Description("32")]
            X86,

            [Description("64")]
            X64,
        }

        public enum OsType
        {
            [Description("unknown")]
            Unknown,

            [Description("Win7")]
            Win7,

            [Description("Win8")]
            Win8,

            [Description("Win10")]
            Win10,
        }

        public class GetProductMetadataResult
        {
            public ProductMetadataInfo ProductMetadata { get; set; }

            public ServiceManagerFactory.ResultStatus Status { get; set; }
        }

        public class ProductMetadataInfo
        {
            /// <summary>
            /// The lists start empty rather than null, so a new info object can be iterated without
            /// null checks unless a caller assigns null.
            /// </summary>
            public string ProductId { get; set; } = string.Empty;

            public List<ContentMetadataManager.DeviceType> SupportedDeviceTypes { get; set; }
                = new List<ContentMetadataManager.DeviceType>();

            public List<OsType> SupportedOsTypes { get; set; } = new List<OsType>();

            public List<OsBitType> SupportedOsBitTypes { get; set; } = new List<OsBitType>();
        }
    }
}
