using System.Text.Json;
using Hostpanel.Sdk.Plugins.Accounting;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Lifecycle;
using Microsoft.AspNetCore.Http;
using Renrelia.Hostpanel.Plugins.Xero.Settings;
using Renrelia.Hostpanel.Plugins.Xero.Sync;
using Xero.StandIn;

namespace Renrelia.Hostpanel.Plugins.Xero.Example;

/// <summary>
/// The host's part: configuration, store, transport and logger handed to XeroPlugin's public
/// constructor, its routes served over HTTP, billing events, status and billing documents.
/// </summary>
public static class Program
{
    /// <summary>The route templates the host serves for the plug-in, by area.</summary>
    public static readonly IReadOnlyDictionary<PluginArea, string[]> Templates = new Dictionary<PluginArea, string[]>
    {
        [PluginArea.Admin] = ["/connection", "/connection/authorize", "/connection/disconnect", "/invoices/{invoiceId}/sync", "/credit-notes/{creditNoteId}/sync", "/backfill", "/backfill/run", "/backfill/restart"],
        [PluginArea.Public] = ["/oauth/callback", "/webhooks"],
    };

    /// <summary>Starts the example host.</summary>
    public static void Main(string[] args)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
        IConfiguration configuration = builder.Configuration;
        WebApplication app = builder.Build();
        ILoggerFactory loggers = app.Services.GetRequiredService<ILoggerFactory>();

        using XeroServer xero = StandInFrom(configuration, TimeProvider.System, loggers.CreateLogger("Xero.StandIn"));
        string documentsFile = Path.Combine(builder.Environment.ContentRootPath, configuration["example:documentsFile"] ?? "documents.json");
        var host = new ExampleHost(JsonSerializer.Deserialize<List<BillingDocument>>(File.ReadAllText(documentsFile), ExampleHost.Json) ?? []);
        using var plugin = new XeroPlugin(configuration, new InMemoryPluginStore(TimeProvider.System), new HandlerTransport(xero), loggers.CreateLogger<XeroPlugin>());

        string prefix = "/" + SettingKeys.PluginId;
        app.Map("/admin" + prefix + "/{**path}", (HttpContext context) => ServeAsync(plugin, host, PluginArea.Admin, context));
        app.Map("/public" + prefix + "/{**path}", (HttpContext context) => ServeAsync(plugin, host, PluginArea.Public, context));
        app.MapPost("/events", async (HttpContext context) =>
        {
            BillingDocumentEvent billingEvent = await context.Request.ReadFromJsonAsync<BillingDocumentEvent>(ExampleHost.Json, context.RequestAborted)
                ?? throw new BadHttpRequestException("An event is required.");
            host.Record(billingEvent.Document);
            try
            {
                await plugin.OnBillingDocumentEventAsync(billingEvent, context.RequestAborted);
                return Results.Json(new { outcome = "done" });
            }
            catch (XeroSyncPendingException pending)
            {
                // The host delivers the event again later.
                return Results.Json(new { outcome = "retry", kind = pending.Kind.ToString(), documentId = pending.DocumentId, state = pending.State.ToString(), code = pending.ErrorCode }, statusCode: 503);
            }
        });
        app.MapGet("/status", async (CancellationToken ct) =>
        {
            PluginStatusReport report = await plugin.GetStatusAsync(ct);
            return Results.Json(new { health = report.Health.ToString(), message = report.Message });
        });

        // The person's browser at Xero's consent page, which the stand-in serves in this process.
        var browser = new HttpClient(xero, disposeHandler: false);
        app.MapGet("/xero-login/{**path}", async (string path, HttpContext context) =>
        {
            using HttpResponseMessage page = await browser.GetAsync("https://login.xero.com/" + path + context.Request.QueryString, context.RequestAborted);
            if (page.Headers.Location is { } location)
            {
                context.Response.Headers.Location = location.AbsoluteUri;
            }

            context.Response.StatusCode = (int)page.StatusCode;
            await page.Content.CopyToAsync(context.Response.Body, context.RequestAborted);
        });

        app.Run(configuration["example:urls"] ?? "http://127.0.0.1:5080");
    }

    /// <summary>The Xero stand-in for the app the settings name and the organisations the example lists.</summary>
    public static XeroServer StandInFrom(IConfiguration configuration, TimeProvider time, ILogger logger)
    {
        IEnumerable<XeroOrganisation> organisations = configuration.GetSection("example:xero:organisations").GetChildren()
            .Select(section => new XeroOrganisation(section["name"]!, section["tenantId"]!, section.GetSection("accounts").GetChildren().Select(code => code.Value!)));
        return new XeroServer(
            configuration[SettingKeys.PathOf(SettingKeys.ClientId)]!,
            configuration[SettingKeys.PathOf(SettingKeys.ClientSecret)]!,
            new Uri(configuration[SettingKeys.PathOf(SettingKeys.RedirectUri)]!),
            organisations,
            time,
            logger);
    }

    /// <summary>The call the host hands the plug-in for a request under an area's prefix.</summary>
    public static PluginCall CallOf(PluginArea area, string method, string path, IEnumerable<KeyValuePair<string, string[]>> query, IEnumerable<KeyValuePair<string, string[]>> headers, byte[] body, ExampleHost host)
    {
        string[] segments = path.Trim('/').Split('/');
        var values = new Dictionary<string, string>();
        // The first template whose segments all match gives the route; an unknown path goes as it came.
        string route = Templates[area].FirstOrDefault(template =>
        {
            string[] parts = template.Trim('/').Split('/');
            values.Clear();
            for (int i = 0; i < parts.Length && parts.Length == segments.Length; i++)
            {
                if (parts[i].StartsWith('{'))
                {
                    values[parts[i][1..^1]] = Uri.UnescapeDataString(segments[i]);
                }
                else if (parts[i] != segments[i])
                {
                    return false;
                }
            }

            return parts.Length == segments.Length;
        }) ?? "/" + path.Trim('/');
        return new PluginCall
        {
            Area = area,
            Method = Enum.TryParse(method, ignoreCase: true, out PluginRouteMethod parsed) ? parsed : (PluginRouteMethod)(-1),
            Route = route,
            RouteValues = values,
            Query = query.ToDictionary(pair => pair.Key, pair => (IReadOnlyList<string>)pair.Value),
            Headers = headers.ToDictionary(pair => pair.Key, pair => (IReadOnlyList<string>)pair.Value, StringComparer.OrdinalIgnoreCase),
            Body = body,
            Host = host,
        };
    }

    private static async Task ServeAsync(XeroPlugin plugin, ExampleHost host, PluginArea area, HttpContext context)
    {
        using var buffer = new MemoryStream();
        await context.Request.Body.CopyToAsync(buffer, context.RequestAborted);
        PluginCall call = CallOf(
            area,
            context.Request.Method,
            (string?)context.Request.RouteValues["path"] ?? string.Empty,
            context.Request.Query.Select(pair => KeyValuePair.Create(pair.Key, pair.Value.Select(value => value ?? string.Empty).ToArray())),
            context.Request.Headers.Select(pair => KeyValuePair.Create(pair.Key, pair.Value.Select(value => value ?? string.Empty).ToArray())),
            buffer.ToArray(),
            host);
        PluginReply reply = await plugin.HandleAsync(call, context.RequestAborted);
        context.Response.StatusCode = reply.Status;
        context.Response.ContentType = reply.ContentType;
        await context.Response.Body.WriteAsync(reply.Body, context.RequestAborted);
    }
}
