using Renrelia.Hostpanel.Plugins.Xero.Security;
using Microsoft.Extensions.Configuration;
using static Renrelia.Hostpanel.Plugins.Xero.Settings.SettingKeys;

namespace Renrelia.Hostpanel.Plugins.Xero.Settings;

/// <summary>Builds <see cref="XeroSettings"/> from the configuration the services hand to every action.</summary>
public static class SettingsReader
{
    /// <summary>Reads the settings.</summary>
    /// <param name="configuration">The configuration.</param>
    /// <returns>The settings.</returns>
    /// <exception cref="InvalidOperationException">A required value is missing or malformed.</exception>
    public static XeroSettings Read(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        string clientId = ReadCredential(configuration, ClientId);
        string clientSecret = ReadCredential(configuration, ClientSecret);
        string webhookKey = ReadCredential(configuration, WebhookKey);
        string tokenKey = ReadCredential(configuration, TokenKey);
        // Runs after ReadCredential, so a key with spaces or control characters is reported as
        // malformed before IsValidKey sees it.
        if (!TokenProtector.IsValidKey(tokenKey))
        {
            throw new InvalidOperationException($"The '{TokenKey}' setting must be 32 random bytes in base64.");
        }

        // The callback address must be an absolute https address without user information or fragment.
        if (!Uri.TryCreate(configuration[PathOf(RedirectUri)]?.Trim(), UriKind.Absolute, out Uri? redirectUri) ||
            redirectUri.Scheme != Uri.UriSchemeHttps || redirectUri.UserInfo.Length != 0 ||
            redirectUri.Fragment.Length != 0)
        {
            // A missing setting reaches TryCreate as null and fails, so it gets this same message.
            throw new InvalidOperationException($"The '{RedirectUri}' setting must be an absolute https address.");
        }

        string? tenantId = configuration[PathOf(TenantId)]?.Trim();
        // Blank means no tenant is pinned. Otherwise only the hyphenated 36-character "D" form is
        // accepted, without braces.
        if (string.IsNullOrEmpty(tenantId))
        {
            tenantId = null;
        }
        else if (!Guid.TryParseExact(tenantId, "D", out _))
        {
            throw new InvalidOperationException($"The '{TenantId}' setting must be a Xero tenant id (a GUID).");
        }

        AccountMap accounts;
        try
        {
            // A missing setting parses as an empty map rather than failing.
            accounts = AccountMapParser.Parse(configuration[PathOf(SettingKeys.AccountMap)] ?? string.Empty);
        }
        catch (FormatException error)
        {
            throw new InvalidOperationException($"The '{SettingKeys.AccountMap}' setting is invalid. {error.Message}");
        }

        TaxMap taxes;
        try
        {
            taxes = TaxMapParser.Parse(configuration[PathOf(SettingKeys.TaxMap)] ?? string.Empty);
        }
        catch (FormatException error)
        {
            throw new InvalidOperationException($"The '{SettingKeys.TaxMap}' setting is invalid. {error.Message}");
        }

        return new XeroSettings(
            clientId,
            clientSecret,
            redirectUri,
            webhookKey,
            tokenKey,
            tenantId,
            accounts,
            taxes);
    }

    private const int MaxCredentialLength = 256;

    /// <summary>
    /// Reads a string the plugin sends verbatim, rejecting anything a header or a path could not carry and
    /// anything longer than the credential limit.
    /// </summary>
    /// <param name="configuration">The configuration.</param>
    /// <param name="key">The setting's name.</param>
    /// <returns>The trimmed value.</returns>
    private static string ReadCredential(IConfiguration configuration, string key)
    {
        string? value = configuration[PathOf(key)]?.Trim();
        // The value is trimmed first, so surrounding whitespace is allowed, but an inner space,
        // control character or non-ASCII character is not.
        if (string.IsNullOrEmpty(value) || value.Length > MaxCredentialLength || !value.All(IsVisibleAscii))
        {
            throw new InvalidOperationException($"The '{key}' setting is missing or malformed.");
        }

        return value;
    }

    /// <summary>
    /// Accepts 0x21 through 0x7E, so space, DEL and everything beyond ASCII fail.
    /// </summary>
    private static bool IsVisibleAscii(char character) => character is > ' ' and <= '~';
}
