/*
 * Defines the contract for reporting content playtime and heartbeats, offering a synchronous and
 * an asynchronous form of most operations. Each public method first rejects null or blank input
 * with an InvalidData status, or returns this for the chaining methods. Otherwise it calls the
 * matching protected abstract On* method inside a try block, logs any exception and returns a
 * default result instead of throwing. That default carries Unknown, the first member of each
 * status enum. The nested types carry heartbeat and playtime data and the results these methods
 * return.
 */
using System;
using System.Threading.Tasks;
using Braribex.Vita.Core.Log;
using Braribex.Tellemex.Platform.Identity;

namespace Braribex.Tellemex.Platform.Store
{
    internal abstract class ContentPlaytimeUpdaterV2
    {
        /// <summary>
        /// The await sits inside the try, so both a synchronous throw from OnCheckHeartBeatAsync
        /// and a faulted task are logged here. The caller then gets Status Unknown with
        /// TimeToLiveInMilli 0. A null argument completes the task at once with InvalidData and
        /// never calls the implementation.
        /// </summary>
        public async Task<CheckHeartBeatResult> CheckHeartBeatAsync(ContentHeartBeatInfo contentHeartBeat)
        {
            if (contentHeartBeat == null)
            {
                return new CheckHeartBeatResult { Status = ReceiveStatus.InvalidData };
            }

            var result = new CheckHeartBeatResult();

            try
            {
                // ConfigureAwait(false) lets the rest of the method resume without the caller's
                // synchronization context; only the assignment and return follow.
                result = await OnCheckHeartBeatAsync(contentHeartBeat).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentPlaytimeUpdaterV2)).Error(e.ToString(), "CheckHeartBeatAsync");
            }

