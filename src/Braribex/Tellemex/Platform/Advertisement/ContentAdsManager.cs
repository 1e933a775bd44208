/*
 * Wraps abstract ad-reporting and account-binding hooks in public methods that reject blank input
 * before calling the hook. Any exception from a hook is logged instead of thrown. Subclasses
 * implement the On* methods, and callers use the public ones. Callers read the outcome from a
 * SendStatus or from the returned manager.
 */
using System;
using System.Threading.Tasks;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Vita.Core.Log;

namespace Braribex.Tellemex.Platform.Advertisement
{
  internal abstract class ContentAdsManager
  {
    /// <summary>
    /// Unknown is the first member and so the default value. The public send methods return it when
    /// the hook throws.
    /// </summary>
    public enum SendStatus
    {
      Unknown,
      Ok,
      InvalidData,
      InvalidUri,
      NetworkError,
      ServerError
    }

    /// <summary>
    /// Async and sync send hooks are separate, so a subclass must supply both even if one only
    /// wraps the other.
    /// </summary>
    protected abstract Task<SendStatus> OnSendChosenAdsAsync(string adsAppId, string runningAppId, string placementId);

    protected abstract SendStatus OnSendChosenAds(string adsAppId, string runningAppId, string placementId);

    protected abstract ContentAdsManager OnSetAccount(Account account);

    protected abstract ContentAdsManager OnSetAccount(string accountId, string accountToken);

    public async Task<SendStatus> SendChosenAdsAsync(string adsAppId, string runningAppId, string placementId)
    {
      if (string.IsNullOrWhiteSpace(adsAppId))
      {
        return SendStatus.InvalidData;
      }

      // Stays Unknown if the hook throws, so callers get a status rather than an exception. A
      // blank adsAppId such as " " returns InvalidData without reaching the hook. runningAppId and
      // placementId are passed on unchecked.
      var status = SendStatus.Unknown;
      try
      {
        status = await OnSendChosenAdsAsync(adsAppId, runningAppId, placementId).ConfigureAwait(false);
      }
      catch (Exception e)
      {
        Logger.GetInstance(typeof(ContentAdsManager)).Error(e.ToString());
      }
      return status;
    }

    public SendStatus SendChosenAds(string adsAppId, string runningAppId, string placementId)
    {
      if (string.IsNullOrWhiteSpace(adsAppId))
      {
        return SendStatus.InvalidData;
      }

      var status = SendStatus.Unknown;
      try
      {
        status = OnSendChosenAds(adsAppId, runningAppId, placementId);
      }
      catch (Exception e)
      {
        Logger.GetInstance(typeof(ContentAdsManager)).Error(e.ToString());
      }
      return status;
    }

    public ContentAdsManager SetAccount(Account account)
    {
      if (account == null)
      {
        return this;
      }

      // Starts as this, so a throwing OnSetAccount still leaves the caller with the current
      // manager. Whatever the hook returns, null included, is handed back as is.
      var instance = this;
      try
      {
        instance = OnSetAccount(account);
      }
      catch (Exception e)
      {
        Logger.GetInstance(typeof(ContentAdsManager)).Error(e.ToString());
      }
      return instance;
    }

    public ContentAdsManager SetAccount(string accountId, string accountToken)
    {
      // Both id and token must be non-blank; otherwise the hook is skipped and this is returned
      // unchanged.
      if (string.IsNullOrWhiteSpace(accountId)
          || string.IsNullOrWhiteSpace(accountToken))
      {
        return this;
      }

      var instance = this;
      try
      {
        instance = OnSetAccount(accountId, accountToken);
      }
      catch (Exception e)
      {
        Logger.GetInstance(typeof(ContentAdsManager)).Error(e.ToString());
      }
      return instance;
    }
  }
}
