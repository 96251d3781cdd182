using Renrelia.Hostpanel.Plugins.Xero.Vendor;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Xero.OAuth;

/// <summary>
/// The single source of a usable access token for every caller.
/// <para>
/// Every consumer of the connection asks this type instead of calling Xero's token
/// endpoint itself. Without that single funnel a second request could spend a refresh
/// token the first request had already rotated, and Xero (which retires a refresh token
/// the moment it is used) would revoke the connection out from under both.
/// </para>
/// </summary>
public sealed class AccessTokenProvider : IDisposable
{
    /// <summary>
    /// Access tokens live half an hour and the pushes running against one may take a
    /// while, so a token inside two minutes of expiry is treated as already dead.
    /// </summary>
    public static readonly TimeSpan RefreshMargin = TimeSpan.FromMinutes(2);

    private readonly TokenStore _tokens;
    private readonly XeroIdentityClient _identity;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public AccessTokenProvider(TokenStore tokens, XeroIdentityClient identity, TimeProvider timeProvider, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(tokens);
        ArgumentNullException.ThrowIfNull(identity);
        ArgumentNullException.ThrowIfNull(timeProvider);
        ArgumentNullException.ThrowIfNull(logger);
        _tokens = tokens;
        _identity = identity;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    /// <summary>A token that will still be valid when the caller's request reaches Xero, or null when the panel is not connected.</summary>
    public async Task<AccessGrant?> GetAsync(CancellationToken ct)
    {
        var tokens = await _tokens.LoadAsync(ct);
        if (tokens is null)
        {
            return null;
        }

        // The held access token is passed as the stale one, so a refresh another caller has
        // already finished is reused rather than repeated.
        return IsFresh(tokens) ? new AccessGrant(tokens.AccessToken, tokens.TenantId) : await RefreshAsync(tokens.AccessToken, ct);
    }

    /// <summary>
    /// Spends the stored refresh token once more, because Xero has just refused the access
    /// token the caller was holding. Passing that token lets a refresh already won by
    /// anyone else be respected instead of spent a second time.
    /// </summary>
    public Task<AccessGrant?> RefreshAfterRefusalAsync(string refusedAccessToken, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(refusedAccessToken);
        return RefreshAsync(refusedAccessToken, ct);
    }

    public void Dispose()
    {
        _gate.Dispose();
    }

    private async Task<AccessGrant?> RefreshAsync(string staleAccessToken, CancellationToken ct)
    {
        // The gate is taken before the try, so a cancelled wait never releases a slot it never
        // held.
        await _gate.WaitAsync(ct);
        var lease = Guid.NewGuid().ToString("N");
        var leaseHeld = false;
        try
        {
            // 180 polls 250 ms apart put the wait for another process's lease at about 45 seconds
            // before this gives up with TimedOut.
            for (var attempt = 0; attempt < LeasePolls; attempt++)
            {
                var current = await _tokens.LoadAsync(ct);
                if (current is null)
                {
                    return null;
                }

                if (HasBeenRenewed(current, staleAccessToken))
                {
                    return new AccessGrant(current.AccessToken, current.TenantId);
                }

                leaseHeld = await _tokens.TryAcquireRefreshLeaseAsync(lease, ct);
                if (leaseHeld)
                {
                    break;
                }

                // Another process owns this refresh. Rotating the same refresh token from
                // two places is what forces Xero to retire the connection, so wait for the
                // owner to publish its token instead.
                await Task.Delay(LeasePollInterval, _timeProvider, ct);
            }

            if (!leaseHeld)
            {
                throw new XeroApiException(XeroFault.TimedOut);
            }

            // Reloaded after the lease is won, because the previous owner may have saved a new
            // token between the last check and the acquire.
            var tokens = await _tokens.LoadAsync(ct);
            if (tokens is null)
            {
                return null;
            }

            if (HasBeenRenewed(tokens, staleAccessToken))
            {
                return new AccessGrant(tokens.AccessToken, tokens.TenantId);
            }

            var refused = false;
            TokenGrant grant = null!;
            try
            {
                // Only GrantRefused is handled here; any other fault propagates and leaves the
                // stored tokens as they were.
                grant = await _identity.RefreshAsync(tokens.RefreshToken, ct);
            }
            catch (XeroApiException ex) when (ex.Fault == XeroFault.GrantRefused)
            {
                refused = true;
            }

            if (refused)
            {
                _logger.LogWarning("Xero refused the refresh token; the operator must connect Xero again.");
                // The refresh token is dead, so clearing makes GetAsync return null until the
                // operator reconnects.
                await _tokens.ClearAsync(ct);
                return null;
            }

            // The with-copy keeps the tenant and ConnectedAt. For example, ExpiresIn of 30 minutes
            // at 12:00 gives 12:30, which stays fresh until 12:28.
            var renewed = tokens with
            {
                AccessToken = grant.AccessToken,
                RefreshToken = grant.RefreshToken,
                AccessExpiresAt = _timeProvider.GetUtcNow().Add(grant.ExpiresIn),
            };
            // Xero has already rotated the refresh token, so the save ignores cancellation;
            // otherwise the store would keep the retired one.
            await _tokens.SaveAsync(
                renewed,
                CancellationToken.None);
            return new AccessGrant(renewed.AccessToken, renewed.TenantId);
        }
        finally
        {
            // Released without the caller's cancellation so a cancelled refresh cannot
            // strand every other process until the lease expires.
            if (leaseHeld)
            {
                await _tokens.ReleaseRefreshLeaseAsync(lease, CancellationToken.None);
            }

            _gate.Release();
        }
    }

    /// <summary>
    /// Counts as renewed only when the token differs from the one the caller held and is still
    /// fresh; a different but near-expiry token is refreshed again.
    /// </summary>
    private bool HasBeenRenewed(TokenSet tokens, string staleAccessToken) =>
        !string.Equals(tokens.AccessToken, staleAccessToken, StringComparison.Ordinal)
            && IsFresh(tokens);

    /// <summary>
    /// With the 2-minute margin, a token expiring at 12:30 is fresh only while now is before 12:28.
    /// </summary>
    private bool IsFresh(TokenSet tokens) =>
        tokens.AccessExpiresAt - RefreshMargin > _timeProvider.GetUtcNow();

    private const int LeasePolls = 180;

    private static readonly TimeSpan LeasePollInterval = TimeSpan.FromMilliseconds(250);
}
