/*
 * Hands out one cached listener factory per factory type and account, building it by reflection
 * and falling back to DefaultUserDlcListenerFactory when the chosen type cannot be built. The
 * GetInstance overloads pick a type (the registered default or the type argument) and pass it to
 * one of two DoGetInstance methods, keyed either by an Account or by an id string. Both methods
 * share a static dictionary guarded by InstancesLock. Callers then ask the returned factory for a
 * listener, which a subclass creates in OnGetUserDlcListener.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Tellemex.Platform.Util;
using Braribex.Vita.Core.Log;

namespace Braribex.Tellemex.Platform.Orbit {
	/// <summary>
	/// Subclasses need public constructors taking (Account) or (string, string), because
	/// DoGetInstance looks up only those signatures by reflection.
	/// </summary>
	internal abstract class UserDlcListenerFactory {
		protected Account AccountIdentity {
			get;
		}

		protected string AccountId {
			get;
		} = string.Empty;

		/// <summary>
		/// The private setter lets DoGetInstance refresh the token on a cached instance, while
		/// subclasses can only read it.
		/// </summary>
		protected string AccountToken {
			get;
			private set;
		} = string.Empty;

		/// <summary>
		/// Each key combines the type's full name and an account id, so one account can hold one
		/// factory of each type; nothing here ever removes an entry.
		/// </summary>
		private static Dictionary<string, UserDlcListenerFactory> Instances {
			get;
		} = new Dictionary<string, UserDlcListenerFactory>();

		private static readonly object InstancesLock = new object();

		private static Type _defaultType = typeof(DefaultUserDlcListenerFactory);

		/// <summary>
		/// Null or blank arguments keep the empty-string defaults, and AccountIdentity stays null
		/// on this path.
		/// </summary>
		protected UserDlcListenerFactory(string accountId, string accountToken) {
			if (!string.IsNullOrWhiteSpace(accountId)) {
				AccountId = accountId;
			}

			if (!string.IsNullOrWhiteSpace(accountToken)) {
				AccountToken = accountToken;
			}
		}

		protected UserDlcListenerFactory(Account accountIdentity) {
			if (accountIdentity != null) {
				AccountIdentity = accountIdentity;
			}
		}

		/// <summary>
		/// This affects only later non-generic GetInstance calls; factories cached under the
		/// earlier type keep their keys and stay in the dictionary.
		/// </summary>
		public static void Register<T>() where T : UserDlcListenerFactory {
			_defaultType = typeof(T);
			Logger.GetInstance(typeof(UserDlcListenerFactory)).Info("Registered default " + typeof(UserDlcListenerFactory).Name + " type to " + _defaultType);
		}

		/// <summary>
		/// Any failure, such as a null account or a throwing constructor, is logged and answered
		/// with a new DefaultUserDlcListenerFactory that is not cached, so each failing call builds
		/// another one.
		/// </summary>
		public static UserDlcListenerFactory GetInstance(Account account) {
			try {
				return DoGetInstance(_defaultType, account);
			} catch (Exception e) {
				Logger.GetInstance(typeof(UserDlcListenerFactory)).Fatal("Instance initialization error: " + e);
				Logger.GetInstance(typeof(UserDlcListenerFactory)).Info("Initializing " + typeof(DefaultUserDlcListenerFactory).FullName + "...");
			}

			return new DefaultUserDlcListenerFactory(account);
		}

		public static UserDlcListenerFactory GetInstance(string accountId, string accessToken) {
			try {
				return DoGetInstance(_defaultType, accountId, accessToken);
			} catch (Exception e) {
				Logger.GetInstance(typeof(UserDlcListenerFactory)).Fatal("Instance initialization error: " + e);
				Logger.GetInstance(typeof(UserDlcListenerFactory)).Info("Initializing " + typeof(DefaultUserDlcListenerFactory).FullName + "...");
			}

			return new DefaultUserDlcListenerFactory(accountId, accessToken);
		}

		public static UserDlcListenerFactory GetInstance<T>(Account account) where T : UserDlcListenerFactory {
			try {
				return DoGetInstance(typeof(T), account);
			} catch (Exception e) {
				Logger.GetInstance(typeof(UserDlcListenerFactory)).Fatal("Instance initialization error: " + e);
				Logger.GetInstance(typeof(UserDlcListenerFactory)).Info("Initializing " + typeof(DefaultUserDlcListenerFactory).FullName + "...");
			}

			return new DefaultUserDlcListenerFactory(account);
		}

		public static UserDlcListenerFactory GetInstance<T>(string accountId, string accessToken) where T : UserDlcListenerFactory {
			try {
				return DoGetInstance(typeof(T), accountId, accessToken);
			} catch (Exception e) {
				Logger.GetInstance(typeof(UserDlcListenerFactory)).Fatal("Instance initialization error: " + e);
				Logger.GetInstance(typeof(UserDlcListenerFactory)).Info("Initializing " + typeof(DefaultUserDlcListenerFactory).FullName + "...");
			}

			return new DefaultUserDlcListenerFactory(accountId, accessToken);
		}

		private static UserDlcListenerFactory DoGetInstance(Type type, Account account) {
			if (account == null) {
				throw new ArgumentException("Invalid arguments to get " + typeof(UserDlcListenerFactory).Name + " instance");
			}

			// For type Foo.Bar and an id of 42, the key is "Foo.Bar_account_42"; the string
			// overload uses "_id_" instead.
			string accountInstanceFactoryKey = type.FullName + "_account_" + account.GetId();
			UserDlcListenerFactory instanceFactory = null;
			lock (InstancesLock) {
				if (Instances.ContainsKey(accountInstanceFactoryKey)) {
					instanceFactory = Instances[accountInstanceFactoryKey];
				}
			}

			if (instanceFactory == null) {
				Logger.GetInstance(typeof(UserDlcListenerFactory)).Info("Initializing " + type.FullName + "_account_" + account.GetId().Mask() + "...");
				// GetConstructor with a type array finds only public constructors, so a subclass
				// with only a protected (Account) constructor gets null here and ends up with the
				// default factory.
				ConstructorInfo constructor = type.GetConstructor(new[] { typeof(Account) });
				if (constructor != null) {
					instanceFactory = (UserDlcListenerFactory)constructor.Invoke(new object[] {
						account
					});
				}
			}

			if (instanceFactory == null) {
				Logger.GetInstance(typeof(UserDlcListenerFactory)).Info("Initializing " + typeof(DefaultUserDlcListenerFactory).FullName + "...");
				instanceFactory = new DefaultUserDlcListenerFactory(account);
			}

			// Two threads can both miss the cache and build a factory. The first to add wins, and
			// the other drops its own object and returns the stored one, so all callers for a key
			// share one instance.
			lock (InstancesLock) {
				if (!Instances.ContainsKey(accountInstanceFactoryKey)) {
					Instances.Add(accountInstanceFactoryKey, instanceFactory);
				} else {
					instanceFactory = Instances[accountInstanceFactoryKey];
				}
			}

			return instanceFactory;
		}

		private static UserDlcListenerFactory DoGetInstance(Type type, string accountId, string accessToken) {
			// Unlike the Account overload, this one also rejects a null type; a null token is
			// allowed and is passed to the constructor.
			if (type == null || accountId == null) {
				throw new ArgumentException("Invalid arguments to get " + typeof(UserDlcListenerFactory).Name + " instance");
			}

			string accountInstanceFactoryKey = type.FullName + "_id_" + accountId;
			UserDlcListenerFactory instanceFactory = null;
			lock (InstancesLock) {
				if (Instances.ContainsKey(accountInstanceFactoryKey)) {
					instanceFactory = Instances[accountInstanceFactoryKey];
				}
			}

			if (instanceFactory == null) {
				Logger.GetInstance(typeof(UserDlcListenerFactory)).Info("Initializing " + type.FullName + "_id_" + accountId.Mask() + "...");
				ConstructorInfo constructor = type.GetConstructor(new[] { typeof(string), typeof(string) });
				if (constructor != null) {
					instanceFactory = (UserDlcListenerFactory)constructor.Invoke(new object[] {
						accountId,
						accessToken
					});
				}
			}

			if (instanceFactory == null) {
				Logger.GetInstance(typeof(UserDlcListenerFactory)).Info("Initializing " + typeof(DefaultUserDlcListenerFactory).FullName + "...");
				instanceFactory = new DefaultUserDlcListenerFactory(accountId, accessToken);
			}

			lock (InstancesLock) {
				if (!Instances.ContainsKey(accountInstanceFactoryKey)) {
					Instances.Add(accountInstanceFactoryKey, instanceFactory);
				} else {
					instanceFactory = Instances[accountInstanceFactoryKey];
				}
			}

			// This runs for cached instances too, so the latest token replaces the stored one. It
			// skips null or blank values, like the constructor.
			if (!string.IsNullOrWhiteSpace(accessToken)) {
				instanceFactory.AccountToken = accessToken;
			}
			return instanceFactory;
		}

		/// <summary>
		/// If the subclass throws, this logs the exception as an error and returns null, so callers
		/// must check the result.
		/// </summary>
		public UserDlcListener GetUserDlcListener() {
			UserDlcListener userDlcListener = null;
			try {
				userDlcListener = OnGetUserDlcListener();
			} catch (Exception e) {
				Logger.GetInstance(typeof(UserDlcListenerFactory)).Error(e.ToString());
			}

			return userDlcListener;
		}

		protected abstract UserDlcListener OnGetUserDlcListener();
	}
}
