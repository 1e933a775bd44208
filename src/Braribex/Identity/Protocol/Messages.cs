using System.Collections.Generic;
using System.IO;
using ProtoBuf;

namespace Braribex.Identity.Protocol
{
    // Wire contracts between the sign-in client, the account service and the sign-in agent.
    // The field numbers are chosen here once; both ends use these classes.

    public enum RequestMethodType
    {
        SubscribeEvent, GetAccountsByType, AddAccount, ChooseAccount, RemoveAccount, GetAuthToken,
        InvalidateAuthToken, Cancel, ManageAccount, Ping, AddAccountExplicitly, RemoveAccountExplicitly,
        SetAccountData, GetAccountData, SetAuthToken, PeekAuthToken,
    }

    public enum OptionType { String, Integer, Boolean, StringList }

    public enum EventCategories { AccountEvent }

    /// <summary>
    /// One call: the method and the payload of that method.
    /// </summary>
    [ProtoContract]
    public class Request
    {
        [ProtoMember(1)] public RequestMethodType method;
        [ProtoMember(2)] public SubscribeEventRequest subscribeEvent;
        [ProtoMember(3)] public GetAccountsByTypeRequest getAccountsByType;
        [ProtoMember(4)] public AddAccountRequest addAccount;
        [ProtoMember(5)] public ChooseAccountRequest chooseAccount;
        [ProtoMember(6)] public RemoveAccountRequest removeAccount;
        [ProtoMember(7)] public GetAuthTokenRequest getAuthToken;
        [ProtoMember(8)] public InvalidateAuthTokenRequest invalidateAuthToken;
        [ProtoMember(9)] public CancelRequest cancel;
        [ProtoMember(10)] public ManageAccountRequest manageAccount;
        [ProtoMember(11)] public PingRequest ping;
        [ProtoMember(12)] public AddAccountExplicitlyRequest addAccountExplicitly;
        [ProtoMember(13)] public RemoveAccountExplicitlyRequest removeAccountExplicitly;
        [ProtoMember(14)] public SetAccountDataRequest setAccountData;
        [ProtoMember(15)] public GetAccountDataRequest getAccountData;
        [ProtoMember(16)] public SetAuthTokenRequest setAuthToken;
        [ProtoMember(17)] public PeekAuthTokenRequest peekAuthToken;

        public byte[] toByteArray()
        {
            var stream = new MemoryStream();
            Serializer.Serialize(stream, this);
            return stream.ToArray();
        }
    }

    [ProtoContract]
    public class Option
    {
        [ProtoMember(1)] public string name;
        [ProtoMember(2)] public OptionType type;
        [ProtoMember(3)] public string sValue;
        [ProtoMember(4)] public int nValue;
        [ProtoMember(5)] public bool bValue;
        [ProtoMember(6)] public List<string> sValues = new List<string>();
    }

    [ProtoContract]
    public class Account
    {
        [ProtoMember(1)] public string name;
        [ProtoMember(2)] public string type;
        [ProtoMember(3)] public string displayName;
        [ProtoMember(4)] public string profilePictureUrl;
    }

    [ProtoContract]
    public class SubscribeEventRequest
    {
        [ProtoMember(1)] public EventCategories category;
    }

    [ProtoContract]
    public class SubscribeEventResponse
    {
        [ProtoMember(1)] public EventCategories category;
        [ProtoMember(2)] public int eventId;
        [ProtoMember(3)] public List<Option> options = new List<Option>();
    }

    [ProtoContract]
    public class GetAccountsByTypeRequest
    {
        [ProtoMember(1)] public string accountType;
    }

    [ProtoContract]
    public class GetAccountsByTypeResponse
    {
        [ProtoMember(1)] public int result;
        [ProtoMember(2)] public List<Account> accounts = new List<Account>();
    }

    [ProtoContract]
    public class AddAccountRequest
    {
        [ProtoMember(1)] public string accountType;
        [ProtoMember(2)] public string authTokenType;
        [ProtoMember(3)] public List<Option> options = new List<Option>();
    }

    [ProtoContract]
    public class AddAccountResponse
    {
        [ProtoMember(1)] public int result;
        [ProtoMember(2)] public List<Option> options = new List<Option>();
    }

