using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Hostpanel.Sdk.Plugins.Store;

namespace Renrelia.Hostpanel.Plugins.Xero.OAuth;

/// <summary>
/// Single-use anti-forgery tokens for the identity callback.
/// <para>
/// Xero's callback is a request that arrives from somewhere else and carries a code the
/// panel will spend. Without a value only this panel ever saw, anything that can reach
/// the callback URL could bind Xero to it.
/// </para>
/// <para>
/// The single-use record lives in the plugin's durable store so that a consent started
/// by one process can be completed by another.
/// </para>
/// </summary>
public sealed class OAuthStateStore
{
    /// <summary>How long a state may wait for the browser to finish and come back.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);

    private const int StateBytes = 32;
    private const int MaxStateLength = 64;
    private const string Prefix = "oauth-state:";

    private readonly IPluginStore _store;
    private readonly TimeProvider _timeProvider;

    public OAuthStateStore(IPluginStore store, TimeProvider timeProvider)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(timeProvider);
        _store = store;
        _timeProvider = timeProvider;
    }

    /// <summary>Mints a state value bound to the request that starts a consent.</summary>
    public async Task<string> IssueAsync(CancellationToken ct)
    {
        // 32 random bytes give 43 base64url characters, inside the 64-character limit ConsumeAsync
        // enforces.
        var state = Base64Url(RandomNumberGenerator.GetBytes(StateBytes));
        // The round-trip "O" format is what ConsumeAsync parses back with TryParseExact.
        var expiresAt = _timeProvider.GetUtcNow().Add(Lifetime).ToString("O", CultureInfo.InvariantCulture);

        // Stores that support an expiry drop the entry themselves once the state lapses;
        // other stores keep it until it is consumed.
        if (_store is IPluginStoreAdvanced advanced)
        {
            await advanced.SetAsync(KeyOf(state), expiresAt, Lifetime, ct);
        }
        else
        {
            await _store.SetAsync(KeyOf(state), expiresAt, ct);
        }

        return state;
    }

    /// <summary>
    /// Spends a state value. Single-use and time-boxed: a replayed, forged, or stale
    /// request finds nothing and the callback rejects it before spending Xero's code.
    /// </summary>
    public async Task<bool> ConsumeAsync(string? state, CancellationToken ct)
    {
        // The length bound is checked before hashing, so an oversized value never reaches the
        // store.
        if (string.IsNullOrEmpty(state) || state!.Length > MaxStateLength)
        {
            return false;
        }

        var key = KeyOf(state);
        var stored = await _store.GetAsync(key, ct);
        // The state counts only if this call removed it. Expiry is checked after removal, so a
        // stale state is deleted as well.
        if (stored is null || !await _store.RemoveAsync(key, ct))
        {
            return false;
        }

        return DateTimeOffset.TryParseExact(stored, "O", CultureInfo.InvariantCulture,
                   DateTimeStyles.None, out var expiresAt)
            && _timeProvider.GetUtcNow() < expiresAt;
    }

    /// <summary>
    /// Only a hash of the state is kept in the key, never the state itself.
    /// </summary>
    private static string KeyOf(string state) =>
        Prefix + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(state))).ToLowerInvariant();

    /// <summary>
    /// URL-safe alphabet with no padding, so the value needs no escaping in the callback query.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
