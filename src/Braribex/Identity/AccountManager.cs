using System.Runtime.InteropServices;

namespace Braribex.Identity
{
    /// <summary>
    /// The account manager that callers (and COM clients) use; AccountManagerImpl implements it.
    /// Asynchronous calls report through the callback, synchronous ones throw.
    /// </summary>
    [ComVisible(true)]
    public interface AccountManager
    {
        event eventDelegate onAccountEvent;
        Account[] getAccountsByType(string accountType);
        void getAccountsByType2(string accountType, ref string result);
        void addAccount(string accountType, string authTokenType, Bundle bundle, AccountManagerCallback callback);
        void chooseAccount(Account selectedAccount, Account[] allowableAccounts, string[] allowableAccountTypes, string description, Bundle bundle, AccountManagerCallback callback);
        void removeAccount(Account account, AccountManagerCallback callback);
        void getAuthToken(Account account, string authTokenType, Bundle bundle, AccountManagerCallback callback);
        void invalidateAuthToken(Account account, string authToken);
        void cancel(string accountType);
        void manageAccount(Account account, Bundle bundle);
        bool logoutOnBrowser();
        string accountWebUri { get; }
        string environment { get; }
    }

    /// <summary>
    /// The account store kept by the service; AccountStoreManagerImpl implements it.
    /// </summary>
    [ComVisible(true)]
    public interface AccountStoreManager
    {
        void addAccountExplicitly(Account account, Bundle bundle);
        void removeAccountExplicitly(Account account, Bundle bundle);
        void setAccountData(Account account, Bundle bundle);
        Bundle getAccountData(ref Account account);
        void setAuthToken(Account account, string authTokenType, string authToken, System.DateTime timestamp, long expiresIn, Bundle bundle);
        string peekAuthToken(Account account, string authTokenType);
    }

    /// <summary>
    /// The sign-in agent that handles the requests needing the user.
    /// </summary>
    public interface AuthenticatorClient
    {
        void addAccount(string accountType, string authTokenType, Bundle bundle, AccountManagerCallback callback);
        void chooseAccount(Account selectedAccount, Account[] allowableAccounts, string[] allowableAccountTypes, string description, Bundle bundle, AccountManagerCallback callback);
        void removeAccount(Account account, AccountManagerCallback callback);
        void getAuthToken(Account account, string authTokenType, Bundle bundle, AccountManagerCallback callback);
        int ping();
        void cancel();
    }

    [ComVisible(true)]
    public interface AccountManagerCallback
    {
        void callback(ResponseCode code, Bundle bundle);
    }

    /// <summary>
    /// Key/value bundle; BundleImpl implements it.
    /// </summary>
    [ComVisible(true)]
    public interface Bundle
    {
        string getString(string key);
        long getLong(string key);
        string[] getStringArray(string key);
        void putString(string key, string value);
        void putLong(string key, long value);
        void putStringArray(string key, string[] value);
        bool containsKey(string key);
        string[] getKeys();
    }

    [ComVisible(true)]
    public class Account
    {
        public string type;
        public string name;
        public string displayName;
        public string profilePictureUrl;
    }

    /// <summary>
    /// The service's int result is cast to this directly, so the numbering is shared with it.
    /// </summary>
    [ComVisible(true)]
    public enum ResponseCode
    {
        SUCCESS = 0,
        INTERACTION_REQUIRED = 1,
        SERVICE_UNAVAILABLE = 2,
        INVALID_RESPONSE = 3,
        BAD_REQUEST = 4,
        ACCOUNT_NOT_FOUND = 5,
        UNEXPECTED = 6,
    }

    [ComVisible(true)]
    public enum EventType
    {
        ACCOUNT_CHANGED,
    }

    public delegate void eventDelegate(EventType type, Bundle bundle);

    /// <summary>
    /// Events that AccountManagerImpl raises to COM clients.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface AccountEvent
    {
        void onAccountEvent(EventType type, Bundle bundle);
    }
}
