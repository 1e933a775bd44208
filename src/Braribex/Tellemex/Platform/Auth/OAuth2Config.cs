/*
 * Holds the endpoints, client credentials, redirect target and requested scopes an OAuth2 client
 * is configured with. Only the scope list starts non-null, as an empty list.
 */
using System;
using System.Collections.Generic;

namespace Braribex.Tellemex.Platform.Auth
{
  internal class OAuth2Config
  {
    public Uri AccessTokenUri { get; set; }

    public List<string> AccessTokenScope { get; set; } = new List<string>();

    public Uri AuthorizationUri { get; set; }

    public Uri LegacyAuthorizationUri { get; set; }

    public string ClientId { get; set; }

    public string ClientSecret { get; set; }

    public Uri RedirectUri { get; set; }

    public Uri RefreshTokenUri { get; set; }

    public Uri TokenInfoUri { get; set; }
  }
}
