/*
 * Hands out cached ContentAdsManagerFactory objects, one per concrete type and account, and from
 * them ContentAdsManager objects. Each public GetInstance overload picks either the type set by
 * Register or an explicit type argument, then calls DoGetInstance. DoGetInstance looks in a static
 * dictionary under a lock and builds a missing entry through the type's public constructor by
 * reflection. If no matching constructor exists, it uses DefaultContentAdsManagerFactory instead.
 * Any exception on that path is logged and answered with a fresh default factory that is not
 * cached, and subclasses supply the manager through OnGetContentAdsManager.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Tellemex.Platform.Util;
using Braribex.Vita.Core.Log;

namespace Braribex.Tellemex.Platform.Advertisement
{
  internal abstract class ContentAdsManagerFactory
  {
    /// <summary>
    /// Set only by the Account constructor; it stays null for factories built from an id and token,
    /// and also when a null account is passed.
    /// </summary>
    protected Account AccountIdentity { get; }

    protected string AccountId { get; } = string.Empty;

    /// <summary>
    /// DoGetInstance overwrites this on later calls for an already cached factory, so its value can
    /// change after construction.
    /// </summary>
    protected string AccountToken { get; private set; } = string.Empty;

    /// <summary>
    /// Null or blank arguments keep the empty-string defaults, so AccountId and AccountToken are
    /// never null here; AccountIdentity stays null on this path.
    /// </summary>
    protected ContentAdsManagerFactory(string accountId, string accountToken)
    {
      if (!string.IsNullOrWhiteSpace(accountId))
      {
        AccountId = accountId;
      }

      if (!string.IsNullOrWhiteSpace(accountToken))
      {
        AccountToken = accountToken;
      }
    }

    protected ContentAdsManagerFactory(Account accountIdentity)
    {
      if (accountIdentity != null)
      {
        AccountIdentity = accountIdentity;
      }
    }

    /// <summary>
    /// Affects only the non-generic GetInstance overloads, and the field is written without
    /// InstancesLock; factories already cached under other keys stay in place.
    /// </summary>
    public static void Register<T>() where T : ContentAdsManagerFactory
    {
      _defaultType = typeof(T);
      Logger.GetInstance(typeof(ContentAdsManagerFactory)).Info("Registered default " + typeof(ContentAdsManagerFactory).Name + " type to " + _defaultType);
    }

    public static ContentAdsManagerFactory GetInstance(Account account)
    {
      try
      {
        return DoGetInstance(_defaultType, account);
      }
      catch (Exception e)
      {
        // A null account or a constructor that throws lands here, and the default built below is
        // new on every call and never added to Instances.
        Logger.GetInstance(typeof(ContentAdsManagerFactory)).Fatal("Instance initialization error: " + e);
        Logger.GetInstance(typeof(ContentAdsManagerFactory)).Info("Initializing " + typeof(DefaultContentAdsManagerFactory).FullName + "...");
        return new DefaultContentAdsManagerFactory(account);
      }
    }

    public static ContentAdsManagerFactory GetInstance(string accountId, string accessToken)
    {
      try
      {
        return DoGetInstance(_defaultType, accountId, accessToken);
      }
      catch (Exception e)
      {
        Logger.GetInstance(typeof(ContentAdsManagerFactory)).Fatal("Instance initialization error: " + e);
        Logger.GetInstance(typeof(ContentAdsManagerFactory)).Info("Initializing " + typeof(DefaultContentAdsManagerFactory).FullName + "...");
        return new DefaultContentAdsManagerFactory(accountId, accessToken);
      }
    }

    public static ContentAdsManagerFactory GetInstance<T>(Account account) where T : ContentAdsManagerFactory
    {
      try
      {
        return DoGetInstance(typeof(T), account);
      }
      catch (Exception e)
      {
        Logger.GetInstance(typeof(ContentAdsManagerFactory)).Fatal("Instance initialization error: " + e);
        Logger.GetInstance(typeof(ContentAdsManagerFactory)).Info("Initializing " + typeof(DefaultContentAdsManagerFactory).FullName + "...");
        return new DefaultContentAdsManagerFactory(account);
      }
    }

    public static ContentAdsManagerFactory GetInstance<T>(string accountId, string accessToken) where T : ContentAdsManagerFactory
    {
      try
      {
        return DoGetInstance(typeof(T), accountId, accessToken);
      }
      catch (Exception e)
      {
        Logger.GetInstance(typeof(ContentAdsManagerFactory)).Fatal("Instance initialization error: " + e);
        Logger.GetInstance(typeof(ContentAdsManagerFactory)).Info("Initializing " + typeof(DefaultContentAdsManagerFactory).FullName + "...");
        return new DefaultContentAdsManagerFactory(accountId, accessToken);
      }
    }

    private static ContentAdsManagerFactory DoGetInstance(Type type, Account account)
    {
      if (account == null)
      {
        throw new ArgumentException("Invalid arguments to get " + typeof(ContentAdsManagerFactory).Name + " instance");
      }

      // Key is the type name plus the id, e.g. "Ns.MyFactory_account_" followed by the id.
      var key = type.FullName + "_account_" + account.GetId();
      ContentAdsManagerFactory instance = null;
      lock (InstancesLock)
      {
        if (Instances.ContainsKey(key))
        {
          instance = Instances[key];
        }
      }

      if (instance == null)
      {
        Logger.GetInstance(typeof(ContentAdsManagerFactory)).Info("Initializing " + type.FullName + "_account_" + account.GetId().Mask() + "...");
        // GetConstructor with a type array finds only a public instance constructor taking exactly
        // Account; the abstract base type's constructors are protected, so with no Register call
        // the default below is used.
        var constructor = type.GetConstructor(new[]
        {
          typeof(Account)
        });
        if (constructor != null)
        {
          instance = (ContentAdsManagerFactory)constructor.Invoke(new object[]
          {
            account
          });
        }
      }

      // The default is cached under the requested type's key, so later calls for that type and
      // account return it without trying reflection again.
      if (instance == null)
      {
        Logger.GetInstance(typeof(ContentAdsManagerFactory)).Info("Initializing " + typeof(DefaultContentAdsManagerFactory).FullName + "...");
        instance = new DefaultContentAdsManagerFactory(account);
      }

      // Construction runs outside the lock; if another caller cached the same key meanwhile,
      // ContainsKey prevents a duplicate-key exception and this caller returns its own instance
      // uncached.
      lock (InstancesLock)
      {
        if (!Instances.ContainsKey(key))
        {
          Instances.Add(key, instance);
        }
      }

      return instance;
    }

    private static ContentAdsManagerFactory DoGetInstance(Type type, string accountId, string accessToken)
    {
      // Only a null id is rejected; an empty or blank id still forms a key such as
      // "Ns.MyFactory_id_".
      if (type == null
          || accountId == null)
      {
        throw new ArgumentException("Invalid arguments to get " + typeof(ContentAdsManagerFactory).Name + " instance");
      }

      // The token is not part of the key, so calls with the same type and id but different tokens
      // share one factory.
      var key = type.FullName + "_id_" + accountId;
      ContentAdsManagerFactory instance = null;
      lock (InstancesLock)
      {
        if (Instances.ContainsKey(key))
        {
          instance = Instances[key];
        }
      }

      if (instance == null)
      {
        Logger.GetInstance(typeof(ContentAdsManagerFactory)).Info("Initializing " + type.FullName + "_id_" + accountId.Mask() + "...");
        var constructor = type.GetConstructor(new[]
        {
          typeof(string),
          typeof(string)
        });
        if (constructor != null)
        {
          instance = (ContentAdsManagerFactory)constructor.Invoke(new object[]
          {
            accountId,
            accessToken
          });
        }
      }

      if (instance == null)
      {
        Logger.GetInstance(typeof(ContentAdsManagerFactory)).Info("Initializing " + typeof(DefaultContentAdsManagerFactory).FullName + "...");
        instance = new DefaultContentAdsManagerFactory(accountId, accessToken);
      }

      lock (InstancesLock)
      {
        if (!Instances.ContainsKey(key))
        {
          Instances.Add(key, instance);
        }
      }

      // Runs on cache hits too, so the shared instance carries the token of the latest call,
      // unless it is null or blank.
      if (!string.IsNullOrWhiteSpace(accessToken))
      {
        instance.AccountToken = accessToken;
      }
      return instance;
    }

    protected abstract ContentAdsManager OnGetContentAdsManager();

    /// <summary>
    /// Shared by all subclasses; keys begin with the full type name, so different types with the
    /// same id never collide, and every access goes through InstancesLock.
    /// </summary>
    private static Dictionary<string, ContentAdsManagerFactory> Instances { get; } = new Dictionary<string, ContentAdsManagerFactory>();

    private static readonly object InstancesLock = new object();

    private static Type _defaultType = typeof(ContentAdsManagerFactory);

    /// <summary>
    /// Returns null after logging when OnGetContentAdsManager throws, so callers must check the
    /// result.
    /// </summary>
    public ContentAdsManager GetContentAdsManager()
    {
      ContentAdsManager manager = null;
      try
      {
        manager = OnGetContentAdsManager();
      }
      catch (Exception e)
      {
        Logger.GetInstance(typeof(ContentAdsManagerFactory)).Error(e.ToString());
      }
      return manager;
    }
  }
}
