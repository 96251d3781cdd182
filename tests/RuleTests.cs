/*
 * These are unit tests for the parts the jobs rely on: the setting parsers and map lookups, token
 * sealing and webhook signatures, OAuth state and access tokens, the HTTP wrapper, rate gate and
 * reply reader, document building, and sync and backfill edge cases. Most tests build one part
 * directly and control time with a FakeTimeProvider. The sync tests go through Harness so they use
 * the plugin's own routes.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Hostpanel.Sdk.Plugins.Accounting;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Host;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;
using Renrelia.Hostpanel.Plugins.Xero.Example;
using Renrelia.Hostpanel.Plugins.Xero.OAuth;
using Renrelia.Hostpanel.Plugins.Xero.Security;
using Renrelia.Hostpanel.Plugins.Xero.Settings;
using Renrelia.Hostpanel.Plugins.Xero.Sync;
using Renrelia.Hostpanel.Plugins.Xero.Vendor;
using static Renrelia.Hostpanel.Plugins.Xero.Tests.Harness;

namespace Renrelia.Hostpanel.Plugins.Xero.Tests;

/// <summary>The rules and error paths the jobs rest on, grouped by part.</summary>
public sealed class SettingsRules
{
    [Fact]
    public void MapParsers_NameTheLineTheyRefuse()
    {
        Assert.Equal("Line 3 of the account map repeats a currency.", Assert.Throws<FormatException>(() => AccountMapParser.Parse("USD sales=200 bank=090\n# comment\nUSD bank=1 sales=2")).Message);
        // till is not one of the accepted keys, sales and bank.
        Assert.StartsWith("Line 2 of the account map has an unknown", Assert.Throws<FormatException>(() => AccountMapParser.Parse("USD sales=200 bank=090\nEUR sales=200 till=1")).Message);
        // The two sets are equal once order, case and rate format are ignored (1 and 1.0), so the
        // second line repeats the first.
        Assert.StartsWith("Line 2 of the tax map repeats a tax set", Assert.Throws<FormatException>(() => TaxMapParser.Parse("A = VAT|20|GB+City|1|\nB = city|1.0|+vat|20|GB")).Message);
        // A negative rate is refused.
        Assert.StartsWith("Line 1 of the tax map has an invalid tax", Assert.Throws<FormatException>(() => TaxMapParser.Parse("A = VAT|-5|GB")).Message);
        // SettingsReader names the setting and keeps the parser's line text. A lowercase currency
        // code is refused.
        Assert.Contains("'accountMap' setting is invalid. Line 1", Assert.Throws<InvalidOperationException>(() => SettingsReader.Read(Harness.Settings(new Dictionary<string, string?> { ["integration:xero:accountMap"] = "usd sales=1 bank=2" }))).Message);
    }

    [Fact]
    public void Maps_FindRegardlessOfOrderAndCase()
    {
        // The second tax has an empty last field, which means no region.
        TaxMap taxes = TaxMapParser.Parse("COMBO = VAT|20|GB+City|1.50|");
        // The lookup ignores order and case, treats 1.5 as equal to 1.50, and matches a null
        // region to an empty one.
        Assert.Equal("COMBO", taxes.Find([new TaxRule("city", 1.5m, null), new TaxRule("vat", 20m, "gb")]));
        // A document line with no taxes maps to UntaxedType.
        Assert.Equal(TaxMap.UntaxedType, taxes.Find([]));
        // A subset of a mapped set, here lacking City and the GB region, matches nothing and
        // returns null.
        Assert.Null(taxes.Find([new TaxRule("VAT", 20m, null)]));
        // A tab also separates fields, and lookup by currency ignores case.
        Assert.Equal("091", AccountMapParser.Parse("EUR\tbank=091 sales=200").Find("eur")!.BankAccountCode);
    }
}

public sealed class SecurityRules
{
    /// <summary>
    /// A valid 32-byte key. The tests only need one good key and a second one that differs from it.
    /// </summary>
    private static readonly string Key = Convert.ToBase64String(new byte[32]);

    [Fact]
    public void TokenProtector_RoundTripsAndReadsATamperedOrForeignEnvelopeAsNull()
    {
        var protector = new TokenProtector(Key);
        string sealedText = protector.Protect("refresh-token");
        char[] tampered = sealedText.ToCharArray();
        // Changes one character near the end of the envelope, so the sealed content no longer
        // checks out.
        tampered[^3] = tampered[^3] == 'A' ? 'B' : 'A';

        Assert.Equal("refresh-token", protector.Unprotect(sealedText));
        Assert.Null(protector.Unprotect(new string(tampered)));
        // An envelope sealed under another key also reads as null, not as an exception.
        Assert.Null(new TokenProtector(Convert.ToBase64String(Enumerable.Repeat((byte)1, 32).ToArray())).Unprotect(sealedText));
        // The first three characters are the envelope's prefix. Replacing them with "v2." makes
        // the envelope unreadable.
        Assert.Null(protector.Unprotect("v2." + sealedText[3..]));
        // A key has to decode to exactly 32 bytes; 33 is refused.
        Assert.False(TokenProtector.IsValidKey(Convert.ToBase64String(new byte[33])));
    }

    [Fact]
    public void WebhookSignature_RefusesMalformedOrWrongLengthSignatures()
    {
        byte[] body = Encoding.UTF8.GetBytes("{}");
        string good = WebhookSignature.Compute("key", body);

        // Whitespace around the signature is ignored.
        Assert.True(WebhookSignature.IsValid("key", body, " " + good + " "));
        Assert.False(WebhookSignature.IsValid("other", body, good));
        // Valid base64 that decodes to 33 bytes is refused because of its length.
        Assert.False(WebhookSignature.IsValid("key", body, Convert.ToBase64String(new byte[33])));
        Assert.False(WebhookSignature.IsValid("key", body, "not base64!"));
        Assert.False(WebhookSignature.IsValid("key", body, null));
        // An empty key throws instead of returning false.
        Assert.Throws<ArgumentException>(() => WebhookSignature.IsValid("", body, good));
    }
}

public sealed class OAuthRules
{
    [Fact]
    public async Task OAuthStateStore_IsSingleUseTimeBoxedAndBounded()
    {
        var time = new FakeTimeProvider(DateTimeOffset.UtcNow);
        var states = new OAuthStateStore(new InMemoryPluginStore(time), time);
        // Two states issued: one is consumed, the other is left to expire.
        string state = await states.IssueAsync(CancellationToken.None);
        string lapsing = await states.IssueAsync(CancellationToken.None);

        Assert.True(await states.ConsumeAsync(state, CancellationToken.None));
        // A state can be consumed once only.
        Assert.False(await states.ConsumeAsync(state, CancellationToken.None));
        // An overlong state is refused without a store hit.
        Assert.False(await states.ConsumeAsync(new string('a', 65), CancellationToken.None));
        // After exactly Lifetime has passed, an unused state is no longer accepted.
        time.Advance(OAuthStateStore.Lifetime);
        Assert.False(await states.ConsumeAsync(lapsing, CancellationToken.None));
    }

    [Fact]
    public async Task AccessTokenProvider_KeepsAFreshTokenAndReusesAnotherCallersRefresh()
    {
        var time = new FakeTimeProvider(DateTimeOffset.UtcNow);
        using var harness = new Harness(time: time);
        await harness.ConnectAsync();
        // Each provider has its own XeroHttp and AccessTokenProvider but shares harness.Store, in
        // the same way separate processes share one store.
        AccessTokenProvider ProcessProvider()
        {
            var http = new XeroHttp(new HandlerTransport(harness.Hook), time, XeroHttp.DefaultTimeout);
            var tokens = new TokenStore(harness.Store, new TokenProtector(harness.Configuration["integration:xero:tokenKey"]!));
            return new AccessTokenProvider(tokens, new XeroIdentityClient(http, XeroEndpoints.Production, "EXRUXVK0AKFQZT3LT", "example-client-secret"), time, NullLogger.Instance);
        }

        using AccessTokenProvider first = ProcessProvider(), second = ProcessProvider();
        AccessGrant held = (await first.GetAsync(CancellationToken.None))!;
        // The second provider returns the grant the first one read, without a refresh.
        Assert.Equal(held, await second.GetAsync(CancellationToken.None));
        // Marks the request count, so that exactly one refresh can be counted afterwards.
        int tokenCalls = harness.Hook.Requests.Count;

        time.Advance(TimeSpan.FromMinutes(29));
        AccessGrant renewed = (await first.GetAsync(CancellationToken.None))!;
        // The second process was refused the old token; it takes the first one's refresh instead of spending the rotated token again.
        Assert.Equal(renewed, await second.RefreshAfterRefusalAsync(held.AccessToken, CancellationToken.None));
        Assert.NotEqual(held.AccessToken, renewed.AccessToken);
        // Only one token request was made, so the second provider did not refresh on its own.
        Assert.Equal(tokenCalls + 1, harness.Hook.Requests.Count);
    }
}

public sealed class VendorRules
{
    /// <summary>
    /// Builds an XeroHttp with a 20 second timeout over an interceptor whose answer replaces the
    /// reply.
    /// </summary>
    private static (XeroHttp Http, Interceptor Handler) Http(FakeTimeProvider time, Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage?>> answer)
    {
        var handler = new Interceptor(new HttpClientHandler()) { Answer = answer };
        return (new XeroHttp(new HandlerTransport(handler), time, TimeSpan.FromSeconds(20)), handler);
    }

    /// <summary>
    /// The second argument is the base address the reply must stay within.
    /// </summary>
    private static Task<VendorResponse> GetAsync(XeroHttp http)
        => http.SendAsync(new HttpRequestMessage(HttpMethod.Get, "https://api.xero.com/api.xro/2.0/Contacts"), new Uri("https://api.xero.com/"), CancellationToken.None);

    [Fact]
    public async Task XeroHttp_TurnsEachTransportFailureIntoAFault()
    {
        var time = new FakeTimeProvider(DateTimeOffset.UtcNow);
        // Each answer has to fail with XeroApiException; this returns its fault.
        async Task<XeroFault> FaultOf(Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage?>> answer)
            => (await Assert.ThrowsAsync<XeroApiException>(() => GetAsync(Http(time, answer).Http))).Fault;

        // A redirect is not followed. It is read as an unreadable reply.
        Assert.Equal(XeroFault.UnreadableReply, await FaultOf((_, _) => Task.FromResult<HttpResponseMessage?>(new HttpResponseMessage(HttpStatusCode.Found))));
        // A reply whose request was sent to a host outside the base address counts as a transport
        // fault.
        Assert.Equal(XeroFault.Transport, await FaultOf((_, _) => Task.FromResult<HttpResponseMessage?>(new HttpResponseMessage { RequestMessage = new HttpRequestMessage(HttpMethod.Get, "https://evil.example/") })));
        // A body one byte over 512 KiB is refused as unreadable.
        Assert.Equal(XeroFault.UnreadableReply, await FaultOf((_, _) => Task.FromResult<HttpResponseMessage?>(new HttpResponseMessage { Content = new ByteArrayContent(new byte[(512 * 1024) + 1]) })));
        Assert.Equal(XeroFault.TimedOut, await FaultOf(async (_, ct) =>
        {
            // Passing the 20 second timeout on the fake clock cancels ct, which ends the infinite
            // delay with TimedOut.
            time.Advance(TimeSpan.FromSeconds(21));
            await Task.Delay(Timeout.Infinite, ct);
            return null;
        }));
        // FaultOf maps status codes directly: 401 and 403 to Unauthorized, 429 to RateLimited, 503
        // to ServerError, and 409 to Rejected.
        Assert.Equal(
            [XeroFault.Unauthorized, XeroFault.Unauthorized, XeroFault.RateLimited, XeroFault.ServerError, XeroFault.Rejected],
            new[] { 401, 403, 429, 503, 409 }.Select(XeroHttp.FaultOf));
    }

    [Fact]
    public async Task XeroHttp_ReadsTheRateHeadersWithinBounds()
    {
        var time = new FakeTimeProvider(DateTimeOffset.UtcNow);
        var reply = new HttpResponseMessage(HttpStatusCode.TooManyRequests);
        reply.Headers.RetryAfter = new RetryConditionHeaderValue(TimeSpan.FromDays(2));
        reply.Headers.TryAddWithoutValidation("X-MinLimit-Remaining", "-1");
        // A 429 comes back as a response rather than being thrown, so the rate gate can read it.
        VendorResponse read = await GetAsync(Http(time, (_, _) => Task.FromResult<HttpResponseMessage?>(reply)).Http);

        // A Retry-After of two days is capped at one day, and a negative remaining count is read
        // as unknown.
        Assert.Equal((429, TimeSpan.FromDays(1), (int?)null), (read.Status, read.RetryAfter, read.MinLimitRemaining));
    }

    [Fact]
    public async Task XeroRateGate_PausesOn429AndZeroRemainingAndNeverShortens()
    {
        var time = new FakeTimeProvider(DateTimeOffset.UtcNow);
        using var gate = new XeroRateGate(time);
        gate.Observe(new VendorResponse(429, default, TimeSpan.FromSeconds(30)));
        // A later, shorter Retry-After leaves the 30 second pause as it is.
        gate.Observe(new VendorResponse(429, default, TimeSpan.FromSeconds(5)));
        time.Advance(TimeSpan.FromSeconds(29));
        // At 29 seconds the gate refuses and reports the one second that is left.
        Assert.Equal(TimeSpan.FromSeconds(1), (await Assert.ThrowsAsync<XeroApiException>(() => gate.EnterAsync(CancellationToken.None))).RetryAfter);

        time.Advance(TimeSpan.FromSeconds(1));
        (await gate.EnterAsync(CancellationToken.None)).Dispose();
        // A success with zero calls remaining also pauses the gate.
        gate.Observe(new VendorResponse(200, default, MinLimitRemaining: 0));
        time.Advance(TimeSpan.FromSeconds(59));
        // It is still refused after 59 seconds, so that pause lasts at least a minute.
        Assert.Equal(XeroFault.RateLimited, (await Assert.ThrowsAsync<XeroApiException>(() => gate.EnterAsync(CancellationToken.None))).Fault);
    }

    [Fact]
    public void AccountingReplyReader_PassesOverDeadItemsAndReadsXerosValidationText()
    {
        byte[] invoices = Encoding.UTF8.GetBytes("{\"Invoices\":[{\"InvoiceID\":\"a\",\"Status\":\"VOIDED\"},{\"InvoiceID\":\"b\",\"Status\":\"AUTHORISED\"}]}");
        // ReadFirstId returns the first item whatever its status, while ReadFirstLiveId skips the
        // VOIDED one.
        Assert.Equal(("a", "b"), (AccountingReplyReader.ReadFirstId(invoices, "Invoices", "InvoiceID"), AccountingReplyReader.ReadFirstLiveId(invoices, "Invoices", "InvoiceID")));
        // Takes the first nested validation message instead of the generic top-level one.
        Assert.Equal("Bad code", AccountingReplyReader.ReadValidationMessage(Encoding.UTF8.GetBytes("{\"Message\":\"A validation exception occurred\",\"Elements\":[{\"ValidationErrors\":[{\"Message\":\"Bad code\"}]}]}")));
        // A body that is not JSON throws with UnreadableReply.
        Assert.Equal(XeroFault.UnreadableReply, Assert.Throws<XeroApiException>(() => AccountingReplyReader.ReadFirstId(Encoding.UTF8.GetBytes("<html>"), "Invoices", "InvoiceID")).Fault);
    }
}

public sealed class DocumentBuilderRules
{
    /// <summary>
    /// Builds a line with the given unit amount and tax; every other field is fixed.
    /// </summary>
    private static LineDraft Line(decimal unit, decimal tax) => new("x", 1m, unit, 0m, "200", "OUTPUT", tax);

    [Fact]
    public void RefundCreditNote_SpreadsTheRefundAndLeavesTheRemainderOnTheLastLine()
    {
        BillingDocument invoice = Document(9);
        var refund = new RefundEntry(4, 10m, DateTimeOffset.UnixEpoch, null, null, false);

        // The three priced lines share the refund of 10 as 3.33, 3.33 and 3.34, and the zero line
        // is left out.
        SalesDocumentDraft spread = DocumentBuilder.RefundCreditNote(invoice, refund, "c", [Line(25m, 5m), Line(25m, 5m), Line(25m, 5m), Line(0m, 0m)])!;
        Assert.Equal([3.33m, 3.33m, 3.34m], spread.Lines.Select(line => line.UnitAmount));
        // The last line's tax is 0.56.
        Assert.Equal(0.56m, spread.Lines[2].TaxAmount);
        // The number is HP-, the invoice id, -R and the refund id.
        Assert.Equal("HP-9-R4", spread.Number);

        // Tax-inclusive prices are already gross: 60 and 40 share a refund of 10 as 6 and 4.
        SalesDocumentDraft inclusive = DocumentBuilder.RefundCreditNote(invoice with { TaxInclusive = true }, refund, "c", [Line(60m, 10m), Line(40m, 5m)])!;
        Assert.Equal([6m, 4m], inclusive.Lines.Select(line => line.UnitAmount));
        // If no line has a price, there is nothing to spread, and the result is null.
        Assert.Null(DocumentBuilder.RefundCreditNote(invoice, refund, "c", [Line(0m, 0m)]));
    }

    [Fact]
    public void Contact_CleansTextAndKeepsClientsApart()
    {
        // The name is trimmed and its control character dropped. The blank email and the blank
        // address line both become null.
        ContactDraft contact = DocumentBuilder.Contact(new BillingParty { ClientId = 42, DisplayName = " Acme\u0007 ", Email = "   ", Address = new BillingAddress { Line1 = " " } });
        Assert.Equal(("Acme (HP-C42)", null, null), (contact.Name, contact.Email, contact.Address));
        // A client with no display name gets "Client", still followed by the id suffix.
        Assert.Equal("Client (HP-C1)", DocumentBuilder.Contact(new BillingParty { ClientId = 1 }).Name);
    }

    [Fact]
    public void Lines_RefuseAnUnmappedTaxSet()
    {
        BillingDocument invoice = Document(9);
        var map = new CurrencyAccounts("USD", "200", "090");
        // The exception text names the unmapped set, so it can be added to the tax map.
        Assert.Equal("VAT 20% GB", Assert.Throws<TaxNotMappedException>(() => DocumentBuilder.Lines(invoice, map, TaxMapParser.Parse("OTHER = VAT|21|GB"))).Message);
        // The same set written in lowercase and with 20.0 finds OUTPUT.
        Assert.Equal("OUTPUT", DocumentBuilder.Lines(invoice, map, TaxMapParser.Parse("OUTPUT = vat|20.0|GB")).Single().TaxType);
    }
}

public sealed class SyncRules
{
    [Fact]
    public async Task InvoiceSync_ASettledVersionSendsNothing()
    {
        using var harness = new Harness();
        await harness.ConnectAsync();
        await harness.SendAsync(BillingDocumentEventKind.InvoiceIssued, Document(1));
        int sent = harness.Hook.Requests.Count;

        // The same document at the same version again sends no requests.
        await harness.SendAsync(BillingDocumentEventKind.InvoiceIssued, Document(1));

        Assert.Equal(sent, harness.Hook.Requests.Count);
    }

    [Fact]
    public async Task InvoiceSync_AnAmbiguousReversalDeletesNothing()
    {
        using var harness = new Harness();
        await harness.ConnectAsync();
        var paid = new BillingPayment { PaymentId = 1, Amount = 10m, Currency = "USD" };
        // Two payments of 10 and a reversal of 10: either payment could be the one reversed.
        BillingPayment[] payments = [paid, paid with { PaymentId = 2 }, paid with { PaymentId = 3, IsReversal = true }];

        await harness.SendAsync(BillingDocumentEventKind.PaymentReversed, Document(1) with { Payments = payments }, payments[2]);

        // Because the match is ambiguous, every payment stays AUTHORISED, and the row records
        // reversalUnmatched.
        Assert.All(harness.Demo.Payments.Values, payment => Assert.Equal("AUTHORISED", (string?)payment["Status"]));
        Assert.Equal("reversalUnmatched", Json(await harness.CallAsync(PluginArea.Admin, "GET", "/invoices/1/sync")).GetProperty("lastError").GetString());
    }

    [Fact]
    public async Task Backfill_KeepsItsCursorWhenAPageFailsAndRefusesASecondRun()
    {
        using var harness = new Harness(documents: Enumerable.Range(1, 25).Select(id => Document(id)));
        await harness.ConnectAsync();
        // Wraps the harness host so the test can refuse the page read or hold it.
        var host = new GatedHost(harness.Host);
        // Passes the wrapped host explicitly on each backfill call.
        Task<PluginReply> Run() => harness.Plugin.HandleAsync(new PluginCall { Area = PluginArea.Admin, Method = PluginRouteMethod.Post, Route = "/backfill/run", Host = host }, CancellationToken.None);

        await Run();
        await Run();
        host.Refuse = true;
        // A host refusal becomes 403, and the cursor stays where it was.
        Assert.Equal(403, (await Run()).Status);
        host.Refuse = false;
        host.Gate = new TaskCompletionSource();
        Task<PluginReply> running = Run();
        // While one run is held, another run or a restart gets 409.
        Assert.Equal(409, (await Run()).Status);
        Assert.Equal(409, (await harness.CallAsync(PluginArea.Admin, "POST", "/backfill/restart")).Status);
        host.Gate.SetResult();

        // The refused page was read again from the kept cursor: 20 then 5 invoices, each once.
        var finished = Json(await running);
        Assert.Equal(("done", 25), (finished.GetProperty("phase").GetString(), finished.GetProperty("documents").GetInt32()));
        Assert.Equal(25, harness.Demo.Invoices.Count);
    }

    [Fact]
    public async Task Backfill_WithoutTheHostsApiIsUnavailable()
    {
        using var harness = new Harness();
        // A call with no Host cannot read documents and is answered 501.
        PluginReply reply = await harness.Plugin.HandleAsync(new PluginCall { Area = PluginArea.Admin, Method = PluginRouteMethod.Post, Route = "/backfill/run" }, CancellationToken.None);
        Assert.Equal((501, "XERO_BACKFILL_UNAVAILABLE"), (reply.Status, Json(reply).GetProperty("code").GetString()));
    }

    /// <summary>The example host's documents behind a switch that refuses access or holds a page.</summary>
    private sealed class GatedHost(ExampleHost inner) : IPluginHostBillingDocumentsApi
    {
        /// <summary>
        /// When set, every page read throws the host's access exception.
        /// </summary>
        public bool Refuse { get; set; }

        /// <summary>
        /// When set, each page read waits until the test completes this source.
        /// </summary>
        public TaskCompletionSource? Gate { get; set; }

        public async Task<BillingDocumentPage> GetBillingDocumentsAsync(BillingDocumentQuery query, CancellationToken ct)
        {
            if (Refuse)
            {
                throw new PluginHostAccessException("Billing documents are not shared with this plug-in.");
            }

            // The wait happens before the read, so the run is held in progress until the test
            // releases it.
            await (Gate?.Task ?? Task.CompletedTask);
            return await inner.GetBillingDocumentsAsync(query, ct);
        }
    }
}