            return result;
        }

        public async Task<SendKeepHeartBeatResult> SendKeepHeartBeatAsync(ContentHeartBeatInfo contentHeartBeat)
        {
            if (contentHeartBeat == null)
            {
                return new SendKeepHeartBeatResult { Status = SendStatus.InvalidData };
            }

            var result = new SendKeepHeartBeatResult();

            try
            {
                result = await OnSendKeepHeartBeatAsync(contentHeartBeat).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentPlaytimeUpdaterV2)).Error(e.ToString(),
                    "SendKeepHeartBeatAsync");
            }

            return result;
        }

        /// <summary>
        /// Reports only a SendStatus, unlike SendKeepHeartBeatAsync, whose result also carries a
        /// time-to-live.
        /// </summary>
        public async Task<SendStatus> SendStopHeartBeatAsync(ContentHeartBeatInfo contentHeartBeat)
        {
            if (contentHeartBeat == null)
            {
                return SendStatus.InvalidData;
            }

            var result = SendStatus.Unknown;

            try
            {
                result = await OnSendStopHeartBeatAsync(contentHeartBeat).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentPlaytimeUpdaterV2)).Error(e.ToString(),
                    "SendStopHeartBeatAsync");
            }

            return result;
        }

        /// <summary>
        /// There is no argument to validate, so every call reaches OnSendPlaytimeAsync; Unknown is
        /// returned when the implementation throws.
        /// </summary>
        public async Task<SendStatus> SendPlaytimeAsync()
        {
            var result = SendStatus.Unknown;

            try
            {
                result = await OnSendPlaytimeAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentPlaytimeUpdaterV2)).Error(e.ToString(), "SendPlaytimeAsync");
            }

            return result;
        }

        /// <summary>
        /// Whitespace-only app ids count as InvalidData, not only null or empty ones.
        /// </summary>
        public async Task<ReceiveResult> ReceiveLastPlaytimeAsync(string appId)
        {
            if (string.IsNullOrWhiteSpace(appId))
            {
                return new ReceiveResult { Status = ReceiveStatus.InvalidData };
            }

            var result = new ReceiveResult();

            try
            {
                result = await OnReceiveLastPlaytimeAsync(appId).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentPlaytimeUpdaterV2)).Error(e.ToString(), "ReceiveLastPlaytimeAsync");
            }

            return result;
        }

        /// <summary>
        /// Chainable. A null entry or an exception returns this unchanged, while a normal call
        /// returns whatever OnAddPlaytime hands back, which need not be this.
        /// </summary>
        public ContentPlaytimeUpdaterV2 AddPlaytime(ContentPlaytimeInfo contentPlaytime)
        {
            if (contentPlaytime == null)
            {
                return this;
            }

            var result = this;

            try
            {
                result = OnAddPlaytime(contentPlaytime);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentPlaytimeUpdaterV2)).Error(e.ToString(), "AddPlaytime");
            }

            return result;
        }

        /// <summary>
        /// Synchronous counterpart of CheckHeartBeatAsync, with the same null check and failure
        /// defaults.
        /// </summary>
        public CheckHeartBeatResult CheckHeartBeat(ContentHeartBeatInfo contentHeartBeat)
        {
            if (contentHeartBeat == null)
            {
                return new CheckHeartBeatResult { Status = ReceiveStatus.InvalidData };
            }

            var result = new CheckHeartBeatResult();

            try
            {
                result = OnCheckHeartBeat(contentHeartBeat);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentPlaytimeUpdaterV2)).Error(e.ToString(), "CheckHeartBeat");
            }

            return result;
        }

        public SendKeepHeartBeatResult SendKeepHeartBeat(ContentHeartBeatInfo contentHeartBeat)
        {
            if (contentHeartBeat == null)
            {
                return new SendKeepHeartBeatResult { Status = SendStatus.InvalidData };
            }

            var result = new SendKeepHeartBeatResult();

            try
            {
                result = OnSendKeepHeartBeat(contentHeartBeat);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentPlaytimeUpdaterV2)).Error(e.ToString(), "SendKeepHeartBeat");
            }

            return result;
        }

        /// <summary>
        /// Like SendPlaytimeAsync, this has no input check and returns Unknown when OnSendPlaytime
        /// throws.
        /// </summary>
        public SendStatus SendPlaytime()
        {
            var result = SendStatus.Unknown;

            try
            {
                result = OnSendPlaytime();
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentPlaytimeUpdaterV2)).Error(e.ToString(), "SendPlaytime");
            }

            return result;
        }

        public SendStatus SendStopHeartBeat(ContentHeartBeatInfo contentHeartBeat)
        {
            if (contentHeartBeat == null)
            {
                return SendStatus.InvalidData;
            }

            var result = SendStatus.Unknown;

            try
            {
                result = OnSendStopHeartBeat(contentHeartBeat);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentPlaytimeUpdaterV2)).Error(e.ToString(), "SendStopHeartBeat");
            }

            return result;
        }

        public ContentPlaytimeUpdaterV2 SetAccount(Account account)
        {
            if (account == null)
            {
                return this;
            }

            var result = this;

            try
            {
                result = OnSetAccount(account);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentPlaytimeUpdaterV2)).Error(e.ToString(), "SetAccount");
            }

            return result;
        }

        /// <summary>
        /// Both id and token must be non-blank; if either is missing the call does nothing and
        /// returns this, unlike the factory constructor, which accepts each value separately.
        /// </summary>
        public ContentPlaytimeUpdaterV2 SetAccount(string accountId, string accountToken)
        {
            if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(accountToken))
            {
                return this;
            }

            var result = this;

            try
            {
                result = OnSetAccount(accountId, accountToken);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentPlaytimeUpdaterV2)).Error(e.ToString(), "SetAccount");
            }

            return result;
        }

        public ReceiveResult ReceiveLastPlaytime(string appId)
        {
            if (string.IsNullOrWhiteSpace(appId))
            {
                return new ReceiveResult { Status = ReceiveStatus.InvalidData };
            }

            var result = new ReceiveResult();

            try
            {
                result = OnReceiveLastPlaytime(appId);
            }
            catch (Exception e)
            {
                Logger.GetInstance(typeof(ContentPlaytimeUpdaterV2)).Error(e.ToString(), "ReceiveLastPlaytime");
            }

            return result;
        }

        /// <summary>
        /// Implementations receive only input that passed the wrapper checks: non-null info objects
        /// and non-blank app ids or account values. Whatever they throw is logged by the wrapper
        /// and turned into its default result.
        /// </summary>
        protected abstract Task<CheckHeartBeatResult>
            OnCheckHeartBeatAsync(ContentHeartBeatInfo contentHeartBeat);

        protected abstract Task<SendKeepHeartBeatResult>
            OnSendKeepHeartBeatAsync(ContentHeartBeatInfo contentHeartBeat);

        protected abstract Task<SendStatus> OnSendPlaytimeAsync();

        protected abstract Task<SendStatus> OnSendStopHeartBeatAsync(ContentHeartBeatInfo contentHeartBeat);

        protected abstract Task<ReceiveResult> OnReceiveLastPlaytimeAsync(string appId);

        /// <summary>
        /// Its return value becomes the result of AddPlaytime, so an implementation may return this
        /// for chaining or hand back another instance.
        /// </summary>
        protected abstract ContentPlaytimeUpdaterV2 OnAddPlaytime(ContentPlaytimeInfo contentPlaytime);

        protected abstract CheckHeartBeatResult OnCheckHeartBeat(ContentHeartBeatInfo contentHeartBeat);

        protected abstract SendKeepHeartBeatResult OnSendKeepHeartBeat(ContentHeartBeatInfo contentHeartBeat);

        protected abstract SendStatus OnSendPlaytime();

        protected abstract SendStatus OnSendStopHeartBeat(ContentHeartBeatInfo contentHeartBeat);

        /// <summary>
        /// Like OnAddPlaytime, the returned instance is what SetAccount gives its caller.
        /// </summary>
        protected abstract ContentPlaytimeUpdaterV2 OnSetAccount(Account account);

        protected abstract ContentPlaytimeUpdaterV2 OnSetAccount(string accountId, string accountToken);

        protected abstract ReceiveResult OnReceiveLastPlaytime(string appId);

        /// <summary>
        /// Status uses ReceiveStatus, whereas SendKeepHeartBeatResult uses SendStatus. When the
        /// wrapper falls back, TimeToLiveInMilli stays 0.
        /// </summary>
        public class CheckHeartBeatResult
        {
            public ReceiveStatus Status { get; set; }

            public int TimeToLiveInMilli { get; set; }
        }

        /// <summary>
        /// The wrappers check only that this object is not null; AppId and ProcessName reach the
        /// implementation unchecked.
        /// </summary>
        public class ContentHeartBeatInfo
        {
            public string AppId { get; set; }

            public string ProcessName { get; set; }
        }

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

        /// <summary>
        /// When the app id is blank or the implementation throws, only Status is meaningful; AppId,
        /// MachineId and both times stay null or 0.
        /// </summary>
        public class ReceiveResult
        {
            public string AppId { get; set; }

            public long EndTime { get; set; }

            public string MachineId { get; set; }

            public long StartTime { get; set; }

            public ReceiveStatus Status { get; set; }
        }

        /// <summary>
        /// Unknown is value 0, so any result created with new reports Unknown until an
        /// implementation sets Status.
        /// </summary>
        public enum ReceiveStatus
        {
            Unknown,
            Ok,
            InvalidData,
            InvalidUri,
            NetworkError,
            ServerError,
            ServerNotAvailable
        }

        public class SendKeepHeartBeatResult
        {
            public SendStatus Status { get; set; }

            public int TimeToLiveInMilli { get; set; }
        }

        /// <summary>
        /// Shares the URI, network and server members of ReceiveStatus and adds InvalidSession and
        /// InvalidRequest. Unknown is again 0 and is what the send wrappers return when the
        /// implementation throws.
        /// </summary>
        public enum SendStatus
        {
            Unknown,
            Ok,
            InvalidData,
            InvalidSession,
            InvalidRequest,
            InvalidUri,
            NetworkError,
            ServerError,
            ServerNotAvailable
        }
    }
}
