/*
 * Keeps the account signed in for this process in one shared AccountHelper. Account data comes
 * from one of two places. The first is an interactive sign-in through the identity AccountManager,
 * whose callback is turned into a blocking call with an AutoResetEvent. The second is an encrypted
 * JSON file stored for each Windows user under CommonApplicationData. Both paths write into the
 * same AccountInfo object held in m_currentAccountInfo. IsSignedIn and GetAccountInfo report it
 * only once its Status is OK.
 */
using Braribex.Identity;
using Braribex.Tellemex.Globalization.Properties;
using log4net;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Management;
using System.Threading;
using ObveRio.Utility;
using Braribex.Vita.Core.Runtime;

namespace ObveRio.Helper
{
    public class AccountHelper
    {
        /// <summary>
        /// Holds the decrypted JSON from the local account file; Newtonsoft maps JSON properties
        /// onto these public fields by name.
        /// </summary>
        public class CurrentUserInfo
        {
            public string BRARIBEXAccountId;
            public string BRARIBEXAuthToken;
            public string BRARIBEXFirstName;
            public string BRARIBEXDisplayName;
            public string PublicName;

            /// <summary>
            /// Returns the first of PublicName, BRARIBEXDisplayName and BRARIBEXFirstName that has
            /// non-whitespace text, else the localized default user name. For example, a PublicName
            /// of "  " is skipped and a non-empty display name is returned.
            /// </summary>
            public string FindUsableName()
            {
                if (!string.IsNullOrWhiteSpace(PublicName))
                {
                    return PublicName;
                }
                if (!string.IsNullOrWhiteSpace(BRARIBEXDisplayName))
                {
                    return BRARIBEXDisplayName;
                }
                if (!string.IsNullOrWhiteSpace(BRARIBEXFirstName))
                {
                    return BRARIBEXFirstName;
                }
                return Resources.tellemex_user;
            }
        }

        /// <summary>
        /// One mutable record is shared by SignIn and GetAccountInfoFromLocalStorage, so callers
        /// that keep a reference see later updates.
        /// </summary>
        public class AccountInfo
        {
            public string Id { get; set; }
            public string AuthToken { get; set; }
            public string DisplayName { get; set; }
            public StatusCode Status { get; set; }

            public override string ToString()
            {
                return "Id: " + Id + "\nAuthToken: " + AuthToken + "\nDisplayName: " + DisplayName;
            }
        }

        /// <summary>
        /// ERROR has value 0, the default, so a new AccountInfo counts as not signed in until
        /// SignIn or the local file sets OK.
        /// </summary>
        public enum StatusCode
        {
            ERROR,
            OK
        }

        private Braribex.Identity.AccountManager m_accountManager = null;

        /// <summary>
        /// Created on first need by SignIn or GetAccountInfoFromLocalStorage and then reused; it is
        /// only assigned while null.
        /// </summary>
        private AccountInfo m_currentAccountInfo = null;

        private static ILog s_log = LogManager.GetLogger(typeof(AccountHelper));
        /// <summary>
        /// The account type and token type are passed straight to addAccount; the client id and
        /// scopes go into the request bundle.
        /// </summary>
        private static readonly string s_accountType = "com.braribex.account";
        private static readonly string s_authTokenType = "default";
        private static readonly string s_clientId = "YOUR_CLIENT_ID";
        private static readonly string[] s_appScopes = new[] { "birthday", "email" };

        private static AccountHelper s_accountHelper = null;

        /// <summary>
        /// Resolved once when the type is initialized. Its MD5 hash names the local account file,
        /// and the value itself is the key given to the decrypting stream.
        /// </summary>
        private static readonly string s_windowsUser = UserManager.GetFirstActiveUser();

        /// <summary>
        /// Starts unsignaled; SignIn waits on it and either callback sets it. Because it is
        /// auto-reset, it returns to unsignaled after releasing one wait, so each SignIn waits for
        /// its own callback.
        /// </summary>
        private AutoResetEvent m_stopWaitHandle = new AutoResetEvent(false);

        private AccountHelper()
        {
            m_accountManager = new AccountManagerImpl();
        }

        /// <summary>
        /// Creates the shared instance on the first call; later calls return the same object.
        /// </summary>
        public static AccountHelper GetInstance()
        {
            if (s_accountHelper == null)
            {
                s_accountHelper = new AccountHelper();
            }
            return s_accountHelper;
        }

        public bool IsSignedIn()
        {
            if (m_currentAccountInfo != null
                && m_currentAccountInfo.Status == StatusCode.OK)
            {
                return true;
            }
            return false;
        }

        public AccountInfo GetAccountInfo()
        {
            if (IsSignedIn())
            {
                return m_currentAccountInfo;
            }
            return null;
        }

        /// <summary>
        /// Blocks the calling thread until SignInAsync reports success or failure, then returns the
        /// shared AccountInfo. If the callback runs before WaitOne, the event is already set and
        /// WaitOne returns at once. There is no timeout.
        /// </summary>
        public AccountInfo SignIn()
        {
            s_log.Debug("[SignIn] Started");

            if (m_currentAccountInfo == null)
            {
                m_currentAccountInfo = new AccountInfo();
            }
            SignInAsync(new Action<AccountInfo>((info) =>
            {
                s_log.Debug("[SignIn] Id: " + info.Id + " DisplayName: " + info.DisplayName);
                // Copies into the existing object instead of replacing it, so references obtained
                // earlier show the new account.
                m_currentAccountInfo.Id = info.Id;
                m_currentAccountInfo.AuthToken = info.AuthToken;
                m_currentAccountInfo.DisplayName = info.DisplayName;
                m_currentAccountInfo.Status = StatusCode.OK;
                m_stopWaitHandle.Set();
            }),
            new Action<int>((errorCode) =>
            {
                s_log.Debug("[SignIn] Error: " + errorCode);
                // Only Status changes on failure. The id and token from an earlier sign-in remain,
                // but GetAccountInfo returns null because Status is ERROR.
                m_currentAccountInfo.Status = StatusCode.ERROR;
                m_stopWaitHandle.Set();
            }));

            m_stopWaitHandle.WaitOne();
            return m_currentAccountInfo;
        }

