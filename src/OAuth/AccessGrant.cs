using Hostpanel.Sdk.Plugins.Diagnostics;

namespace Renrelia.Hostpanel.Plugins.Xero.OAuth;

/// <summary>
/// A Xero API grant: the access token paired with the tenant to stamp in <c>xero-tenant-id</c>.
/// The token is masked in the record's printed form.
/// </summary>
/// <param name="AccessToken">The bearer token.</param>
/// <param name="TenantId">The tenant this grant is bound to.</param>
public sealed partial record AccessGrant([property: SecretMember] string AccessToken, string TenantId);
