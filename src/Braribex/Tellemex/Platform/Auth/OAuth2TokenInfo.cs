/*
 * Carries a parsed OAuth2 token response: access and refresh tokens, lifetime, scopes, type, and
 * an error code with its description. Extra string pairs go in Optional, which starts empty.
 */
using System.Collections.Generic;

namespace Braribex.Tellemex.Platform.Auth
{
  internal class OAuth2TokenInfo
  {
    public string AccessToken { get; set; }

    /// <summary>
    /// Defaults to Unknown (0), not Ok, when never set.
    /// </summary>
    public OAuth2Client.ErrorType Error { get; set; }

    public string ErrorDescription { get; set; }

    public long ExpiresIn { get; set; }

    public Dictionary<string, string> Optional { get; set; } = new Dictionary<string, string>();

    public string RefreshToken { get; set; }

    public string[] Scope { get; set; }

    public string TokenType { get; set; }
  }
}
