using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Renrelia.Hostpanel.Plugins.Xero.Vendor;

namespace Renrelia.Hostpanel.Plugins.Xero.OAuth;

/// <summary>
/// Xero's identity calls: the code exchange and the refresh at the token endpoint, made with the
/// client credentials, and the list of tenants a grant reaches.
/// </summary>
public sealed class XeroIdentityClient
{
    private readonly XeroHttp _http;
    private readonly XeroEndpoints _endpoints;
    private readonly string _basicCredentials;

    /// <summary>Creates the client for one OAuth app.</summary>
    public XeroIdentityClient(XeroHttp http, XeroEndpoints endpoints, string clientId, string clientSecret)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(endpoints);
        ArgumentException.ThrowIfNullOrEmpty(clientId);
        ArgumentException.ThrowIfNullOrEmpty(clientSecret);
        _http = http;
        _endpoints = endpoints;
        _basicCredentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(clientId + ":" + clientSecret));
    }

    /// <summary>Spends an authorisation code for the first token pair.</summary>
    /// <exception cref="XeroApiException">GrantRefused when Xero refuses the code; any other fault as it comes.</exception>
    public Task<TokenGrant> ExchangeCodeAsync(string code, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(code);
        return RequestTokenAsync(new Dictionary<string, string> { ["grant_type"] = "authorization_code", ["code"] = code }, ct);
    }

    /// <summary>Spends a refresh token for a new pair; Xero retires the spent one.</summary>
    /// <exception cref="XeroApiException">GrantRefused when Xero refuses the token; any other fault as it comes.</exception>
    public Task<TokenGrant> RefreshAsync(string refreshToken, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(refreshToken);
        return RequestTokenAsync(new Dictionary<string, string> { ["grant_type"] = "refresh_token", ["refresh_token"] = refreshToken }, ct);
    }

    /// <summary>The tenants the access token was granted.</summary>
    public async Task<IReadOnlyList<XeroTenant>> ListTenantsAsync(string accessToken, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(accessToken);
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_endpoints.ApiOrigin, "connections"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        VendorResponse reply = await _http.SendAsync(request, _endpoints.ApiOrigin, ct);
        if (reply.Status is < 200 or >= 300)
        {
            throw new XeroApiException(XeroHttp.FaultOf(reply.Status));
        }

        try
        {
            using var document = JsonDocument.Parse(reply.Body);
            return document.RootElement.EnumerateArray()
                .Select(item => new XeroTenant(
                    item.GetProperty("tenantId").GetString(),
                    AccountingReplyReader.TextOf(item, "tenantName"),
                    item.GetProperty("tenantType").GetString()))
                .ToList();
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException)
        {
            throw new XeroApiException(XeroFault.UnreadableReply);
        }
    }

    private async Task<TokenGrant> RequestTokenAsync(Dictionary<string, string> form, CancellationToken ct)
    {
        Uri origin = _endpoints.IdentityOrigin;
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(origin, "connect/token"))
        {
            Content = new FormUrlEncodedContent(form),
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", _basicCredentials);
        VendorResponse reply = await _http.SendAsync(request, origin, ct);

        // 400 and 401 are the token endpoint's refusals: invalid_grant, an unknown client or a
        // wrong secret. The OAuth error code is kept for the administrator.
        if (reply.Status is 400 or 401)
        {
            throw new XeroApiException(XeroFault.GrantRefused, ReadError(reply.Body));
        }

        if (reply.Status is < 200 or >= 300)
        {
            throw new XeroApiException(XeroHttp.FaultOf(reply.Status));
        }

        try
        {
            using var document = JsonDocument.Parse(reply.Body);
            JsonElement root = document.RootElement;
            string? accessToken = root.GetProperty("access_token").GetString();
            string? refreshToken = root.GetProperty("refresh_token").GetString();
            int expiresIn = root.GetProperty("expires_in").GetInt32();
            if (string.IsNullOrEmpty(accessToken) || string.IsNullOrEmpty(refreshToken) || expiresIn <= 0)
            {
                throw new XeroApiException(XeroFault.UnreadableReply);
            }

            return new TokenGrant(accessToken, refreshToken, TimeSpan.FromSeconds(expiresIn));
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException or FormatException)
        {
            throw new XeroApiException(XeroFault.UnreadableReply);
        }
    }

    private static string? ReadError(ReadOnlyMemory<byte> body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && AccountingReplyReader.TextOf(document.RootElement, "error") is { } error
                ? AccountingReplyReader.Shorten(error)
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
