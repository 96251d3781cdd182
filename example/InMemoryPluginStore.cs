using Hostpanel.Sdk.Plugins.Store;

namespace Renrelia.Hostpanel.Plugins.Xero.Example;

/// <summary>The host's plugin store, kept in memory, with expiring values and set-if-absent.</summary>
public sealed class InMemoryPluginStore(TimeProvider timeProvider) : IPluginStoreAdvanced
{
    private readonly Dictionary<string, (string Value, DateTimeOffset? ExpiresAt)> _values = [];

    /// <inheritdoc />
    public Task<string?> GetAsync(string key, CancellationToken ct)
    {
        lock (_values)
        {
            return Task.FromResult(Live(key)?.Value);
        }
    }

    /// <inheritdoc />
    public Task SetAsync(string key, string value, CancellationToken ct) => Set(key, value, null);

    /// <inheritdoc />
    public Task SetAsync(string key, string value, TimeSpan expiry, CancellationToken ct) => Set(key, value, timeProvider.GetUtcNow() + expiry);

    /// <inheritdoc />
    public Task<bool> SetIfAbsentAsync(string key, string value, TimeSpan expiry, CancellationToken ct)
    {
        lock (_values)
        {
            if (Live(key) is not null)
            {
                return Task.FromResult(false);
            }

            _values[key] = (value, timeProvider.GetUtcNow() + expiry);
            return Task.FromResult(true);
        }
    }

    /// <inheritdoc />
    public Task<bool> RemoveAsync(string key, CancellationToken ct)
    {
        lock (_values)
        {
            bool live = Live(key) is not null;
            _values.Remove(key);
            return Task.FromResult(live);
        }
    }

    private Task Set(string key, string value, DateTimeOffset? expiresAt)
    {
        lock (_values)
        {
            _values[key] = (value, expiresAt);
        }

        return Task.CompletedTask;
    }

    // A lapsed value reads as absent.
    private (string Value, DateTimeOffset? ExpiresAt)? Live(string key)
        => _values.TryGetValue(key, out var held) && (held.ExpiresAt is null || held.ExpiresAt > timeProvider.GetUtcNow()) ? held : null;
}
