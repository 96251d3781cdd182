// Stand-in for the host panel's plugin SDK (Hostpanel.Sdk.Plugins.Lifecycle, .Provisioning,
// .Store, .Diagnostics), which no registry serves: only the contract types and members the
// plug-in uses.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Lifecycle
{
    /// <summary>A plug-in that reports its health.</summary>
    public interface IPluginStatus
    {
        /// <summary>Reads the health.</summary>
        Task<PluginStatusReport> GetStatusAsync(CancellationToken ct);
    }

    /// <summary>A health reading and what to tell the administrator.</summary>
    public sealed record PluginStatusReport(PluginHealth Health, string? Message = null);
}

namespace Hostpanel.Sdk.Plugins.Provisioning
{
    /// <summary>The host's outbound HTTP.</summary>
    public interface IPanelTransport
    {
        /// <summary>A new client, which the caller disposes.</summary>
        HttpClient CreateClient();
    }
}

namespace Hostpanel.Sdk.Plugins.Store
{
    /// <summary>The plug-in's durable key-value store.</summary>
    public interface IPluginStore
    {
        /// <summary>The value, or null.</summary>
        Task<string?> GetAsync(string key, CancellationToken ct);

        /// <summary>Sets a value.</summary>
        Task SetAsync(string key, string value, CancellationToken ct);

        /// <summary>Removes a value; true when this call removed it.</summary>
        Task<bool> RemoveAsync(string key, CancellationToken ct);
    }

    /// <summary>A store with expiring values and an atomic set-if-absent.</summary>
    public interface IPluginStoreAdvanced : IPluginStore
    {
        /// <summary>Sets a value that lapses after <paramref name="expiry"/>.</summary>
        Task SetAsync(string key, string value, TimeSpan expiry, CancellationToken ct);

        /// <summary>Sets a lapsing value only when none is held; true when this call set it.</summary>
        Task<bool> SetIfAbsentAsync(string key, string value, TimeSpan expiry, CancellationToken ct);
    }
}

namespace Hostpanel.Sdk.Plugins.Diagnostics
{
    /// <summary>Marks a member the host masks in printed records (the masking is not rebuilt here).</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class SecretMemberAttribute : Attribute;
}
