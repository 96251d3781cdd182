using System.Text.Json;
using Hostpanel.Sdk.Plugins.Store;
using Renrelia.Hostpanel.Plugins.Xero.Security;

namespace Renrelia.Hostpanel.Plugins.Xero.OAuth;

/// <summary>
/// The connection in the plugin store, sealed with <see cref="TokenProtector"/>, and the lease
/// that lets one process at a time spend the refresh token.
/// </summary>
public sealed class TokenStore
{
    /// <summary>
    /// How long a refresh lease holds when its holder never releases it. Shorter than the 45 seconds
    /// AccessTokenProvider waits for a lease, so a holder that died does not make every waiter time out.
    /// </summary>
    public static readonly TimeSpan LeaseLifetime = TimeSpan.FromSeconds(30);

    private const string ConnectionKey = "connection";
    private const string LeaseKey = "connection:refresh-lease";

    private readonly IPluginStore _store;
    private readonly TokenProtector _protector;

    /// <summary>Creates a token store over the plugin store.</summary>
    public TokenStore(IPluginStore store, TokenProtector protector)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(protector);
        _store = store;
        _protector = protector;
    }

    /// <summary>The stored connection, or null when none is stored or its envelope will not open.</summary>
    public async Task<TokenSet?> LoadAsync(CancellationToken ct)
    {
        string? sealedText = await _store.GetAsync(ConnectionKey, ct);
        // A tampered envelope, or one sealed under another token key, opens as null and so reads
        // as no connection.
        string? json = sealedText is null ? null : _protector.Unprotect(sealedText);
        if (json is null)
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<TokenSet>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Stores the connection, replacing any earlier one.</summary>
    public Task SaveAsync(TokenSet tokens, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(tokens);
        return _store.SetAsync(ConnectionKey, _protector.Protect(JsonSerializer.Serialize(tokens)), ct);
    }

    /// <summary>Forgets the connection.</summary>
    public Task ClearAsync(CancellationToken ct) => _store.RemoveAsync(ConnectionKey, ct);

    /// <summary>Takes the refresh lease for <paramref name="lease"/>; false while another holds it.</summary>
    public Task<bool> TryAcquireRefreshLeaseAsync(string lease, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(lease);
        // A store without set-if-absent serves one process, which the provider's own gate already
        // keeps to one refresh at a time.
        return _store is IPluginStoreAdvanced advanced
            ? advanced.SetIfAbsentAsync(LeaseKey, lease, LeaseLifetime, ct)
            : Task.FromResult(true);
    }

    /// <summary>Releases the refresh lease, only when <paramref name="lease"/> still holds it.</summary>
    public async Task ReleaseRefreshLeaseAsync(string lease, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(lease);
        // A lease that lapsed and was taken by another process is that process's to release.
        if (_store is IPluginStoreAdvanced && await _store.GetAsync(LeaseKey, ct) == lease)
        {
            await _store.RemoveAsync(LeaseKey, ct);
        }
    }
}
