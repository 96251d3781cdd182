using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Xero.Endpoints;

/// <summary>
/// The Xero connection, as the UI sees it - connected plus organisation name and tenant id, or
/// disconnected with the name and id blank.
/// The UI branches on <paramref name="Status"/> - canonical values <c>connected</c>/<c>notConnected</c>,
/// nothing localised into logic. No secret is ever projected here.
/// </summary>
/// <param name="Status">Canonical <c>connected</c> or <c>notConnected</c>.</param>
/// <param name="Organisation">On the Xero tenant; blank while disconnected.</param>
/// <param name="TenantId">On the Xero tenant; blank while disconnected.</param>
public sealed record ConnectionView(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("organisation")] string Organisation,
    [property: JsonPropertyName("tenantId")] string TenantId);