    [ProtoContract]
    public class ChooseAccountRequest
    {
        [ProtoMember(1)] public Account selectedAccount;
        [ProtoMember(2)] public List<Account> allowableAccounts = new List<Account>();
        [ProtoMember(3)] public string description;
        [ProtoMember(4)] public List<string> allowableAccountTypes = new List<string>();
        [ProtoMember(5)] public List<Option> options = new List<Option>();
    }

    [ProtoContract]
    public class ChooseAccountResponse
    {
        [ProtoMember(1)] public int result;
        [ProtoMember(2)] public List<Option> options = new List<Option>();
    }

    [ProtoContract]
    public class RemoveAccountRequest
    {
        [ProtoMember(1)] public Account account;
    }

    [ProtoContract]
    public class RemoveAccountResponse
    {
        [ProtoMember(1)] public int result;
        [ProtoMember(2)] public List<Option> options = new List<Option>();
    }

    [ProtoContract]
    public class GetAuthTokenRequest
    {
        [ProtoMember(1)] public Account account;
        [ProtoMember(2)] public List<Option> options = new List<Option>();
    }

    [ProtoContract]
    public class GetAuthTokenResponse
    {
        [ProtoMember(1)] public int result;
        [ProtoMember(2)] public List<Option> options = new List<Option>();
    }

    [ProtoContract]
    public class InvalidateAuthTokenRequest
    {
        [ProtoMember(1)] public Account account;
        [ProtoMember(2)] public string authToken;
    }

    [ProtoContract]
    public class InvalidateAuthTokenResponse
    {
        [ProtoMember(1)] public int result;
    }

    [ProtoContract]
    public class CancelRequest
    {
        [ProtoMember(1)] public string accountType;
    }

    [ProtoContract]
    public class CancelResponse
    {
        [ProtoMember(1)] public int result;
        [ProtoMember(2)] public List<Option> options = new List<Option>();
    }

    [ProtoContract]
    public class ManageAccountRequest
    {
        [ProtoMember(1)] public Account account;
        [ProtoMember(2)] public List<Option> options = new List<Option>();
    }

    [ProtoContract]
    public class ManageAccountResponse
    {
        [ProtoMember(1)] public int result;
        [ProtoMember(2)] public List<Option> options = new List<Option>();
    }

    [ProtoContract]
    public class PingRequest
    {
    }

    [ProtoContract]
    public class PingResponse
    {
        [ProtoMember(1)] public int result;
    }

    [ProtoContract]
    public class AddAccountExplicitlyRequest
    {
        [ProtoMember(1)] public Account account;
        [ProtoMember(2)] public List<Option> options = new List<Option>();
    }

    [ProtoContract]
    public class AddAccountExplicitlyResponse
    {
        [ProtoMember(1)] public int result;
    }

    [ProtoContract]
    public class RemoveAccountExplicitlyRequest
    {
        [ProtoMember(1)] public Account account;
    }

    [ProtoContract]
    public class RemoveAccountExplicitlyResponse
    {
        [ProtoMember(1)] public int result;
    }

    [ProtoContract]
    public class SetAccountDataRequest
    {
        [ProtoMember(1)] public Account account;
        [ProtoMember(2)] public List<Option> options = new List<Option>();
    }

    [ProtoContract]
    public class SetAccountDataResponse
    {
        [ProtoMember(1)] public int result;
    }

    [ProtoContract]
    public class GetAccountDataRequest
    {
        [ProtoMember(1)] public Account account;
    }

    [ProtoContract]
    public class GetAccountDataResponse
    {
        [ProtoMember(1)] public int result;
        [ProtoMember(2)] public Account account;
        [ProtoMember(3)] public List<Option> options = new List<Option>();
    }

    [ProtoContract]
    public class SetAuthTokenRequest
    {
        [ProtoMember(1)] public Account account;
        [ProtoMember(2)] public string authTokenType;
        [ProtoMember(3)] public string authToken;
        [ProtoMember(4)] public string timestamp;
        [ProtoMember(5)] public long expiresIn;
        [ProtoMember(6)] public List<Option> options = new List<Option>();
    }

    [ProtoContract]
    public class SetAuthTokenResponse
    {
        [ProtoMember(1)] public int result;
    }

    [ProtoContract]
    public class PeekAuthTokenRequest
    {
        [ProtoMember(1)] public Account account;
        [ProtoMember(2)] public string authTokenType;
    }

    [ProtoContract]
    public class PeekAuthTokenResponse
    {
        [ProtoMember(1)] public int result;
        [ProtoMember(2)] public string authToken;
    }
}
