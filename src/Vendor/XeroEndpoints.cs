namespace Renrelia.Hostpanel.Plugins.Xero.Vendor;

/// <summary>
/// Where the plugin reaches the vendor service.
/// </summary>
/// <remarks>
/// One place holds the three addresses: the page the owner is sent to, the token service, and the
/// accounting service.
/// </remarks>
/// <param name="AuthorizeUrl">
/// The page the owner consents on, sent in the browser.
/// </param>
/// <param name="IdentityOrigin">
/// The origin the token calls go to.
/// </param>
/// <param name="ApiOrigin">
/// The origin the accounting calls go to.
/// </param>
public sealed record XeroEndpoints(Uri AuthorizeUrl, Uri IdentityOrigin, Uri ApiOrigin)
{
    /// <summary>
    /// The addresses of the production Xero.
    /// </summary>
    public static readonly XeroEndpoints Production = new(
        AuthorizeUrl: new Uri("https://login.xero.com/identity/connect/authorize"),
        IdentityOrigin: new Uri("https://identity.xero.com/"),
        ApiOrigin: new Uri("https://api.xero.com/"));
}
