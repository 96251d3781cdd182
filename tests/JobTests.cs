/*
 * These tests drive the plugin end to end, each through its own Harness that is disposed at the
 * end of the test, so no connection, token or sync row carries from one test to the next. A
 * typical test first connects through the consent callback. It then either calls admin or public
 * routes and checks the JSON reply, or sends billing events and checks the records the harness
 * keeps in Demo. Tests that involve token expiry, timeouts or rate windows pass a
 * FakeTimeProvider, so time moves only when they call Advance. JsonElementView at the end reads
 * the sync rows that the admin sync routes return.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Hostpanel.Sdk.Plugins.Accounting;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Microsoft.Extensions.Time.Testing;
using Renrelia.Hostpanel.Plugins.Xero.Sync;
using static Renrelia.Hostpanel.Plugins.Xero.Tests.Harness;

namespace Renrelia.Hostpanel.Plugins.Xero.Tests;

/// <summary>One short test a job of JOBS.md, through XeroPlugin as the host joins it.</summary>
public sealed class JobTests
{
    /// <summary>
    /// Shared template payment. Tests derive variants with `with`, changing PaymentId, Amount,
    /// Currency or IsReversal, so the shared value itself is never altered between tests.
    /// </summary>
    private static readonly BillingPayment Payment = new() { PaymentId = 31, Amount = 50m, Currency = "USD", ReceivedAt = new DateTimeOffset(2026, 12, 2, 10, 0, 0, TimeSpan.Zero) };

    /// <summary>
    /// Builds a canned reply for Hook.Answer. The answers in these tests return null for requests
    /// they leave alone, and those requests still succeed, so null lets a request go through while
    /// a message replaces the real reply.
    /// </summary>
    private static Task<HttpResponseMessage?> Reply(HttpStatusCode status, string body = "{}")
        => Task.FromResult<HttpResponseMessage?>(new HttpResponseMessage(status) { Content = new StringContent(body) });

    /// <summary>
    /// Reads a document's sync row from an admin route and wraps it so fields compare as text, with
    /// JSON null read as null.
    /// </summary>
    private static async Task<JsonElementView> RowAsync(Harness harness, string path)
        => new(Json(await harness.CallAsync(PluginArea.Admin, "GET", path)));

    [Fact]
    public async Task Job01_ReadConnection_NotConnectedThenTheConnectedOrganisation()
    {
        using var harness = new Harness();
        // Before any consent round trip, the connection view reports notConnected.
        Assert.Equal("notConnected", Json(await harness.CallAsync(PluginArea.Admin, "GET", "/connection")).GetProperty("status").GetString());

        // After the round trip, the view must name the organisation and carry the same tenant id
        // that Demo holds.
        await harness.ConnectAsync();

        var view = Json(await harness.CallAsync(PluginArea.Admin, "GET", "/connection"));
        Assert.Equal("connected", view.GetProperty("status").GetString());
        Assert.Equal("Demo Company", view.GetProperty("organisation").GetString());
        Assert.Equal(harness.Demo.TenantId, view.GetProperty("tenantId").GetString());
    }

    [Fact]
    public async Task Job02_StartConnection_GivesTheConsentUrlWithAFreshState()
    {
        using var harness = new Harness();
        // Two authorize calls with nothing else in between, so any difference between the URLs can
        // only come from the state each call issues.
        string first = Json(await harness.CallAsync(PluginArea.Admin, "POST", "/connection/authorize")).GetProperty("authorizeUrl").GetString()!;
        string second = Json(await harness.CallAsync(PluginArea.Admin, "POST", "/connection/authorize")).GetProperty("authorizeUrl").GetString()!;

        // Pins the consent request's fixed part: response type, client id, the URL-encoded
        // callback address, and scopes beginning with offline_access, which is what yields a
        // refresh token.
        Assert.StartsWith("https://login.xero.com/identity/connect/authorize?response_type=code&client_id=EXAMPLE0CLIENT0ID&redirect_uri=https%3A%2F%2F127.0.0.1%3A5080%2Fpublic%2Fxero%2Foauth%2Fcallback&scope=offline_access", first);
        // Only the text from "state=" on is compared. Each call must issue a new state, because a
        // state is consumed once (see OAuthStateStore_IsSingleUseTimeBoxedAndBounded).
        Assert.NotEqual(first[first.IndexOf("state=", StringComparison.Ordinal)..], second[second.IndexOf("state=", StringComparison.Ordinal)..]);
    }

    [Fact]
    public async Task Job03_CompleteConnection_AnswersEachOutcome()
    {
        using (var harness = new Harness())
        {
            // A successful callback answers 200 with plain text meant for the browser window that
            // ran the consent.
            PluginReply connected = await harness.ConnectAsync();
            Assert.Equal((200, "Xero is connected. You can close this window."), (connected.Status, Text(connected)));
            // A link whose state this panel never issued.
            PluginReply forged = await harness.CallAsync(PluginArea.Public, "GET", "/oauth/callback", "code=abc&state=forged");
            // Even with a connection in place, a state the store never issued is refused with 400
            // rather than replacing the connection.
            Assert.Equal(400, forged.Status);
            Assert.Contains("invalid or expired", Text(forged));
        }

        using (var harness = new Harness())
        {
            // The suffixes become extra query parameters on the callback: one declines consent,
            // the other shares two organisations. With no pinned tenant, two organisations cannot
            // be resolved to one.
            Assert.Contains("not granted", Text(await harness.ConnectAsync("&decline=true")));
            Assert.Contains("exactly one Xero organisation", Text(await harness.ConnectAsync("&share=Demo%20Company,Second%20Company")));
            // Declining is answered with 400, not only with explanatory text.
            Assert.Equal(400, (await harness.ConnectAsync("&decline=true")).Status);
        }

        // The tenantId setting pins one tenant, which lets a consent that shares several
        // organisations still succeed.
        using (var harness = new Harness(new Dictionary<string, string?> { ["integration:xero:tenantId"] = "0b7d5e43-8a2f-4f1e-b3c6-5d9e1a7f2c84" }))
        {
            // The pinned tenant is chosen among several.
            Assert.Equal(200, (await harness.ConnectAsync("&share=Demo%20Company,Second%20Company")).Status);
            // The connection is made to the pinned organisation, not to the first one listed.
            Assert.Equal("Second Company", Json(await harness.CallAsync(PluginArea.Admin, "GET", "/connection")).GetProperty("organisation").GetString());
        }

        using (var harness = new Harness())
        {
            // Only the token endpoint refuses, so the code exchange fails while the consent step
            // itself goes through.
            harness.Hook.Answer = (request, _) => request.RequestUri!.Host == "identity.xero.com" ? Reply(HttpStatusCode.BadRequest, "{\"error\":\"invalid_grant\"}") : Task.FromResult<HttpResponseMessage?>(null);
            PluginReply refused = await harness.ConnectAsync();
            // An invalid_grant from the exchange becomes 400 with a prompt to start again.
            Assert.Equal((400, "Xero refused the authorization. Start the connection again."), (refused.Status, Text(refused)));
        }

        // The clock is shared with the hook below, so the hook can push time past the HTTP call's
        // timeout.
        var time = new FakeTimeProvider(DateTimeOffset.UtcNow);
        using (var harness = new Harness(time: time))
        {
            // The token endpoint never answers; the call's timeout runs out on the clock.
            harness.Hook.Answer = async (request, ct) =>
            {
                if (request.RequestUri!.Host != "identity.xero.com")
                {
                    return null;
                }

                // Moving 21 seconds on the fake clock passes the call's timeout. That cancels ct,
                // which ends the infinite delay, so the call fails on time rather than hanging.
                time.Advance(TimeSpan.FromSeconds(21));
                await Task.Delay(Timeout.Infinite, ct);
                return null;
            };
            // A token endpoint that never answers gives 502 and leaves no half-made connection
            // behind, as the next read confirms.
            Assert.Equal(502, (await harness.ConnectAsync()).Status);
            Assert.Equal("notConnected", Json(await harness.CallAsync(PluginArea.Admin, "GET", "/connection")).GetProperty("status").GetString());
        }
    }

    [Fact]
    public async Task Job04_Disconnect_ForgetsTheConnection()
    {
        using var harness = new Harness();
        await harness.ConnectAsync();

        // The disconnect reply already shows the cleared state, and a separate read must agree
        // with it.
        var view = Json(await harness.CallAsync(PluginArea.Admin, "POST", "/connection/disconnect"));

        Assert.Equal("notConnected", view.GetProperty("status").GetString());
        Assert.Equal("notConnected", Json(await harness.CallAsync(PluginArea.Admin, "GET", "/connection")).GetProperty("status").GetString());
    }

    [Fact]
    public async Task Job05_InvoiceEvent_CreatesContactAndInvoiceThenUpdatesThem()
    {
        using var harness = new Harness();
        await harness.ConnectAsync();
        // Document(1001) is built by the harness; the assertions below show its client id is 7 and
        // its number INV-1001.
        BillingDocument invoice = Document(1001);

        await harness.SendAsync(BillingDocumentEventKind.InvoiceIssued, invoice);
        // Version 2 changes both the client's name and the line price, so the update has to
        // rewrite the contact and the invoice together.
        BillingDocument changed = invoice with
        {
            Version = 2,
            Client = invoice.Client with { DisplayName = "Acme Hosting Ltd" },
            Lines = [invoice.Lines[0] with { UnitPrice = 15m }],
        };
        // After both events there is still exactly one contact and one invoice, so the update
        // edited the records in place instead of adding new ones.
        await harness.SendAsync(BillingDocumentEventKind.InvoiceUpdated, changed);

        JsonObject contact = Assert.Single(harness.Demo.Contacts.Values);
        // The contact name ends in "(HP-C" plus the client id, which keeps clients that share a
        // display name apart.
        Assert.Equal("Acme Hosting Ltd (HP-C7)", (string?)contact["Name"]);
        JsonObject written = Assert.Single(harness.Demo.Invoices.Values);
        // InvoiceNumber is HP- followed by the host document id, and Reference is the host's own
        // number. The invoice is posted as AUTHORISED, and its unit amount is the updated 15.
        Assert.Equal(("HP-1001", "INV-1001", "AUTHORISED", 15m), ((string?)written["InvoiceNumber"], (string?)written["Reference"], (string?)written["Status"], (decimal)written["LineItems"]![0]!["UnitAmount"]!));
        // The invoice points at the contact's ContactID, not at a second contact.
        Assert.Equal((string?)contact["ContactID"], (string?)written["Contact"]!["ContactID"]);

        // Two later changes of the client, each noticed at version 2, both reach the contact.
        foreach ((int id, string name) in new[] { (31, "Acme One"), (32, "Acme Two") })
        {
            // Each pass sends a new one-unit payment on a document that is still at Version 2. The
            // contact must still take the new name, so contact updates are not skipped for a
            // version that was already handled.
            BillingPayment paid = Payment with { PaymentId = id, Amount = 1m };
            await harness.SendAsync(BillingDocumentEventKind.PaymentReceived, changed with { Client = changed.Client with { DisplayName = name }, Payments = [paid] }, paid);
            Assert.Equal(name + " (HP-C7)", (string?)Assert.Single(harness.Demo.Contacts.Values)["Name"]);
        }
    }

    [Fact]
    public async Task Job06_Payments_PostedToTheCurrencysBankThenReversed()
    {
        using var harness = new Harness();
        await harness.ConnectAsync();
        BillingDocument invoice = Document(1001);
        await harness.SendAsync(BillingDocumentEventKind.InvoiceIssued, invoice);

        // A payment in USD is posted against bank account code 090, the account mapped for USD in
        // the harness settings.
        await harness.SendAsync(BillingDocumentEventKind.PaymentReceived, invoice with { Version = 2, Payments = [Payment] }, Payment);
        JsonObject payment = Assert.Single(harness.Demo.Payments.Values);
        Assert.Equal(("090", 50m, "AUTHORISED"), ((string?)payment["Account"]!["Code"], (decimal)payment["Amount"]!, (string?)payment["Status"]));

        BillingPayment reversal = Payment with { PaymentId = 32, IsReversal = true };
        // The reversal comes at version 3 and lists the original payment together with its
        // reversal. The matching Xero payment is deleted.
        await harness.SendAsync(BillingDocumentEventKind.PaymentReversed, invoice with { Version = 3, Payments = [Payment, reversal] }, reversal);
        // The captured payment object is read again, so this check depends on the stored object's
        // status being changed in place.
        Assert.Equal("DELETED", (string?)payment["Status"]);

        // Nothing is left to reverse: the second reversal is left to the administrator.
        BillingPayment again = Payment with { PaymentId = 33, IsReversal = true };
        // A second reversal has no live payment left to match. It is recorded rather than thrown,
        // and the row counts one unmatched reversal.
        await harness.SendAsync(BillingDocumentEventKind.PaymentReversed, invoice with { Version = 4, Payments = [Payment, reversal, again] }, again);
        JsonElementView row = await RowAsync(harness, "/invoices/1001/sync");
        Assert.Equal(("failed", "reversalUnmatched", 1), (row["state"], row["lastError"], row.Int("unmatchedReversals")));
    }

    [Fact]
    public async Task Job07_Refunds_BookACreditNoteOrWaitForTheHostsOwn()
    {
        using var harness = new Harness();
        await harness.ConnectAsync();
        BillingDocument invoice = Document(1001);
        await harness.SendAsync(BillingDocumentEventKind.InvoiceIssued, invoice);

        var refund = new BillingRefund { RefundId = 41, Amount = 30m, Currency = "USD", RefundedAt = new DateTimeOffset(2026, 12, 4, 0, 0, 0, TimeSpan.Zero) };
        // A refund with no host credit note behind it is booked as a new Xero credit note.
        await harness.SendAsync(BillingDocumentEventKind.RefundIssued, invoice with { Version = 2, Refunds = [refund] }, refund: refund);
        JsonObject note = Assert.Single(harness.Demo.CreditNotes.Values);
        // The note's number is the invoice's number plus -R and the refund id. Its single line
        // carries the whole 30 with tax-inclusive amounts.
        Assert.Equal(("HP-1001-R41", 30m, "Inclusive"), ((string?)note["CreditNoteNumber"], (decimal)note["LineItems"]![0]!["UnitAmount"]!, (string?)note["LineAmountTypes"]));
        JsonObject paidOut = Assert.Single(harness.Demo.Payments.Values);
        // A payment allocates the new credit note, which records the money paid back.
        Assert.Equal((string?)note["CreditNoteID"], (string?)paidOut["CreditNote"]!["CreditNoteID"]);

        // A refund backed by a host credit note waits until that note is synced.
        BillingRefund backed = refund with { RefundId = 42, Amount = 10m, CreditNoteId = 502 };
        // Both refunds are listed at version 3. Only the backed one, which points at host credit
        // note 502, is sent here.
        BillingDocument withBoth = invoice with { Version = 3, Refunds = [refund, backed] };
        // Credit note 502 has not been synced yet, so the refund is queued with creditNotePending
        // instead of failing.
        var pending = await Assert.ThrowsAsync<XeroSyncPendingException>(() => harness.SendAsync(BillingDocumentEventKind.RefundIssued, withBoth, refund: backed));
        Assert.Equal((SyncState.Queued, "creditNotePending"), (pending.State, pending.ErrorCode));

        // Once note 502 is synced as HP-CN502, replaying the same refund event applies the 10 to
        // that note instead of creating a new one.
        await harness.SendAsync(BillingDocumentEventKind.CreditNoteCreated, Document(502, kind: BillingDocumentKind.CreditNote));
        await harness.SendAsync(BillingDocumentEventKind.RefundIssued, withBoth, refund: backed);
        string hostNoteId = harness.Demo.CreditNotes.Values.Single(n => (string?)n["CreditNoteNumber"] == "HP-CN502")["CreditNoteID"]!.GetValue<string>();
        Assert.Contains(harness.Demo.Payments.Values, p => (string?)p["CreditNote"]?["CreditNoteID"] == hostNoteId && (decimal)p["Amount"]! == 10m);

        // A discount line ahead of the last booked line takes no share from it: the note is the refund.
        BillingDocument discounted = Document(1002) with { Lines = [Document(1002).Lines[0] with { LineId = 2, Quantity = 1, UnitPrice = -20m, TaxAmount = -4m }, .. Document(1002).Lines] };
        await harness.SendAsync(BillingDocumentEventKind.InvoiceIssued, discounted);
        await harness.SendAsync(BillingDocumentEventKind.RefundIssued, discounted with { Version = 2, Refunds = [refund] }, refund: refund);
        JsonObject spread = harness.Demo.CreditNotes.Values.Single(n => (string?)n["CreditNoteNumber"] == "HP-1002-R41");
        // The note's unit amounts must still add up to exactly the refund of 30, so the negative
        // line does not pull the total off.
        Assert.Equal(30m, spread["LineItems"]!.AsArray().Sum(line => (decimal)line!["UnitAmount"]!));
    }

    [Fact]
    public async Task Job08_Void_VoidsTheXeroInvoiceAndCreditNote()
    {
        using var harness = new Harness();
        await harness.ConnectAsync();
        BillingDocument invoice = Document(1001);
        BillingDocument note = Document(502, kind: BillingDocumentKind.CreditNote);
        await harness.SendAsync(BillingDocumentEventKind.InvoiceIssued, invoice);
        await harness.SendAsync(BillingDocumentEventKind.CreditNoteCreated, note);

        // Only the invoice's copy sets Status to Voided. The credit note's copy only raises the
        // version and relies on the CreditNoteVoided kind.
        await harness.SendAsync(BillingDocumentEventKind.InvoiceVoided, invoice with { Version = 2, Status = BillingDocumentStatus.Voided });
        await harness.SendAsync(BillingDocumentEventKind.CreditNoteVoided, note with { Version = 2 });

        // Voiding changes the existing Xero records; it does not add new ones.
        Assert.Equal("VOIDED", (string?)Assert.Single(harness.Demo.Invoices.Values)["Status"]);
        Assert.Equal("VOIDED", (string?)Assert.Single(harness.Demo.CreditNotes.Values)["Status"]);
    }

    [Fact]
    public async Task Job09_CreditNoteEvent_CreatesTheXeroCreditNote()
    {
        using var harness = new Harness();
        await harness.ConnectAsync();

        await harness.SendAsync(BillingDocumentEventKind.CreditNoteCreated, Document(502, kind: BillingDocumentKind.CreditNote));

        JsonObject note = Assert.Single(harness.Demo.CreditNotes.Values);
        // A host credit note becomes an ACCRECCREDIT note numbered HP-CN plus its id, in the
        // document's currency, with a unit amount of 12.
        Assert.Equal(("HP-CN502", "ACCRECCREDIT", "USD", 12m), ((string?)note["CreditNoteNumber"], (string?)note["Type"], (string?)note["CurrencyCode"], (decimal)note["LineItems"]![0]!["UnitAmount"]!));
    }

    [Fact]
    public async Task Job10_Failures_AreRecordedAndRetriesReachTheHost()
    {
        // The account map maps USD and EUR. EUR's sales code 999 is one that Demo rejects, further
        // down.
        using var harness = new Harness(new Dictionary<string, string?> { ["integration:xero:accountMap"] = "USD sales=200 bank=090\nEUR sales=999 bank=091" });
        // No connection: failed notConnected, and the host is told to retry.
        var notConnected = await Assert.ThrowsAsync<XeroSyncPendingException>(() => harness.SendAsync(BillingDocumentEventKind.InvoiceIssued, Document(1)));
        Assert.Equal((SyncState.Failed, "notConnected"), (notConnected.State, notConnected.ErrorCode));

        await harness.ConnectAsync();
        // No account map line exists for GBP.
        var currency = await Assert.ThrowsAsync<XeroSyncPendingException>(() => harness.SendAsync(BillingDocumentEventKind.InvoiceIssued, Document(2, currency: "GBP")));
        Assert.Equal("currencyNotMapped", currency.ErrorCode);
        // A GST rate of 10 is not in the harness tax map, so the lines cannot be built.
        BillingDocument untaxable = Document(3) with { Lines = [Document(3).Lines[0] with { Taxes = [new BillingTaxLine { Name = "GST", Rate = 10 }] }] };
        Assert.Equal("taxNotMapped", (await Assert.ThrowsAsync<XeroSyncPendingException>(() => harness.SendAsync(BillingDocumentEventKind.InvoiceIssued, untaxable))).ErrorCode);
        // Xero refuses account 999: recorded with Xero's own text.
        Assert.Equal("vendorRejected", (await Assert.ThrowsAsync<XeroSyncPendingException>(() => harness.SendAsync(BillingDocumentEventKind.InvoiceIssued, Document(4, currency: "EUR")))).ErrorCode);
        JsonElementView rejected = await RowAsync(harness, "/invoices/4/sync");
        Assert.Equal("Account code '999' is not a valid code for this document.", rejected["detail"]);

        // A mismatched currency is terminal: recorded, not retried.
        BillingPayment euros = Payment with { Currency = "EUR" };
        // A EUR payment on a USD document does not throw, because retrying would not help. The
        // failure is stored on the row.
        await harness.SendAsync(BillingDocumentEventKind.PaymentReceived, Document(5) with { Payments = [euros] }, euros);
        JsonElementView mismatched = await RowAsync(harness, "/invoices/5/sync");
        Assert.Equal(("failed", "currencyMismatch"), (mismatched["state"], mismatched["lastError"]));

        // A stale version is skipped.
        await harness.SendAsync(BillingDocumentEventKind.InvoiceIssued, Document(6, version: 3) with { Number = "NEW" });
        await harness.SendAsync(BillingDocumentEventKind.InvoiceIssued, Document(6, version: 2) with { Number = "OLD" });
        Assert.Equal("NEW", (string?)harness.Demo.Invoices.Values.Single(i => (string?)i["InvoiceNumber"] == "HP-6")["Reference"]);
    }

    [Fact]
    public async Task Job11_SyncRow_ReadsTheDocumentsRecord()
    {
        using var harness = new Harness();
        await harness.ConnectAsync();
        await harness.SendAsync(BillingDocumentEventKind.InvoiceIssued, Document(1001));
        await harness.SendAsync(BillingDocumentEventKind.CreditNoteCreated, Document(502, kind: BillingDocumentKind.CreditNote));

        JsonElementView invoice = await RowAsync(harness, "/invoices/1001/sync");
        JsonElementView note = await RowAsync(harness, "/credit-notes/502/sync");
        // The row's xeroId is the InvoiceID that Demo assigned.
        Assert.Equal(("synced", (string?)Assert.Single(harness.Demo.Invoices.Values)["InvoiceID"]), (invoice["state"], invoice["xeroId"]));
        Assert.Equal("synced", note["state"]);
        // Id 0 fails validation with a code of its own, separate from an id that is simply not
        // found.
        Assert.Equal("XERO_INVOICE_ID_INVALID", Json(await harness.CallAsync(PluginArea.Admin, "GET", "/invoices/0/sync")).GetProperty("code").GetString());
        // A leading plus sign is refused with 400, so ids must be plain digits.
        Assert.Equal(400, (await harness.CallAsync(PluginArea.Admin, "GET", "/credit-notes/+5/sync")).Status);
        // 1001 exists only as an invoice, so looking it up as a credit note is not found.
        Assert.Equal("XERO_CREDIT_NOTE_NOT_FOUND", Json(await harness.CallAsync(PluginArea.Admin, "GET", "/credit-notes/1001/sync")).GetProperty("code").GetString());
    }

    [Fact]
    public async Task Job12_Backfill_PagesCreditNotesThenInvoices()
    {
        // One credit note and 21 invoices. Credit notes are synced first so that later refunds can
        // find them.
        List<BillingDocument> documents = [Document(501, kind: BillingDocumentKind.CreditNote), .. Enumerable.Range(1, 21).Select(id => Document(id))];
        using var harness = new Harness(documents: documents);
        await harness.ConnectAsync();
        Assert.Equal("notStarted", Json(await harness.CallAsync(PluginArea.Admin, "GET", "/backfill")).GetProperty("state").GetString());

        string[] phases = new string[4];
        for (int run = 0; run < phases.Length; run++)
        {
            // Each POST runs one step and returns the phase that is then current.
            phases[run] = Json(await harness.CallAsync(PluginArea.Admin, "POST", "/backfill/run")).GetProperty("phase").GetString()!;
        }

        // The credit notes are done after the first run. The 21 invoices take more than one
        // further run, and a run after done stays done.
        Assert.Equal(["invoices", "invoices", "done", "done"], phases);
        var done = Json(await harness.CallAsync(PluginArea.Admin, "GET", "/backfill"));
        // All 22 documents were counted and synced, and nothing was created twice.
        Assert.Equal((22, 22), (done.GetProperty("documents").GetInt32(), done.GetProperty("synced").GetInt32()));
        Assert.Equal((1, 21), (harness.Demo.CreditNotes.Count, harness.Demo.Invoices.Count));

        // %2B is an encoded plus. A ten o'clock time at +02:00 comes back as eight o'clock at
        // +00:00, and the phase resets to creditNotes.
        var restarted = Json(await harness.CallAsync(PluginArea.Admin, "POST", "/backfill/restart", "since=2026-12-01T10:00:00%2B02:00"));
        Assert.Equal(("creditNotes", "2026-12-01T08:00:00+00:00"), (restarted.GetProperty("phase").GetString(), restarted.GetProperty("changedSince").GetString()));
        // Text that does not parse as a time is refused with its own error code.
        Assert.Equal("XERO_SINCE_INVALID", Json(await harness.CallAsync(PluginArea.Admin, "POST", "/backfill/restart", "since=yesterday")).GetProperty("code").GetString());
    }

    [Fact]
    public async Task Job14_Health_FollowsTheConnectionAndXerosReach()
    {
        var time = new FakeTimeProvider(DateTimeOffset.UtcNow);
        using var harness = new Harness(time: time);
        // Without a connection the plugin reports Unhealthy.
        Assert.Equal(PluginHealth.Unhealthy, (await harness.Plugin.GetStatusAsync(CancellationToken.None)).Health);

        await harness.ConnectAsync();
        Assert.Equal(PluginHealth.Healthy, (await harness.Plugin.GetStatusAsync(CancellationToken.None)).Health);

        // The token is due for a refresh and Xero's token endpoint is down.
        time.Advance(TimeSpan.FromMinutes(29));
        harness.Hook.Answer = (_, _) => Reply(HttpStatusCode.ServiceUnavailable);
        // A refresh that fails on Xero's side while the connection is kept gives Degraded, not
        // Unhealthy.
        Assert.Equal(PluginHealth.Degraded, (await harness.Plugin.GetStatusAsync(CancellationToken.None)).Health);
    }

    [Fact]
    public void Job15_Settings_RefuseAMissingOrMalformedOneByName()
    {
        (string Key, string? Value)[] cases =
        [
            ("clientId", null), ("clientSecret", "two words"), ("redirectUri", "http://127.0.0.1/callback"), ("webhookKey", ""),
            ("tokenKey", "c2hvcnQ="), ("tenantId", "not-a-guid"), ("accountMap", "USD sales=200"), ("taxMap", "OUTPUT = VAT|200|GB"),
        ];
        // Each case sets one key on its own, so the exception can only come from that setting.
        foreach ((string key, string? value) in cases)
        {
            // The cases are: a missing client id, a secret containing a space, a plain-http
            // callback, an empty webhook key, a token key that fails validation, a tenant that is
            // not a GUID, an account map line without a bank code, and a tax map line the parser
            // refuses.
            var configuration = Harness.Settings(new Dictionary<string, string?> { ["integration:xero:" + key] = value });
            var refused = Assert.Throws<InvalidOperationException>(() => new XeroPlugin(configuration, new Example.InMemoryPluginStore(TimeProvider.System), new Example.HandlerTransport(new HttpClientHandler()), Microsoft.Extensions.Logging.Abstractions.NullLogger<XeroPlugin>.Instance));
            // The message must name the setting in quotes so an administrator can find it.
            Assert.Contains($"'{key}'", refused.Message);
        }
    }

    [Fact]
    public async Task Job16_Tokens_RefreshedWhenDueRetriedOnceOn401AndClearedWhenRefused()
    {
        var time = new FakeTimeProvider(DateTimeOffset.UtcNow);
        using var harness = new Harness(time: time);
        await harness.ConnectAsync();

        // Due within the margin: refreshed before the call, and the rotated refresh token kept.
        time.Advance(TimeSpan.FromMinutes(29));
        // Two events 29 minutes apart each trigger a refresh. Together with the first code
        // exchange, that is three token POSTs.
        await harness.SendAsync(BillingDocumentEventKind.InvoiceIssued, Document(1));
        time.Advance(TimeSpan.FromMinutes(29));
        await harness.SendAsync(BillingDocumentEventKind.InvoiceIssued, Document(2));
        Assert.Equal(3, harness.Hook.Requests.Count(r => r == "POST identity.xero.com/connect/token"));

        // A 401 refreshes once and sends the call again.
        int refusals = 1;
        // The counter lets only the first API call receive 401; every later call passes through.
        harness.Hook.Answer = (request, _) => request.RequestUri!.Host == "api.xero.com" && refusals-- > 0 ? Reply(HttpStatusCode.Unauthorized) : Task.FromResult<HttpResponseMessage?>(null);
        await harness.SendAsync(BillingDocumentEventKind.InvoiceIssued, Document(3));
        // One extra token POST, and the invoice is created after the retried call, so a 401
        // refreshes once and resends once.
        Assert.Equal(4, harness.Hook.Requests.Count(r => r == "POST identity.xero.com/connect/token"));
        Assert.Equal(3, harness.Demo.Invoices.Count);

        // A refused refresh clears the connection.
        time.Advance(TimeSpan.FromMinutes(29));
        // After another 29 minutes the refresh is due, and it is refused with invalid_grant.
        harness.Hook.Answer = (request, _) => request.RequestUri!.Host == "identity.xero.com" ? Reply(HttpStatusCode.BadRequest, "{\"error\":\"invalid_grant\"}") : Task.FromResult<HttpResponseMessage?>(null);
        var pending = await Assert.ThrowsAsync<XeroSyncPendingException>(() => harness.SendAsync(BillingDocumentEventKind.InvoiceIssued, Document(4)));
        // The event throws with notConnected, and the stored connection is cleared as well.
        Assert.Equal("notConnected", pending.ErrorCode);
        Assert.Equal("notConnected", Json(await harness.CallAsync(PluginArea.Admin, "GET", "/connection")).GetProperty("status").GetString());
    }

    [Fact]
    public async Task Job17_Rate_AZeroAllowancePausesCallsForTheWindow()
    {
        var time = new FakeTimeProvider(DateTimeOffset.UtcNow);
        using var harness = new Harness(time: time);
        await harness.ConnectAsync();
        // The minute limit of 4 is used up by connecting and by the first invoice's calls. After
        // that the remaining allowance reads zero.
        harness.Xero.MinuteLimit = 4;
        await harness.SendAsync(BillingDocumentEventKind.InvoiceIssued, Document(1));
        int sent = harness.Hook.Requests.Count;

        // The second send is refused before any request leaves, so the request count stays the
        // same. It is queued as vendorUnavailable.
        var paused = await Assert.ThrowsAsync<XeroSyncPendingException>(() => harness.SendAsync(BillingDocumentEventKind.InvoiceIssued, Document(2)));
        Assert.Equal((SyncState.Queued, "vendorUnavailable", sent), (paused.State, paused.ErrorCode, harness.Hook.Requests.Count));

        // Once 61 seconds have passed, the minute window is over and the same document goes
        // through.
        time.Advance(TimeSpan.FromSeconds(61));
        await harness.SendAsync(BillingDocumentEventKind.InvoiceIssued, Document(2));
        Assert.Equal(2, harness.Demo.Invoices.Count);
    }

    [Fact]
    public async Task Job18_OtherRoutesMethodsAndAreas_AreNotFound()
    {
        using var harness = new Harness();
        // These are an unknown path, a known path with a wrong method, an admin path asked in the
        // public area, and an area value that is not defined.
        PluginReply[] replies =
        [
            await harness.CallAsync(PluginArea.Admin, "GET", "/nothing"),
            await harness.CallAsync(PluginArea.Admin, "PUT", "/connection"),
            await harness.CallAsync(PluginArea.Public, "GET", "/connection"),
            await harness.Plugin.HandleAsync(new PluginCall { Area = (PluginArea)7, Method = PluginRouteMethod.Get, Route = "/connection" }, CancellationToken.None),
        ];

        // All of them get the same 404 and code, so the replies do not reveal which routes exist.
        Assert.All(replies, reply => Assert.Equal((404, "XERO_ROUTE_NOT_FOUND"), (reply.Status, Json(reply).GetProperty("code").GetString())));
    }

    [Fact]
    public async Task Job13_Webhook_AnswersOkOnlyWithAValidSignature()
    {
        using var harness = new Harness();
        const string body = "{\"events\":[]}";
        // The signature is computed over the exact body bytes with the configured webhook key.
        string signature = Security.WebhookSignature.Compute("example-webhook-key", Encoding.UTF8.GetBytes(body));

        PluginReply signed = await harness.CallAsync(PluginArea.Public, "POST", "/webhooks", headers: new Dictionary<string, string> { ["X-Xero-Signature"] = signature }, body: body);
        // The body differs by one trailing space, so the signature no longer matches it.
        PluginReply forged = await harness.CallAsync(PluginArea.Public, "POST", "/webhooks", headers: new Dictionary<string, string> { ["x-xero-signature"] = signature }, body: body + " ");

        Assert.Equal(200, signed.Status);
        // A failed signature check is answered with 401.
        Assert.Equal(401, forged.Status);
    }

    /// <summary>A sync row's fields, read as text or numbers.</summary>
    private sealed class JsonElementView(JsonElement element)
    {
        /// <summary>
        /// A JSON null is read as null and any other value as its text, so numbers compare as
        /// strings. A missing field throws from GetProperty.
        /// </summary>
        public string? this[string name] => element.GetProperty(name).ValueKind == JsonValueKind.Null ? null : element.GetProperty(name).ToString();

        /// <summary>
        /// Numeric fields such as unmatchedReversals are read as integers.
        /// </summary>
        public int Int(string name) => element.GetProperty(name).GetInt32();
    }
}
