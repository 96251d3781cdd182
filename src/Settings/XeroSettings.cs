using Hostpanel.Sdk.Plugins.Diagnostics;

namespace Renrelia.Hostpanel.Plugins.Xero.Settings;

/// <summary>
/// The installed Xero connection, as the panel stores it. Secret members are masked in the
/// record's printed form.
/// </summary>
public sealed partial record XeroSettings(
    string ClientId,
    [property: SecretMember] string ClientSecret,
    Uri RedirectUri,
    [property: SecretMember] string WebhookKey,
    [property: SecretMember] string TokenKey,
    string TenantId,
    AccountMap Accounts,
    TaxMap Taxes);