        /// <summary>
        /// Restores the account from the encrypted per-user file without prompting. On success it
        /// returns the shared AccountInfo with Status OK. It returns null when the file is missing,
        /// when its content lacks an account id or token, or when any exception occurs; exceptions
        /// are logged at debug level.
        /// </summary>
        public AccountInfo GetAccountInfoFromLocalStorage()
        {
            s_log.Debug("[GetAccountInfoFromLocalStorage] Started");
            if ( m_currentAccountInfo == null )
            {
                m_currentAccountInfo = new AccountInfo();
            }

            try
            {
                // Hashing the Windows user name gives each user their own file name; when the hash
                // call yields null, a fixed name is used instead.
                String md5Value = MD5Utils.GetMD5HashHexString(s_windowsUser) ?? "NullWindowsUser";
                // The format only inserts the separator, giving "...\BRARIBEX\Vive\SystemInfo".
                String hdtDirFormat = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BRARIBEX", "Vive") + "{0}SystemInfo";
                String serviceMngDir = String.Format(hdtDirFormat, Path.DirectorySeparatorChar);
                String servicesMngPath = serviceMngDir + Path.DirectorySeparatorChar + md5Value + ".servicesmanagerinfo";

                if ( File.Exists(servicesMngPath) )
                {
                    // The streams are chained as raw file, then decryption keyed by the Windows
                    // user name, then text, then JSON; the using blocks dispose them in reverse
                    // order.
                    using (FileStream fileStreamRead = new FileStream(servicesMngPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (CryptoUtils.DecryptInputStream decryptInputStream = new CryptoUtils.DecryptInputStream(fileStreamRead, s_windowsUser))
                    using (StreamReader reader = new StreamReader(decryptInputStream))
                    using (JsonTextReader jsonReader = new JsonTextReader(reader))
                    {
                        JsonSerializer serializer = new JsonSerializer();
                        CurrentUserInfo userInfo = serializer.Deserialize<CurrentUserInfo>(jsonReader);

                        // Both the id and the token are required for a usable session. The display
                        // name may be missing and falls back through FindUsableName.
                        if (userInfo == null || string.IsNullOrWhiteSpace(userInfo.BRARIBEXAccountId) || string.IsNullOrWhiteSpace(userInfo.BRARIBEXAuthToken))
                        {
                            s_log.Error("[GetAccountInfoFromLocalStorage] Error at deserializing json file: " + servicesMngPath);
                        }
                        else
                        {
                            m_currentAccountInfo.Id = userInfo.BRARIBEXAccountId;
                            m_currentAccountInfo.AuthToken = userInfo.BRARIBEXAuthToken;
                            m_currentAccountInfo.DisplayName = userInfo.FindUsableName();
                            m_currentAccountInfo.Status = StatusCode.OK;
                            s_log.Debug("[GetAccountInfoFromLocalStorage] Id: " + m_currentAccountInfo.Id + " DisplayName: " + m_currentAccountInfo.DisplayName);

                            return m_currentAccountInfo;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                s_log.Debug("[GetAccountInfoFromLocalStorage] Exception occurred", e);
            }

            return null;
        }

        /// <summary>
        /// Starts an add-account request with the client id and requested scopes. The result
        /// arrives through AccountManagerCallbackImpl. On ResponseCode.SUCCESS, the account id,
        /// token and display name are read from the result bundle; otherwise the response code is
        /// passed to actionFailed as an int.
        /// </summary>
        private void SignInAsync(Action<AccountInfo> actionSuccess, Action<int> actionFailed)
        {
            Bundle bundle = new BundleImpl();
            bundle.putString("clientId", s_clientId);
            bundle.putStringArray("scopes", s_appScopes);
            m_accountManager.addAccount(s_accountType, s_authTokenType, bundle, new AccountManagerCallbackImpl(new AccountManagerCallbackImpl.CallbackDelegate((code, bundleResult) =>
            {
                if (ResponseCode.SUCCESS == code)
                {
                    AccountInfo currentAccountInfo = new AccountInfo();
                    currentAccountInfo.Id = bundleResult.getString("accountId");
                    currentAccountInfo.AuthToken = bundleResult.getString("authToken");
                    currentAccountInfo.DisplayName = bundleResult.getString("displayName");

                    actionSuccess(currentAccountInfo);
                }
                else
                {
                    actionFailed((int)code);
                }
            })));
        }

        /// <summary>
        /// Adapts a C# delegate to the AccountManagerCallback interface that
        /// AccountManager.addAccount expects. callback forwards its arguments and does nothing when
        /// no delegate was supplied.
        /// </summary>
        internal class AccountManagerCallbackImpl : AccountManagerCallback
        {
            public delegate void CallbackDelegate(ResponseCode code, Bundle bundle);

            private event CallbackDelegate cb;

            public AccountManagerCallbackImpl(CallbackDelegate cb)
            {
                this.cb = cb;
            }

            public void callback(Braribex.Identity.ResponseCode code, Braribex.Identity.Bundle bundle)
            {
                if (cb != null)
                {
                    cb.Invoke(code, bundle);
                }
            }
        }
    }
}
