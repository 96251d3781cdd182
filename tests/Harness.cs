using System.Text;
using System.Text.Json;
using System.Web;
using Hostpanel.Sdk.Plugins.Accounting;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;
using Renrelia.Hostpanel.Plugins.Xero.Example;
using Renrelia.Hostpanel.Plugins.Xero.Settings;
using Renrelia.Hostpanel.Plugins.Xero.Vendor;
using Xero.StandIn;

namespace Renrelia.Hostpanel.Plugins.Xero.Tests;

/// <summary>XeroPlugin joined as the example host joins it: its settings, store, and a transport over the Xero stand-in.</summary>
internal sealed class Harness : IDisposable
{
    public Harness(IDictionary<string, string?>? settings = null, FakeTimeProvider? time = null, IEnumerable<BillingDocument>? documents = null)
    {
        Configuration = Settings(settings);
        TimeProvider clock = time ?? TimeProvider.System;
        Xero = Program.StandInFrom(Configuration, clock, NullLogger.Instance);
        Store = new InMemoryPluginStore(clock);
        Hook = new Interceptor(Xero);
        Host = new ExampleHost(documents ?? []);
        // Only a moving clock needs the internal constructor; everything else starts as the host starts it.
        Plugin = time is null
            ? new XeroPlugin(Configuration, Store, new HandlerTransport(Hook), NullLogger<XeroPlugin>.Instance)
            : new XeroPlugin(SettingsReader.Read(Configuration), XeroEndpoints.Production, new HandlerTransport(Hook), Store, time, NullLogger.Instance);
    }

    public IConfiguration Configuration { get; }

    public XeroServer Xero { get; }

    public InMemoryPluginStore Store { get; }

    public ExampleHost Host { get; }

    public XeroPlugin Plugin { get; }

    /// <summary>Sits in front of the stand-in: records what reaches it and can answer in its place.</summary>
    public Interceptor Hook { get; }

    public XeroOrganisation Demo => Xero.Organisations[0];

    /// <summary>The example's settings with the given ones over them.</summary>
    public static IConfiguration Settings(IDictionary<string, string?>? settings = null)
        => new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))
            .AddInMemoryCollection(settings ?? new Dictionary<string, string?>())
            .Build();

    public Task<PluginReply> CallAsync(PluginArea area, string method, string path, string query = "", IDictionary<string, string>? headers = null, string body = "")
    {
        // ParseQueryString skips a leading '?', so a Uri.Query such as "?code=a&state=b" from
        // ConnectAsync can be passed as is. A repeated key keeps all of its values.
        var values = HttpUtility.ParseQueryString(query);
        return Plugin.HandleAsync(
            Program.CallOf(
                area,
                method,
                path,
                values.AllKeys.Select(key => KeyValuePair.Create(key!, values.GetValues(key)!)),
                (headers ?? new Dictionary<string, string>()).Select(pair => KeyValuePair.Create(pair.Key, new[] { pair.Value })),
                Encoding.UTF8.GetBytes(body),
                Host),
            CancellationToken.None);
    }

    /// <summary>Starts a connection, consents at the stand-in, and follows its redirect to the callback.</summary>
    public async Task<PluginReply> ConnectAsync(string consent = "&share=Demo%20Company")
    {
        PluginReply authorize = await CallAsync(PluginArea.Admin, "POST", "/connection/authorize");
        string url = Json(authorize).GetProperty("authorizeUrl").GetString()!;
        using var browser = new HttpClient(Xero, disposeHandler: false);
        using HttpResponseMessage page = await browser.GetAsync(url + consent);
        return await CallAsync(PluginArea.Public, "GET", "/oauth/callback", page.Headers.Location!.Query);
    }

    public Task SendAsync(BillingDocumentEventKind kind, BillingDocument document, BillingPayment? payment = null, BillingRefund? refund = null)
    {
        Host.Record(document);
        // The key joins kind and version, so version 3 gives "<kind>-3". Sending the same kind and
        // version twice repeats the key.
        return Plugin.OnBillingDocumentEventAsync(new BillingDocumentEvent { Kind = kind, IdempotencyKey = kind + "-" + document.Version, Document = document, Payment = payment, Refund = refund }, CancellationToken.None);
    }

    public static string Text(PluginReply reply) => Encoding.UTF8.GetString(reply.Body.Span);

    public static JsonElement Json(PluginReply reply) => JsonDocument.Parse(reply.Body).RootElement;

    /// <summary>An invoice (or credit note) of client 7 in USD: one line of 10 × 12.00 with 20 % VAT.</summary>
    public static BillingDocument Document(int id, long version = 1, BillingDocumentKind kind = BillingDocumentKind.Invoice, string currency = "USD")
        => new()
        {
            Kind = kind,
            DocumentId = id,
            Version = version,
            Number = "INV-" + id,
            Status = BillingDocumentStatus.Issued,
            Client = new BillingParty { ClientId = 7, DisplayName = "Acme Hosting", Email = "billing@acme.example" },
            Currency = currency,
            IssuedAt = new DateTimeOffset(2026, 12, 1, 9, 0, 0, TimeSpan.Zero),
            UpdatedAt = new DateTimeOffset(2026, 12, 1, 9, 0, 0, TimeSpan.Zero),
            Lines = [new BillingDocumentLine { LineId = 1, Description = "Web hosting", Quantity = 10, UnitPrice = 12m, TaxAmount = 24m, Taxes = [new BillingTaxLine { Name = "VAT", Rate = 20, Jurisdiction = "GB" }] }],
        };

    internal sealed class Interceptor(HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        /// <summary>Answers in the stand-in's place when it returns a reply; null passes the call on.</summary>
        public Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage?>>? Answer { get; set; }

        public List<string> Requests { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Each entry holds the method, host and path without the query.
            Requests.Add(request.Method + " " + request.RequestUri!.Host + request.RequestUri.AbsolutePath);
            HttpResponseMessage? answer = Answer is null ? null : await Answer(request, cancellationToken);
            if (answer is null)
            {
                return await base.SendAsync(request, cancellationToken);
            }

            // A canned reply gets the request attached when it lacks one, as a real handler's
            // reply would have.
            answer.RequestMessage ??= request;
            return answer;
        }
    }

    public void Dispose()
    {
        Plugin.Dispose();
        Xero.Dispose();
    }
}
