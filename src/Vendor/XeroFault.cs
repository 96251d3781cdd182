namespace Renrelia.Hostpanel.Plugins.Xero.Vendor;

/// <summary>
/// Why a call against the vendor service failed, in terms that name no transport type.
/// </summary>
public enum XeroFault
{
    /// <summary>The access token was refused (401 or 403), even after one refresh.</summary>
    Unauthorized,

    /// <summary>The call was throttled, or the rate gate is paused.</summary>
    RateLimited,

    /// <summary>The vendor service answered 500 or above.</summary>
    ServerError,

    /// <summary>The vendor service refused the call itself, such as a validation error.</summary>
    Rejected,

    /// <summary>The reply was a redirect, unreadable or lacked what the call needs.</summary>
    UnreadableReply,

    /// <summary>The reply did not come from the vendor host.</summary>
    Transport,

    /// <summary>The call, or the wait for another refresh, ran out of time.</summary>
    TimedOut,

    /// <summary>The token endpoint refused the code or refresh token (400 or 401).</summary>
    GrantRefused,

    /// <summary>No connection is stored, so there is no token to send.</summary>
    NotConnected,
}
