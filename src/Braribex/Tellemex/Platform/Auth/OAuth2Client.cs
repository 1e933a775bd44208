/*
 * Defines an abstract OAuth2 client whose public operations each call a protected On* hook:
 * authorize, refresh, verify, and read config or token. Each operation logs any exception and
 * returns a default result instead of throwing. Authorize, refresh and verify have sync and async
 * forms. Outcomes travel in result objects that pair a status enum with an OAuth2TokenInfo.
 * Initialize is the one public method that lets hook exceptions reach the caller.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Braribex.Vita.Core.Log;

namespace Braribex.Tellemex.Platform.Auth
{
  internal abstract class OAuth2Client
  {
    /// <summary>
    /// Explicit numbers keep each status's integer fixed even if members are reordered. Unknown is
    /// 0, the value a new result object starts with.
    /// </summary>
    public enum AuthorizeStatus
    {
      Unknown = 0,
      Ok = 1,
      UnsupportedAuthorizationCodeHandler = 2,
      UnsupportedUserAgent = 3,
      InvalidAuthorizationCode = 4,
      InvalidAuthorizationUri = 5,
      InvalidToken = 6,
      CancelledAuthorization = 7
    }

    /// <summary>
    /// Each Description matches an OAuth 2.0 error code. The exceptions are unknown and ok, which
    /// are not protocol codes.
    /// </summary>
    public enum ErrorType
    {
      [Description("unknown")]
      Unknown = 0,

      [Description("ok")]
      Ok = 1,

      [Description("invalid_request")]
      InvalidRequest = 2,

      [Description("invalid_client")]
      InvalidClient = 3,

      [Description("invalid_grant")]
      InvalidGrant = 4,

      [Description("unauthorized_client")]
      UnauthorizedClient = 5,

      [Description("access_denied")]
      AccessDenied = 6,

      [Description("unsupported_response_type")]
      UnsupportedResponseType = 7,

      [Description("unsupported_grant_type")]
      UnsupportedGrantType = 8,

      [Description("invalid_scope")]
      InvalidScope = 9,

      [Description("server_error")]
      ServerError = 10,

      [Description("temporarily_unavailable")]
      TemporarilyUnavailable = 11
    }

    /// <summary>
    /// Descriptions are the OAuth 2.0 grant_type values for each grant.
    /// </summary>
    internal enum GrantType
    {
      [Description("authorization_code")]
      AuthorizationCode = 0,

      [Description("client_credentials")]
      ClientCredentials = 1,

      [Description("password")]
      Password = 2,

      [Description("refresh_token")]
      RefreshToken = 3
    }

    /// <summary>
    /// Descriptions give exact parameter names. Some, such as msg and timeInterval, are not OAuth
    /// 2.0 standard names.
    /// </summary>
    internal enum Key
    {
      [Description("access_token")]
      AccessToken = 0,

      [Description("client_id")]
      ClientId = 1,

      [Description("client_secret")]
      ClientSecret = 2,

      [Description("code")]
      Code = 3,

      [Description("expires_in")]
      ExpiresIn = 4,

      [Description("grant_type")]
      GrantType = 5,

      [Description("redirection_url")]
      RedirectionUrl = 6,

      [Description("refresh_token")]
      RefreshToken = 7,

      [Description("scope")]
      Scope = 8,

      [Description("token_type")]
      TokenType = 9,

      [Description("error")]
      Error = 10,

      [Description("error_description")]
      ErrorDescription = 11,

      [Description("msg")]
      ErrorMessage = 12,

      [Description("timeInterval")]
      TimeInterval = 13
    }

    public enum RefreshTokenStatus
    {
      Unknown = 0,
      Ok = 1,
      InvalidOldRefreshToken = 2,
      NetworkError = 3,
      ServerError = 4
    }

    public enum VerifyTokenStatus
    {
      Unknown = 0,
      Ok = 1,
      InvalidToken = 2,
      NetworkError = 3,
      ServerError = 4,
      NonExistentAccount = 5,
      CredentialChanged = 6,
      ExpiredToken = 7
    }

    /// <summary>
    /// Token is null unless the hook sets it. A failed call yields Status Unknown with no token.
    /// </summary>
    public class AuthorizeResult
    {
      public AuthorizeStatus Status { get; set; }

      public OAuth2TokenInfo Token { get; set; }
    }

    public class RefreshTokenResult
    {
      public RefreshTokenStatus Status { get; set; }

      public OAuth2TokenInfo Token { get; set; }
    }

    public class VerifyTokenResult
    {
      public VerifyTokenStatus Status { get; set; }

      public OAuth2TokenInfo Token { get; set; }
    }

    /// <summary>
    /// Only authorization takes a CancellationToken. Refresh and verify hooks cannot be cancelled
    /// through this class.
    /// </summary>
    protected abstract Task<AuthorizeResult> OnAuthorizeAsync(CancellationToken cancellationToken);

    protected abstract Task<RefreshTokenResult> OnRefreshTokenAsync(string refreshTokenString);

    protected abstract Task<VerifyTokenResult> OnVerifyTokenAsync(string accessTokenString);

    protected abstract AuthorizeResult OnAuthorize(CancellationToken cancellationToken);

    protected abstract OAuth2Config OnGetConfig();

    protected abstract OAuth2TokenInfo OnGetToken();

    protected abstract OAuth2Client OnInitialize(OAuth2Config config);

    protected abstract RefreshTokenResult OnRefreshToken(string refreshTokenString);

    protected abstract VerifyTokenResult OnVerifyToken(string accessTokenString);

    public async Task<AuthorizeResult> AuthorizeAsync(CancellationToken cancellationToken)
    {
      // A fresh result has Status Unknown and a null Token, which callers get if the hook throws.
      // If the hook returns null, null is passed through.
      var result = new AuthorizeResult();
      try
      {
        result = await OnAuthorizeAsync(cancellationToken).ConfigureAwait(false);
      }
      catch (Exception e)
      {
        Logger.GetInstance(typeof(OAuth2Client)).Error("Can not authorize oauth2 client in async: " + e);
      }
      return result;
    }

    public async Task<RefreshTokenResult> RefreshTokenAsync(string refreshTokenString)
    {
      var result = new RefreshTokenResult();
      try
      {
        result = await OnRefreshTokenAsync(refreshTokenString).ConfigureAwait(false);
      }
      catch (Exception e)
      {
        Logger.GetInstance(typeof(OAuth2Client)).Error("Can not refresh oauth2 token in async: " + e);
      }
      return result;
    }

    public async Task<VerifyTokenResult> VerifyTokenAsync(string accessTokenString)
    {
      var result = new VerifyTokenResult();
      try
      {
        result = await OnVerifyTokenAsync(accessTokenString).ConfigureAwait(false);
      }
      catch (Exception e)
      {
        Logger.GetInstance(typeof(OAuth2Client)).Error("Can not verify oauth2 token in async: " + e);
      }
      return result;
    }

    /// <summary>
    /// No try/catch here, unlike every other public method, so exceptions from OnInitialize reach
    /// the caller.
    /// </summary>
    public OAuth2Client Initialize(OAuth2Config config)
    {
      return OnInitialize(config);
    }

    public AuthorizeResult Authorize(CancellationToken cancellationToken)
    {
      var result = new AuthorizeResult();
      try
      {
        result = OnAuthorize(cancellationToken);
      }
      catch (Exception e)
      {
        Logger.GetInstance(typeof(OAuth2Client)).Error("Can not authorize oauth2 client: " + e);
      }
      return result;
    }

    /// <summary>
    /// Returns null if OnGetConfig throws.
    /// </summary>
    public OAuth2Config GetConfig()
    {
      OAuth2Config config = null;
      try
      {
        config = OnGetConfig();
      }
      catch (Exception e)
      {
        Logger.GetInstance(typeof(OAuth2Client)).Error("Can not get oauth2 config: " + e);
      }
      return config;
    }

    /// <summary>
    /// Returns null if OnGetToken throws.
    /// </summary>
    public OAuth2TokenInfo GetToken()
    {
      OAuth2TokenInfo token = null;
      try
      {
        token = OnGetToken();
      }
      catch (Exception e)
      {
        Logger.GetInstance(typeof(OAuth2Client)).Error("Can not get oauth2 token: " + e);
      }
      return token;
    }

    public RefreshTokenResult RefreshToken(string refreshTokenString)
    {
      var result = new RefreshTokenResult();
      try
      {
        result = OnRefreshToken(refreshTokenString);
      }
      catch (Exception e)
      {
        Logger.GetInstance(typeof(OAuth2Client)).Error("Can not refresh oauth2 token: " + e);
      }
      return result;
    }

    public VerifyTokenResult VerifyToken(string accessTokenString)
    {
      var result = new VerifyTokenResult();
      try
      {
        result = OnVerifyToken(accessTokenString);
      }
      catch (Exception e)
      {
        Logger.GetInstance(typeof(OAuth2Client)).Error("Can not verify oauth2 token: " + e);
      }
      return result;
    }
  }
}
