using Hostpanel.Sdk.Plugins.Diagnostics;

namespace Renrelia.Hostpanel.Plugins.Xero.OAuth;

/// <summary>
/// The result of an identity operation: a new access token, and the rotating refresh token
/// that replaces the one just spent.
/// <para>
/// Xero rotates refresh tokens — the value handed here must replace what was stored.
/// Forgetting to persist a rotated token leaves the module holding a refresh token Xero
/// already retired, at which point the connection is dead and only reconnecting repairs it.
/// </para>
/// </summary>
/// <param name="ExpiresIn">How long the access token lasts from the moment Xero issued it.</param>
public sealed partial record TokenGrant(
    [property: SecretMember] string AccessToken,
    [property: SecretMember] string RefreshToken,
    TimeSpan ExpiresIn);
