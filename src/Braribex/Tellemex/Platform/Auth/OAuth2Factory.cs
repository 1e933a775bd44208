/*
 * Keeps one OAuth2Factory per concrete type in a static dictionary and uses it to produce OAuth2
 * configs and clients. GetInstance resolves the registered or explicit type and builds it on first
 * use through a public parameterless constructor. It falls back to DefaultOAuth2Factory when no
 * such constructor exists or an exception occurs. GetClient calls GetConfig first, and both
 * wrappers turn exceptions from the subclass hooks into a logged null.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Braribex.Vita.Core.Log;

namespace Braribex.Tellemex.Platform.Auth
{
  internal abstract class OAuth2Factory
  {
    private static Dictionary<string, OAuth2Factory> Instances { get; } = new Dictionary<string, OAuth2Factory>();

    private static readonly object InstancesLock = new object();

    private static Type _defaultType = typeof(DefaultOAuth2Factory);

    public static void Register<T>() where T : OAuth2Factory
    {
      var type = typeof(T);
      // Registering the current type again returns early and skips the log line.
      if (_defaultType == type)
      {
        return;
      }

      _defaultType = type;
      Logger.GetInstance(typeof(OAuth2Factory)).Info("Registered oauth2 factory type to " + _defaultType);
    }

    public static OAuth2Factory GetInstance()
    {
      try
      {
        return DoGetInstance(_defaultType);
      }
      catch (Exception e)
      {
        // This fallback is built fresh on each failure and never cached.
        Logger.GetInstance(typeof(OAuth2Factory)).Fatal("Instance initialization error: " + e);
        Logger.GetInstance(typeof(OAuth2Factory)).Info("Initializing " + typeof(DefaultOAuth2Factory).FullName + "...");
        return new DefaultOAuth2Factory();
      }
    }

    public static OAuth2Factory GetInstance<T>() where T : OAuth2Factory
    {
      try
      {
        return DoGetInstance(typeof(T));
      }
      catch (Exception e)
      {
        Logger.GetInstance(typeof(OAuth2Factory)).Fatal("Instance initialization error: " + e);
        Logger.GetInstance(typeof(OAuth2Factory)).Info("Initializing " + typeof(DefaultOAuth2Factory).FullName + "...");
        return new DefaultOAuth2Factory();
      }
    }

    private static OAuth2Factory DoGetInstance(Type type)
    {
      if (type == null)
      {
        throw new ArgumentException("Invalid arguments to get oauth2 factory instance");
      }

      // The key holds only the type name, so each type has exactly one cached instance.
      var key = type.FullName + "_";
      OAuth2Factory instance = null;
      lock (InstancesLock)
      {
        if (Instances.ContainsKey(key))
        {
          instance = Instances[key];
        }
      }

      if (instance == null)
      {
        Logger.GetInstance(typeof(OAuth2Factory)).Info("Initializing " + key + "...");
        var constructor = type.GetConstructor(new Type[] {});
        if (constructor != null)
        {
          instance = (OAuth2Factory)constructor.Invoke(new object[] {});
        }
      }

      // A type without a public parameterless constructor gets the default cached under its own
      // key, so reflection is not retried for it.
      if (instance == null)
      {
        Logger.GetInstance(typeof(OAuth2Factory)).Info("Initializing " + typeof(DefaultOAuth2Factory).FullName + "...");
        instance = new DefaultOAuth2Factory();
      }

      // If a concurrent caller cached this key after the first lookup, ContainsKey keeps Add from
      // throwing and this caller returns its own uncached instance.
      lock (InstancesLock)
      {
        if (!Instances.ContainsKey(key))
        {
          Instances.Add(key, instance);
        }
      }

      return instance;
    }

    public OAuth2Client GetClient()
    {
      var config = GetConfig();
      // A null config, including one from an OnGetConfig that threw, returns null without calling
      // OnGetClient.
      if (config == null)
      {
        return null;
      }

      OAuth2Client client = null;
      try
      {
        client = OnGetClient(config);
      }
      catch (Exception e)
      {
        Logger.GetInstance(typeof(OAuth2Factory)).Error("Can not get oauth2 client: " + e);
      }
      return client;
    }

    public OAuth2Config GetConfig()
    {
      OAuth2Config config = null;
      try
      {
        config = OnGetConfig();
      }
      catch (Exception e)
      {
        Logger.GetInstance(typeof(OAuth2Factory)).Error("Can not get oauth2 config: " + e);
      }
      return config;
    }

    protected abstract OAuth2Client OnGetClient(OAuth2Config config);

    protected abstract OAuth2Config OnGetConfig();
  }
}
