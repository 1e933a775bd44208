/*
 * Defines the contract for getting content licenses, public keys and wrapper keys per application
 * id, plus flushing and removing licenses and switching accounts. Each public method checks its
 * arguments, then calls the matching protected On... hook a subclass implements. It catches and
 * logs any exception so callers get a fallback value instead. Synchronous and Task-based variants
 * sit side by side with the same checks. GetBindingId turns a machine id or other hex key into the
 * fixed-length binding id used for wrapper key requests.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Runtime;
using Braribex.Tellemex.Platform.Identity;

namespace Braribex.Tellemex.Platform.Store
{
    abstract class ContentKeyManager
    {
        /// <summary>
        /// Unknown is the enum default, so it marks a LicenseResult the hook did not fill in, for
        /// instance after an exception.
        /// </summary>
        public enum LicenseStatus
        {
            Unknown,
            Ok,
            DataVerificationError,
            Expired,
            InvalidClientProfile,
            InvalidData,
            InvalidUri,
            NetworkError,
            NotOwner,
            SeatQuotaExceeded,
            ServerError,
            InvalidToken
        }

        /// <summary>
        /// InvalidData and InvalidBinding are also produced locally for blank arguments before any
        /// hook runs.
        /// </summary>
        public enum WrapperKeyStatus
        {
            Unknown,
            Ok,
            Expired,
            InvalidBinding,
            InvalidData,
            InvalidTime,
            InvalidUri,
            NetworkError,
            ServerError,
            InvalidToken
        }

        public class LicenseResult
        {
            public long ExpiryTimeInMilli { get; set; }

            public long IssueTimeInMilli { get; set; }

            public string RawData { get; set; }

            public LicenseStatus Status { get; set; }
        }

        public class WrapperKeyResult
        {
            public long ExpiryTimeInMilli { get; set; }

            public long IssueTimeInMilli { get; set; }

            public string Key { get; set; }

            public WrapperKeyStatus Status { get; set; }
        }

        /// <summary>
        /// Hooks receive only non-blank appIds, because the public wrappers filter blank ones
        /// first.
        /// </summary>
        protected abstract Task<bool> OnFlushLicenseAsync(string appId);

        protected abstract Task<LicenseResult> OnGetLicenseAsync(string appId);

        protected abstract Task<string> OnGetPublicKeyAsync(string appId);

        protected abstract Task<WrapperKeyResult> OnGetWrapperKeyAsync(string appId, string bindingId);

        protected abstract bool OnFlushLicense(string appId);

        protected abstract bool OnRemoveLicense(string appId);

        protected abstract LicenseResult OnGetLicense(string appId);

        protected abstract string OnGetPublicKey(string appId);

        protected abstract WrapperKeyResult OnGetWrapperKey(string appId, string bindingId);

        /// <summary>
        /// These hooks may return a different manager instance; SetAccount hands back whatever they
        /// give.
        /// </summary>
        protected abstract ContentKeyManager OnSetAccount(Account account);

        protected abstract ContentKeyManager OnSetAccount(string accountId, string accountToken);

        /// <summary>
        /// Returns false for a blank appId without calling the hook, and also false when the hook
        /// throws.
        /// </summary>
        public async Task<bool> FlushLicenseAsync(string appId)
        {
            if (string.IsNullOrWhiteSpace(appId))
            {
                return false;
            }

            var result = false;

            try
            {
                // ConfigureAwait(false) lets the continuation run without the captured
                // synchronization context.
                result = await OnFlushLicenseAsync(appId).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentKeyManager)).Error(e.ToString());
            }

            return result;
        }

        /// <summary>
        /// A blank appId yields InvalidData; a throwing hook or a null result yields a new
        /// LicenseResult with Status Unknown, so the caller never receives null.
        /// </summary>
        public async Task<LicenseResult> GetLicenseAsync(string appId)
        {
            if (string.IsNullOrWhiteSpace(appId))
            {
                return new LicenseResult { Status = LicenseStatus.InvalidData };
            }

            LicenseResult result = null;

            try
            {
                result = await OnGetLicenseAsync(appId).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentKeyManager)).Error(e.ToString());
            }

            return result ?? new LicenseResult();
        }

        /// <summary>
        /// Null stands for both a blank appId and a failed hook, so callers cannot tell them apart
        /// from the return value.
        /// </summary>
        public async Task<string> GetPublicKeyAsync(string appId)
        {
            if (string.IsNullOrWhiteSpace(appId))
            {
                return null;
            }

            string result = null;

            try
            {
                result = await OnGetPublicKeyAsync(appId).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentKeyManager)).Error(e.ToString());
            }

            return result;
        }

        /// <summary>
        /// The binding id is derived from the machine id before the async method runs and outside
        /// its try, so an exception from that step reaches the caller directly.
        /// </summary>
        public Task<WrapperKeyResult> GetWrapperKeyAsync(string appId)
        {
            return GetWrapperKeyAsync(appId, GetBindingId());
        }

        /// <summary>
        /// appId is checked before bindingId, so a call with both blank reports InvalidData. The
        /// binding id goes to the hook as given, not normalized.
        /// </summary>
        public async Task<WrapperKeyResult> GetWrapperKeyAsync(string appId, string bindingId)
        {
            if (string.IsNullOrWhiteSpace(appId))
            {
                return new WrapperKeyResult { Status = WrapperKeyStatus.InvalidData };
            }

            if (string.IsNullOrWhiteSpace(bindingId))
            {
                return new WrapperKeyResult { Status = WrapperKeyStatus.InvalidBinding };
            }

            // This empty result is kept if the hook throws, giving Status Unknown; a null returned
            // by the hook is passed back as null.
            var result = new WrapperKeyResult();

            try
            {
                result = await OnGetWrapperKeyAsync(appId, bindingId).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentKeyManager)).Error(e.ToString());
            }

            return result;
        }

        public bool FlushLicense(string appId)
        {
            if (string.IsNullOrWhiteSpace(appId))
            {
                return false;
            }

            var result = false;

            try
            {
                result = OnFlushLicense(appId);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentKeyManager)).Error(e.ToString());
            }

            return result;
        }

        public string GetBindingId()
        {
            return GetBindingId(Braribex.Vita.Core.Runtime.Platform.GetMachineId());
        }

        /// <summary>
        /// Normalizes a hex key to exactly 128 uppercase hex characters (64 bytes). Dashes are
        /// removed, an odd length gets a leading "0", and bytes are filled from the end, so the key
        /// is right-aligned with zero padding. Example: "ab-c" becomes "abc", then "0abc"; byte 63
        /// is 0xBC, byte 62 is 0x0A, and the result is 124 zeros followed by "0ABC". Keys longer
        /// than 128 hex digits keep only their last 64 bytes. A null key or a non-hex character
        /// throws.
        /// </summary>
        public string GetBindingId(string key)
        {
            var normalizedKey = key.Replace("-", "");
            normalizedKey = normalizedKey.Length % 2 == 0 ? normalizedKey : "0" + normalizedKey;
            var idx = normalizedKey.Length - 2;
            var bindingId = new byte[64];
            // The loop stops when either the key's pairs or the 64 slots run out, whichever comes
            // first.
            for (var i = bindingId.Length - 1; i >= 0 && idx >= 0; idx -= 2, i--)
            {
                bindingId[i] = byte.Parse(normalizedKey.Substring(idx, 2), NumberStyles.AllowHexSpecifier);
            }
            // BitConverter gives dash-separated uppercase pairs; removing the dashes leaves 128
            // characters, and feeding that string back in returns it unchanged.
            return BitConverter.ToString(bindingId).Replace("-", "");
        }

        /// <summary>
        /// Has no Task-based counterpart; a blank appId or a throwing hook both give false.
        /// </summary>
        public bool RemoveLicense(string appId)
        {
            if (string.IsNullOrWhiteSpace(appId))
            {
                return false;
            }

            var result = false;

            try
            {
                result = OnRemoveLicense(appId);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentKeyManager)).Error(e.ToString());
            }

            return result;
        }

        /// <summary>
        /// Same fallbacks as GetLicenseAsync: InvalidData for a blank appId, otherwise Status
        /// Unknown when the hook throws or returns null.
        /// </summary>
        public LicenseResult GetLicense(string appId)
        {
            if (string.IsNullOrWhiteSpace(appId))
            {
                return new LicenseResult { Status = LicenseStatus.InvalidData };
            }

            LicenseResult result = null;

            try
            {
                result = OnGetLicense(appId);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentKeyManager)).Error(e.ToString());
            }

            return result ?? new LicenseResult();
        }

        public string GetPublicKey(string appId)
        {
            if (string.IsNullOrWhiteSpace(appId))
            {
                return null;
            }

            string result = null;

            try
            {
                result = OnGetPublicKey(appId);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentKeyManager)).Error(e.ToString());
            }

            return result;
        }

        /// <summary>
        /// The machine-derived binding id is normalized again inside GetWrapperKey(string, string);
        /// since GetBindingId output feeds back unchanged, the hook sees the same 128-character
        /// value.
        /// </summary>
        public WrapperKeyResult GetWrapperKey(string appId)
        {
            return GetWrapperKey(appId, GetBindingId());
        }

        /// <summary>
        /// Unlike the async variant, the binding id is normalized with GetBindingId before it
        /// reaches the hook, and this happens inside the try. A non-hex binding id is therefore
        /// logged and answered with Status Unknown instead of throwing. Example: bindingId "ff"
        /// reaches the hook as 126 zeros followed by "FF".
        /// </summary>
        public WrapperKeyResult GetWrapperKey(string appId, string bindingId)
        {
            if (string.IsNullOrWhiteSpace(appId))
            {
                return new WrapperKeyResult { Status = WrapperKeyStatus.InvalidData };
            }

            if (string.IsNullOrWhiteSpace(bindingId))
            {
                return new WrapperKeyResult { Status = WrapperKeyStatus.InvalidBinding };
            }

            var result = new WrapperKeyResult();

            try
            {
                result = OnGetWrapperKey(appId, GetBindingId(bindingId));
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentKeyManager)).Error(e.ToString());
            }

            return result;
        }

        /// <summary>
        /// Returns this unchanged for a null account or when the hook throws; otherwise it returns
        /// what OnSetAccount gives, which may be another instance, so callers should use the return
        /// value.
        /// </summary>
        public ContentKeyManager SetAccount(Account account)
        {
            if (account == null)
            {
                return this;
            }

            var contentKeyManager = this;

            try
            {
                contentKeyManager = OnSetAccount(account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentKeyManager)).Error(e.ToString());
            }

            return contentKeyManager;
        }

        /// <summary>
        /// Both id and token must be non-blank; if either is missing the hook is skipped and this
        /// is returned.
        /// </summary>
        public ContentKeyManager SetAccount(string accountId, string accountToken)
        {
            if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(accountToken))
            {
                return this;
            }

            var contentKeyManager = this;

            try
            {
                contentKeyManager = OnSetAccount(accountId, accountToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentKeyManager)).Error(e.ToString());
            }

            return contentKeyManager;
        }
    }
}
