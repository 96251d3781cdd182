// Stand-in for the host panel's plugin SDK (Hostpanel.Sdk.Plugins.Endpoints), which no registry
// serves: only the contract types and members the plug-in uses.
using System.Text.Json;

namespace Hostpanel.Sdk.Plugins.Endpoints;

/// <summary>A plug-in that answers routes the host serves for it.</summary>
public interface IPluginEndpoints
{
    /// <summary>Answers one call.</summary>
    Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct);
}

/// <summary>Where a route is served.</summary>
public enum PluginArea
{
    /// <summary>Behind the panel's administrator sign-in.</summary>
    Admin,
    /// <summary>Open to anyone.</summary>
    Public,
}

/// <summary>The HTTP method of a call.</summary>
public enum PluginRouteMethod
{
    /// <summary>GET.</summary>
    Get,
    /// <summary>POST.</summary>
    Post,
    /// <summary>PUT.</summary>
    Put,
    /// <summary>DELETE.</summary>
    Delete,
}

/// <summary>One call the host hands to a plug-in.</summary>
public sealed record PluginCall
{
    /// <summary>The area.</summary>
    public PluginArea Area { get; init; }
    /// <summary>The method.</summary>
    public PluginRouteMethod Method { get; init; }
    /// <summary>The route template matched, e.g. <c>/invoices/{invoiceId}/sync</c>.</summary>
    public string Route { get; init; } = string.Empty;
    /// <summary>The template's values.</summary>
    public IReadOnlyDictionary<string, string> RouteValues { get; init; } = new Dictionary<string, string>();
    /// <summary>The query values.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> Query { get; init; } = new Dictionary<string, IReadOnlyList<string>>();
    /// <summary>The headers, keyed case-insensitively.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> Headers { get; init; } = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
    /// <summary>The raw body.</summary>
    public ReadOnlyMemory<byte> Body { get; init; }
    /// <summary>The host, with the APIs it offers.</summary>
    public IPluginHost? Host { get; init; }
}

/// <summary>What a plug-in answers.</summary>
public sealed record PluginReply(int Status, string ContentType, ReadOnlyMemory<byte> Body)
{
    /// <summary>A 200 with the value as JSON.</summary>
    public static PluginReply Json(object value)
        => new(200, "application/json; charset=utf-8", JsonSerializer.SerializeToUtf8Bytes(value, value.GetType()));

    /// <summary>A reply with the bytes as given.</summary>
    public static PluginReply Raw(int status, ReadOnlyMemory<byte> body, string contentType) => new(status, contentType, body);

    /// <summary>A problem reply naming a code.</summary>
    public static PluginReply Problem(int status, string code, string? detail)
        => new(status, "application/problem+json", JsonSerializer.SerializeToUtf8Bytes(new { status, code, detail }));
}
