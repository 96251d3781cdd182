using Renrelia.Hostpanel.Plugins.Xero.Vendor;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Xero.OAuth;

/// <summary>
/// The orchestrator of the connection lifecycle: opening a consent, completing it, and
/// releasing it.
/// </summary>
public sealed class ConnectionService
{
    /// <summary>
    /// The longest identity code this connection will accept. The code arrives from a
    /// browser, so it is bounded before it is handed to Xero.
    /// </summary>
    private const int MaxCodeLength = 2048;

    private readonly OAuthStateStore _states;
    private readonly TokenStore _tokens;
    private readonly XeroIdentityClient _identity;
    private readonly XeroEndpoints _endpoints;
    private readonly string _clientId;
    private readonly Uri _redirectUri;
    private readonly string? _tenantId;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger _logger;

    public ConnectionService(
        OAuthStateStore states,
        TokenStore tokens,
        XeroIdentityClient identity,
        XeroEndpoints endpoints,
        string clientId,
        Uri redirectUri,
        string? tenantId,
        TimeProvider timeProvider,
        ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(states);
        ArgumentNullException.ThrowIfNull(tokens);
        ArgumentNullException.ThrowIfNull(identity);
        ArgumentNullException.ThrowIfNull(endpoints);
        ArgumentException.ThrowIfNullOrWhiteSpace(clientId);
        ArgumentNullException.ThrowIfNull(redirectUri);
        ArgumentNullException.ThrowIfNull(timeProvider);
        ArgumentNullException.ThrowIfNull(logger);
        _states = states;
        _tokens = tokens;
        _identity = identity;
        _endpoints = endpoints;
        _clientId = clientId;
        _redirectUri = redirectUri;
        _tenantId = tenantId;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    /// <summary>The Xero consent page URL for a fresh state.</summary>
    public async Task<Uri> StartAsync(CancellationToken ct)
    {
        // The state is stored before the URL exists, so the callback can always find it.
        var state = await _states.IssueAsync(ct);
        // offline_access is what buys a refresh token at all.
        const string scopes = "offline_access accounting.contacts accounting.transactions";

        // Each value is escaped on its own; the spaces between scopes become %20.
        var query = string.Join('&',
            "response_type=code",
            "client_id=" + Uri.EscapeDataString(_clientId),
            "redirect_uri=" + Uri.EscapeDataString(_redirectUri.AbsoluteUri),
            "scope=" + Uri.EscapeDataString(scopes),
            "state=" + Uri.EscapeDataString(state));

        // Setting Query replaces any query already on the authorize URL.
        var builder = new UriBuilder(_endpoints.AuthorizeUrl)
        {
            Query = query,
        };
        return builder.Uri;
    }

    /// <summary>
    /// Completes Xero's callback: consumes the state, exchanges the code, and resolves the
    /// tenant. Returns a typed outcome for every way the consent can fail so the callback
    /// endpoint never has to guess why a return went wrong.
    /// </summary>
    public async Task<ConnectOutcome> CompleteAsync(
        string? code,
        string? state,
        string? error,
        CancellationToken ct)
    {
        // The error is checked first, so a declined consent leaves its state unconsumed until it
        // lapses.
        if (!string.IsNullOrEmpty(error))
        {
            return new ConnectOutcome.Denied("Xero declined the connection: {0}.", error!);
        }

        if (string.IsNullOrEmpty(code))
        {
            return new ConnectOutcome.Failed("Xero returned no authorisation code; open Connect again.");
        }

        if (code.Length > MaxCodeLength)
        {
            return new ConnectOutcome.Failed("Xero returned an authorisation code this module cannot submit; open Connect again.");
        }

        // A null or empty state also ends here as Expired.
        if (!await _states.ConsumeAsync(state, ct))
        {
            // Rejected before Xero is asked anything, so a forged or replayed request
            // cannot make the panel spend a code it never asked for.
            return new ConnectOutcome.Expired();
        }

        TokenGrant grant;
        try
        {
            grant = await _identity.ExchangeCodeAsync(code!, ct);
        }
        catch (XeroApiException ex) when (ex.Fault == XeroFault.GrantRefused)
        {
            // HTTP 400/401 is invalid_grant, redirect mismatch, unauthorized_client, or a
            // wrong client secret.
            return new ConnectOutcome.GrantRefused(ex.VendorMessage ?? ex.Message);
        }
        catch (XeroApiException ex) when (ex.Fault == XeroFault.TimedOut)
        {
            return new ConnectOutcome.VendorUnavailable("Xero is busy finishing another connection; give it a moment, then open Connect again.");
        }

        // Read once, so the expiry and ConnectedAt share the same instant.
        var now = _timeProvider.GetUtcNow();
        var tokens = new TokenSet
        {
            AccessToken = grant.AccessToken,
            RefreshToken = grant.RefreshToken,
            AccessExpiresAt = now.Add(grant.ExpiresIn),
            ConnectedAt = now,
        };

        // Only the tenants the panel has been granted are visible here.
        var tenants = await _identity.ListTenantsAsync(grant.AccessToken, ct);
        // Only tenants typed exactly ORGANISATION are kept; the match is ordinal and
        // case-sensitive.
        var organisations = tenants
            .Where(tenant => string.Equals(tenant.TenantType, "ORGANISATION", StringComparison.Ordinal))
            .ToList();
        if (_tenantId is not null)
        {
            // The configured ID matches case-insensitively, but the stored ID takes Xero's own
            // casing.
            var pinned = organisations.FirstOrDefault(tenant =>
                string.Equals(tenant.TenantId, _tenantId, StringComparison.OrdinalIgnoreCase));
            if (pinned is null)
            {
                return new ConnectOutcome.TenantNotChosen("the grant does not include the configured tenant {0}; connect that organisation in Xero and try again.", _tenantId);
            }

            tokens = tokens with { TenantId = pinned.TenantId, TenantName = pinned.TenantName };
        }
        else
        {
            // Without a configured tenant, exactly one organisation must be shared; with zero or
            // several, the count goes into the failure message.
            var chosen = ChooseTenant(organisations);
            if (chosen is null)
            {
                return new ConnectOutcome.TenantNotChosen(
                    organisations.Count == 0
                        ? "Xero returned no organisation to connect; connect the panel in Xero and choose which organisation to share."
                        : "Xero shared {0} organisations with this panel; configure the organisation this panel should connect to.",
                    organisations.Count);
            }

            tokens = tokens with { TenantId = chosen.TenantId, TenantName = chosen.TenantName };
        }

        // Saved only once a tenant is resolved, so every failure above leaves any earlier
        // connection as it was, even though the state is already spent.
        await _tokens.SaveAsync(tokens, ct);
        // The tenant ID stands in when Xero gave no name.
        return new ConnectOutcome.Connected(tokens.TenantName ?? tokens.TenantId);
    }

    /// <summary>The last-known connection, for the admin status page.</summary>
    public Task<TokenSet?> CurrentAsync(CancellationToken ct) => _tokens.LoadAsync(ct);

    /// <summary>Forgets the stored connection.</summary>
    public Task DisconnectAsync(CancellationToken ct) => _tokens.ClearAsync(ct);

    /// <summary>
    /// Returns the configured organisation, or else the only one; null when neither applies.
    /// </summary>
    private XeroTenant? ChooseTenant(IReadOnlyList<XeroTenant> tenants)
    {
        var organisations = tenants
            .Where(tenant => string.Equals(tenant.TenantType, "ORGANISATION", StringComparison.Ordinal))
            .ToList();

        if (_tenantId is not null)
        {
            return organisations.FirstOrDefault(tenant =>
                string.Equals(tenant.TenantId, _tenantId, StringComparison.OrdinalIgnoreCase));
        }

        return organisations.Count == 1 ? organisations[0] : null;
    }
}
