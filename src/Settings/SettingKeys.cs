namespace Renrelia.Hostpanel.Plugins.Xero.Settings;

/// <summary>The keys as the control panel writes them, grouped by integration.</summary>
public static class SettingKeys
{
    /// <summary>The plugin identifier shared with the webhook route.</summary>
    public const string PluginId = "xero";

    /// <summary>The OAuth client identifier.</summary>
    public const string ClientId = "clientId";

    /// <summary>The OAuth client secret.</summary>
    public const string ClientSecret = "clientSecret";

    /// <summary>The OAuth redirect address.</summary>
    public const string RedirectUri = "redirectUri";

    /// <summary>The shared secret Xero signs webhook bodies with.</summary>
    public const string WebhookKey = "webhookKey";

    /// <summary>The key that protects stored OAuth tokens.</summary>
    public const string TokenKey = "tokenKey";

    /// <summary>The Xero organisation to use, when the connecting user can reach more than one.</summary>
    public const string TenantId = "tenantId";

    /// <summary>The map from currency to Xero account.</summary>
    public const string AccountMap = "accountMap";

    /// <summary>The map from tax set to Xero tax type.</summary>
    public const string TaxMap = "taxMap";

    /// <summary>Gets the full configuration path of a setting.</summary>
    /// <param name="key">The suffix after the plugin name.</param>
    /// <returns>The configuration key of the setting.</returns>
    public static string PathOf(string key)
        => "integration:" + PluginId + ":" + key;
}
