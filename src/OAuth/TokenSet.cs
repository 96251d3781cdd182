using Hostpanel.Sdk.Plugins.Diagnostics;

namespace Renrelia.Hostpanel.Plugins.Xero.OAuth;

/// <summary>
/// The stored connection: the token pair, when the access token lapses, and the tenant it is
/// bound to. Copied with <c>with</c>, never changed in place. The tokens are masked in the
/// record's printed form.
/// </summary>
public sealed partial record TokenSet
{
    /// <summary>The bearer token.</summary>
    [SecretMember]
    public string AccessToken { get; init; }

    /// <summary>The refresh token, retired by Xero as soon as it is spent.</summary>
    [SecretMember]
    public string RefreshToken { get; init; }

    /// <summary>When the access token lapses.</summary>
    public DateTimeOffset AccessExpiresAt { get; init; }

    /// <summary>When the connection was made.</summary>
    public DateTimeOffset ConnectedAt { get; init; }

    /// <summary>The Xero tenant calls are stamped with.</summary>
    public string TenantId { get; init; }

    /// <summary>The organisation's name, or null when Xero gave none.</summary>
    public string TenantName { get; init; }
}
