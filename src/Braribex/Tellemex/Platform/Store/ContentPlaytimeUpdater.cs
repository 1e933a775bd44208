/*
 * Obsolete base for recording content playtime entries and for sending them or reading them back
 * through subclass hooks. Each public method guards its input and calls the matching abstract
 * On... method inside a try/catch. It logs any exception and returns a neutral value instead of
 * throwing: SendStatus.Unknown, a default ReceiveResult, or the current updater. AddPlaytime and
 * SetAccount return whatever updater the hook returns, so calls can be chained.
 */
using System;
using System.Threading.Tasks;

namespace Braribex.Tellemex.Platform.Store
{
    [Obsolete("This class is obsoleted. Please use ContentPlaytimeUpdaterV2")]
    internal abstract class ContentPlaytimeUpdater
    {
        public async Task<SendStatus> SendPlaytimeAsync()
        {
            // Stays Unknown if the hook throws, so callers cannot tell a thrown error from an
            // Unknown returned by the hook.
            SendStatus status = SendStatus.Unknown;

            try
            {
                status = await OnSendPlaytimeAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Braribex.Vita.Core.Log.Logger.GetInstance(typeof(ContentPlaytimeUpdater)).Error(e.ToString(), "SendPlaytimeAsync");
            }

            return status;
        }

        public async Task<ReceiveResult> ReceiveLastPlaytimeAsync(string appId)
        {
            // Blank ids are answered without calling the hook: Status is InvalidApplicationId and
            // the other fields keep their defaults.
            if (string.IsNullOrWhiteSpace(appId))
            {
                return new ReceiveResult
                {
                    Status = ReceiveStatus.InvalidApplicationId
                };
            }

            // If the hook throws, this default result is returned: Status is Unknown (the first
            // enum member, value 0), AppId is null and both times are 0.
            ReceiveResult result = new ReceiveResult();

            try
            {
                result = await OnReceiveLastPlaytimeAsync(appId).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Braribex.Vita.Core.Log.Logger.GetInstance(typeof(ContentPlaytimeUpdater)).Error(e.ToString(), "ReceiveLastPlaytimeAsync");
            }

            return result;
        }

        protected abstract Task<SendStatus> OnSendPlaytimeAsync();

        protected abstract Task<ReceiveResult> OnReceiveLastPlaytimeAsync(string appId);

        /// <summary>
        /// Protected and empty; the base class declares no fields of its own.
        /// </summary>
        protected ContentPlaytimeUpdater()
        {
        }

        public enum SendStatus
        {
            Unknown,
            Ok,
            InvalidData,
            InvalidSession,
            InvalidRequest,
            InvalidUri,
            NetworkError,
            ServerError
        }

        [Obsolete("This class is obsoleted.")]
        public class ContentPlaytimeInfo
        {
            public string AppId { get; set; }

            public string AppName { get; set; }

            public string AppType { get; set; }
            public long EndTime { get; set; }
            public string HmdSerial { get; set; }
            public string HmdType { get; set; }
            public string ProcessName { get; set; }
            public long StartTime { get; set; }
            public string Status { get; set; }
        }

        public enum ReceiveStatus
        {
            Unknown,
            Ok,
            InvalidApplicationId,
            InvalidUri,
            NetworkError,
            ServerError
        }

        [Obsolete("This class is obsoleted.")]
        public class ReceiveResult
        {
            public string AppId { get; set; }
            public long EndTime { get; set; }
            public long StartTime { get; set; }

            public ReceiveStatus Status { get; set; }
        }

        public ContentPlaytimeUpdater AddPlaytime(ContentPlaytimeInfo contentPlaytime)
        {
            // Null entries are dropped without calling OnAddPlaytime.
            if (contentPlaytime == null)
            {
                return this;
            }

            var cpu = this;

            try
            {
                // The hook may return a different updater; if it throws, the original instance is
                // returned so chaining continues.
                cpu = OnAddPlaytime(contentPlaytime);
            }
            catch (Exception e)
            {
                Braribex.Vita.Core.Log.Logger.GetInstance(typeof(ContentPlaytimeUpdater)).Error(e.ToString(), "AddPlaytime");
            }

            return cpu;
        }

        protected abstract ContentPlaytimeUpdater OnAddPlaytime(ContentPlaytimeInfo contentPlaytime);

        public SendStatus SendPlaytime()
        {
            SendStatus status = SendStatus.Unknown;

            try
            {
                status = OnSendPlaytime();
            }
            catch (Exception e)
            {
                Braribex.Vita.Core.Log.Logger.GetInstance(typeof(ContentPlaytimeUpdater)).Error(e.ToString(), "SendPlaytime");
            }

            return status;
        }

        protected abstract SendStatus OnSendPlaytime();

        public ContentPlaytimeUpdater SetAccount(Braribex.Tellemex.Platform.Identity.Account account)
        {
            if (account == null)
            {
                return this;
            }

            var cpu = this;

            try
            {
                cpu = OnSetAccount(account);
            }
            catch (Exception e)
            {
                Braribex.Vita.Core.Log.Logger.GetInstance(typeof(ContentPlaytimeUpdater)).Error(e.ToString(), "SetAccount");
            }

            return cpu;
        }

        public ContentPlaytimeUpdater SetAccount(string accountId, string accountToken)
        {
            // Both id and token must be non-blank here, which is stricter than the Account
            // overload, which rejects only null.
            if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(accountToken))
            {
                return this;
            }

            var cpu = this;

            try
            {
                cpu = OnSetAccount(accountId, accountToken);
            }
            catch (Exception e)
            {
                Braribex.Vita.Core.Log.Logger.GetInstance(typeof(ContentPlaytimeUpdater)).Error(e.ToString(), "SetAccount");
            }

            return cpu;
        }

        protected abstract ContentPlaytimeUpdater OnSetAccount(Braribex.Tellemex.Platform.Identity.Account account);

        protected abstract ContentPlaytimeUpdater OnSetAccount(string accountId, string accountToken);

        public ReceiveResult ReceiveLastPlaytime(string appId)
        {
            // Synchronous counterpart of ReceiveLastPlaytimeAsync, with the same blank-id answer
            // and the same default result on failure.
            if (string.IsNullOrWhiteSpace(appId))
            {
                return new ReceiveResult
                {
                    Status = ReceiveStatus.InvalidApplicationId
                };
            }

            ReceiveResult result = new ReceiveResult();

            try
            {
                result = OnReceiveLastPlaytime(appId);
            }
            catch (Exception e)
            {
                Braribex.Vita.Core.Log.Logger.GetInstance(typeof(ContentPlaytimeUpdater)).Error(e.ToString(), "ReceiveLastPlaytime");
            }

            return result;
        }

        protected abstract ReceiveResult OnReceiveLastPlaytime(string appId);
    }
}
