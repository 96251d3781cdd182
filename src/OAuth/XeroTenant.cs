namespace Renrelia.Hostpanel.Plugins.Xero.OAuth;

/// <summary>One tenant a grant reaches, as Xero's connections list names it.</summary>
/// <param name="TenantId">The id sent as <c>xero-tenant-id</c>.</param>
/// <param name="TenantName">The organisation's name, or null.</param>
/// <param name="TenantType">The type; only <c>ORGANISATION</c> is connected.</param>
public sealed record XeroTenant(string TenantId, string? TenantName, string TenantType);
