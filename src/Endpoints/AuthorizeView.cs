using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Xero.Endpoints;

/// <summary>The Xero consent page the administrator's browser is sent to.</summary>
/// <param name="AuthorizeUrl">The consent URL, carrying a fresh single-use state.</param>
public sealed record AuthorizeView(
    [property: JsonPropertyName("authorizeUrl")] string AuthorizeUrl);
