/*
 * Keeps one listener factory for each pair of factory type and account, creates it by reflection,
 * and substitutes DefaultUserProfileListenerFactory whenever that fails. Callers reach a
 * DoGetInstance method through GetInstance, choosing an Account or an id-and-token pair as the key
 * source and either the registered default type or an explicit type argument. DoGetInstance reads
 * and writes a static dictionary under InstancesLock and builds new instances outside the lock.
 * The factory that comes back produces listeners through the subclass's OnGetUserProfileListener.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Braribex.Tellemex.Platform.Identity;
using Braribex.Tellemex.Platform.Util;
using Braribex.Vita.Core.Log;

namespace Braribex.Tellemex.Platform.Orbit {
	/// <summary>
	/// A concrete subclass is found only through a public (Account) or (string, string)
	/// constructor; without one, the default factory is used instead.
	/// </summary>
	internal abstract class UserProfileListenerFactory {
		protected Account AccountIdentity {
			get;
		}

		protected string AccountId {
			get;
		} = string.Empty;

		/// <summary>
		/// Only this base class can overwrite the token after construction, and it does so on each
		/// id-based lookup.
		/// </summary>
		protected string AccountToken {
			get;
			private set;
		} = string.Empty;

		/// <summary>
		/// Shared by all threads and never pruned here, so a cached factory lives as long as the
		/// process.
		/// </summary>
		private static Dictionary<string, UserProfileListenerFactory> Instances {
			get;
		} = new Dictionary<string, UserProfileListenerFactory>();

		private static readonly object InstancesLock = new object();

		private static Type _defaultType = typeof(DefaultUserProfileListenerFactory);

		protected UserProfileListenerFactory(string accountId, string accountToken) {
			if (!string.IsNullOrWhiteSpace(accountId)) {
				AccountId = accountId;
			}

			if (!string.IsNullOrWhiteSpace(accountToken)) {
				AccountToken = accountToken;
			}
		}

		/// <summary>
		/// A null account leaves AccountIdentity null, and AccountId and AccountToken keep their
		/// empty defaults.
		/// </summary>
		protected UserProfileListenerFactory(Account accountIdentity) {
			if (accountIdentity != null) {
				AccountIdentity = accountIdentity;
			}
		}

		/// <summary>
		/// This changes the type that the non-generic overloads use from now on; it does not
		/// rebuild or evict cached factories.
		/// </summary>
		public static void Register<T>() where T : UserProfileListenerFactory {
			_defaultType = typeof(T);
			Logger.GetInstance(typeof(UserProfileListenerFactory)).Info("Registered default " + typeof(UserProfileListenerFactory).Name + " type to " + _defaultType);
		}

		public static UserProfileListenerFactory GetInstance(Account account) {
			try {
				return DoGetInstance(_defaultType, account);
			} catch (Exception e) {
				Logger.GetInstance(typeof(UserProfileListenerFactory)).Fatal("Instance initialization error: " + e);
				Logger.GetInstance(typeof(UserProfileListenerFactory)).Info("Initializing " + typeof(DefaultUserProfileListenerFactory).FullName + "...");
			}

			return new DefaultUserProfileListenerFactory(account);
		}

		/// <summary>
		/// A null accountId makes DoGetInstance throw ArgumentException, so control lands here and
		/// the same arguments go to a fresh, uncached DefaultUserProfileListenerFactory.
		/// </summary>
		public static UserProfileListenerFactory GetInstance(string accountId, string accessToken) {
			try {
				return DoGetInstance(_defaultType, accountId, accessToken);
			} catch (Exception e) {
				Logger.GetInstance(typeof(UserProfileListenerFactory)).Fatal("Instance initialization error: " + e);
				Logger.GetInstance(typeof(UserProfileListenerFactory)).Info("Initializing " + typeof(DefaultUserProfileListenerFactory).FullName + "...");
			}

			return new DefaultUserProfileListenerFactory(accountId, accessToken);
		}

		public static UserProfileListenerFactory GetInstance<T>(Account account) where T : UserProfileListenerFactory {
			try {
				return DoGetInstance(typeof(T), account);
			} catch (Exception e) {
				Logger.GetInstance(typeof(UserProfileListenerFactory)).Fatal("Instance initialization error: " + e);
				Logger.GetInstance(typeof(UserProfileListenerFactory)).Info("Initializing " + typeof(DefaultUserProfileListenerFactory).FullName + "...");
			}

			return new DefaultUserProfileListenerFactory(account);
		}

		/// <summary>
		/// The type argument replaces the registered default for this call only; the fallback on
		/// error is still the default profile factory.
		/// </summary>
		public static UserProfileListenerFactory GetInstance<T>(string accountId, string accessToken) where T : UserProfileListenerFactory {
			try {
				return DoGetInstance(typeof(T), accountId, accessToken);
			} catch (Exception e) {
				Logger.GetInstance(typeof(UserProfileListenerFactory)).Fatal("Instance initialization error: " + e);
				Logger.GetInstance(typeof(UserProfileListenerFactory)).Info("Initializing " + typeof(DefaultUserProfileListenerFactory).FullName + "...");
			}

			return new DefaultUserProfileListenerFactory(accountId, accessToken);
		}

		private static UserProfileListenerFactory DoGetInstance(Type type, Account account) {
			if (account == null) {
				throw new ArgumentException("Invalid arguments to get " + typeof(UserProfileListenerFactory).Name + " instance");
			}

			// For type Foo.Bar and an account id of 7, this yields "Foo.Bar_account_7"; the same
			// account under another type gets a separate entry.
			string accountInstanceFactoryKey = type.FullName + "_account_" + account.GetId();
			UserProfileListenerFactory instanceFactory = null;
			lock (InstancesLock) {
				if (Instances.ContainsKey(accountInstanceFactoryKey)) {
					instanceFactory = Instances[accountInstanceFactoryKey];
				}
			}

			if (instanceFactory == null) {
				Logger.GetInstance(typeof(UserProfileListenerFactory)).Info("Initializing " + type.FullName + "_account_" + account.GetId().Mask() + "...");
				// Only public constructors match, and a constructor that throws raises
				// TargetInvocationException, which the calling GetInstance catches.
				ConstructorInfo constructor = type.GetConstructor(new[] { typeof(Account) });
				if (constructor != null) {
					instanceFactory = (UserProfileListenerFactory)constructor.Invoke(new object[] {
						account
					});
				}
			}

			// This is reached when the type has no public (Account) constructor.
			if (instanceFactory == null) {
				Logger.GetInstance(typeof(UserProfileListenerFactory)).Info("Initializing " + typeof(DefaultUserProfileListenerFactory).FullName + "...");
				instanceFactory = new DefaultUserProfileListenerFactory(account);
			}

			lock (InstancesLock) {
				if (!Instances.ContainsKey(accountInstanceFactoryKey)) {
					Instances.Add(accountInstanceFactoryKey, instanceFactory);
				}
			}

			return instanceFactory;
		}

		private static UserProfileListenerFactory DoGetInstance(Type type, string accountId, string accessToken) {
			if (type == null || accountId == null) {
				throw new ArgumentException("Invalid arguments to get " + typeof(UserProfileListenerFactory).Name + " instance");
			}

			// For type Foo.Bar and an id of "7", the key is "Foo.Bar_id_7"; an empty id is
			// accepted and gives "Foo.Bar_id_".
			string accountInstanceFactoryKey = type.FullName + "_id_" + accountId;
			UserProfileListenerFactory instanceFactory = null;
			lock (InstancesLock) {
				if (Instances.ContainsKey(accountInstanceFactoryKey)) {
					instanceFactory = Instances[accountInstanceFactoryKey];
				}
			}

			if (instanceFactory == null) {
				Logger.GetInstance(typeof(UserProfileListenerFactory)).Info("Initializing " + type.FullName + "_id_" + accountId.Mask() + "...");
				ConstructorInfo constructor = type.GetConstructor(new[] { typeof(string), typeof(string) });
				if (constructor != null) {
					instanceFactory = (UserProfileListenerFactory)constructor.Invoke(new object[] {
						accountId,
						accessToken
					});
				}
			}

			if (instanceFactory == null) {
				Logger.GetInstance(typeof(UserProfileListenerFactory)).Info("Initializing " + typeof(DefaultUserProfileListenerFactory).FullName + "...");
				instanceFactory = new DefaultUserProfileListenerFactory(accountId, accessToken);
			}

			// The new factory is stored only if no other caller stored one for this key after the
			// first lookup.
			lock (InstancesLock) {
				if (!Instances.ContainsKey(accountInstanceFactoryKey)) {
					Instances.Add(accountInstanceFactoryKey, instanceFactory);
				}
			}

			// Applies to cached instances as well, so the most recent token wins. Null or blank
			// tokens are skipped.
			if (!string.IsNullOrWhiteSpace(accessToken)) {
				instanceFactory.AccountToken = accessToken;
			}
			return instanceFactory;
		}

		/// <summary>
		/// Exceptions from the subclass are logged as errors and swallowed, and the method then
		/// returns null.
		/// </summary>
		public UserProfileListener GetUserProfileListener() {
			UserProfileListener userProfileListener = null;
			try {
				userProfileListener = OnGetUserProfileListener();
			} catch (Exception e) {
				Logger.GetInstance(typeof(UserProfileListenerFactory)).Error(e.ToString());
			}

			return userProfileListener;
		}

		/// <summary>
		/// This runs on every GetUserProfileListener call; the base class does not cache its
		/// result.
		/// </summary>
		protected abstract UserProfileListener OnGetUserProfileListener();
	}
}
