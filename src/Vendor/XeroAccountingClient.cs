using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Renrelia.Hostpanel.Plugins.Xero.OAuth;

namespace Renrelia.Hostpanel.Plugins.Xero.Vendor;

/// <summary>
/// The accounting calls over the https the plugin keeps.
/// </summary>
/// <remarks>
/// Every call carries the tenant id and a fresh token, and passes through the rate gate, so the
/// plugin stays inside the call rate of the vendor. A credential refused once is refreshed and the
/// call is sent again once, the second refusal ending as an authorisation fault. A write carries an
/// idempotency key so a call the vendor service already received is not taken twice.
/// </remarks>
public sealed class XeroAccountingClient
{
    public const string IdempotencyHeader = "Idempotency-Key";
    public const string TenantHeader = "xero-tenant-id";

    public const int MaxIdempotencyKeyLength = 128;

    private const string BasePath = "api.xro/2.0/";
    private const string JsonMediaType = "application/json";

    private readonly XeroHttp _http;
    private readonly Uri _apiOrigin;
    private readonly AccessTokenProvider _tokens;
    private readonly XeroRateGate _gate;

    /// <summary>
    /// Creates a new <see cref="XeroAccountingClient"/> instance.
    /// </summary>
    /// <param name="http">
    /// The https carrier.
    /// </param>
    /// <param name="endpoints">
    /// Where the vendor service is reached.
    /// </param>
    /// <param name="tokens">
    /// The source of access tokens.
    /// </param>
    /// <param name="gate">
    /// The gate that keeps the calls inside the call rate.
    /// </param>
    public XeroAccountingClient(XeroHttp http, XeroEndpoints endpoints, AccessTokenProvider tokens, XeroRateGate gate)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(endpoints);
        ArgumentNullException.ThrowIfNull(tokens);
        ArgumentNullException.ThrowIfNull(gate);

        _http = http;
        _gate = gate;
        _apiOrigin = endpoints.ApiOrigin;
        _tokens = tokens;
    }

    /// <summary>
    /// Finds a contact by the plugin's own contact number.
    /// </summary>
    /// <remarks>
    /// The filter form of the contact query asks for the one contact with the number the plugin
    /// gave it, keeping a customer with no match out of the reply.
    /// </remarks>
    /// <param name="contactNumber">
    /// The contact number the plugin gave the contact.
    /// </param>
    /// <param name="ct">
    /// The cancellation token.
    /// </param>
    /// <returns>
    /// The vendor contact id, or null when no contact carries the number.
    /// </returns>
    public async Task<string?> FindContactAsync(string contactNumber, CancellationToken ct)
    {
        // SafeNumber admits only letters, digits and dashes, so the number cannot close the quotes
        // of the filter. The whole filter is then escaped for the query string.
        string path = "Contacts?where=" + Uri.EscapeDataString("ContactNumber==\"" + SafeNumber(contactNumber) + '"');
        var reply = await SendAsync(HttpMethod.Get, path, null, null, ct);

        // Contacts are read with ReadFirstId, not ReadFirstLiveId, so no status of the contact is
        // weighed.
        return AccountingReplyReader.ReadFirstId(reply, "Contacts", "ContactID");
    }

    /// <summary>
    /// Makes a contact named with the plugin's number and returns the vendor contact id.
    /// </summary>
    /// <param name="contact">
    /// The contact.
    /// </param>
    /// <param name="idempotencyKey">
    /// The key that makes a retry of a call the vendor service already took resolve to what it made.
    /// </param>
    /// <param name="ct">
    /// The cancellation token.
    /// </param>
    /// <returns>
    /// The vendor contact id.
    /// </returns>
    public async Task<string> CreateContactAsync(ContactDraft contact, string idempotencyKey, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(contact);

        var payload = new Dictionary<string, object?>
        {
            ["Contacts"] = new object?[] { ContactPayload(contact) },
        };

        string? id = AccountingReplyReader.ReadFirstId(
            await SendAsync(HttpMethod.Put, "Contacts", payload, idempotencyKey, ct),
            "Contacts",
            "ContactID");

        // A success reply that names no contact id still counts as a failed call.
        return id ?? throw new XeroApiException(XeroFault.UnreadableReply);
    }

    /// <summary>
    /// Rewrites a contact's name, number, details and address.
    /// </summary>
    public async Task UpdateContactAsync(string contactId, ContactDraft contact, string idempotencyKey, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(contact);

        var member = ContactPayload(contact);
        // The update is the create body plus the id, so both always carry the same fields.
        member["ContactID"] = SafeGuid(contactId);

        var payload = new Dictionary<string, object?>
        {
            ["Contacts"] = new object?[] { member },
        };

        await SendAsync(HttpMethod.Post, "Contacts", payload, idempotencyKey, ct);
    }

    /// <summary>
    /// Finds an invoice by the plugin's own invoice number.
    /// </summary>
    /// <remarks>
    /// An invoice that reads back voided is not the one a retry is about, so it resolves like a
    /// missed invoice.
    /// </remarks>
    public async Task<string?> FindInvoiceAsync(string invoiceNumber, CancellationToken ct)
    {
        // This lookup passes the number as a plain query value rather than a where filter.
        string path = "Invoices?InvoiceNumbers=" + Uri.EscapeDataString(SafeNumber(invoiceNumber));
        var reply = await SendAsync(HttpMethod.Get, path, null, null, ct);

        return AccountingReplyReader.ReadFirstLiveId(reply, "Invoices", "InvoiceID");
    }

    /// <summary>
    /// Makes an invoice numbered with the host invoice number.
    /// </summary>
    /// <param name="draft">
    /// The draft.
    /// </param>
    /// <param name="idempotencyKey">
    /// The key that makes a retry of a call the vendor service already took resolve to what it made.
    /// </param>
    /// <param name="ct">
    /// The cancellation token.
    /// </param>
    /// <returns>
    /// The vendor invoice id.
    /// </returns>
    public async Task<string> CreateInvoiceAsync(SalesDocumentDraft draft, string idempotencyKey, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(draft);

        // unitdp=4 asks for unit amounts to four decimal places, so a price such as 1.2345 is not
        // rounded.
        string? id = AccountingReplyReader.ReadFirstLiveId(
            await SendAsync(HttpMethod.Put, "Invoices?unitdp=4", new Dictionary<string, object?> { ["Invoices"] = new object?[] { InvoicePayload(draft) } }, idempotencyKey, ct),
            "Invoices",
            "InvoiceID");

        return id ?? throw new XeroApiException(XeroFault.UnreadableReply);
    }

    /// <summary>
    /// Rewrites an authorised invoice.
    /// </summary>
    public async Task UpdateInvoiceAsync(string invoiceId, SalesDocumentDraft draft, string idempotencyKey, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(draft);

        var member = InvoicePayload(draft);
        member["InvoiceID"] = SafeGuid(invoiceId);

        var payload = new Dictionary<string, object?>
        {
            ["Invoices"] = new object?[] { member },
        };

        // The checked id goes both in the path and in the body.
        await SendAsync(HttpMethod.Post, "Invoices/" + SafeGuid(invoiceId) + "?unitdp=4", payload, idempotencyKey, ct);
    }

    /// <summary>
    /// Voids an authorised invoice, so it stops counting as a debt.
    /// </summary>
    public async Task VoidInvoiceAsync(string invoiceId, string idempotencyKey, CancellationToken ct)
    {
        var payload = new Dictionary<string, object?>
        {
            ["Invoices"] = new object?[] { new Dictionary<string, object?> { ["InvoiceID"] = SafeGuid(invoiceId), ["Status"] = "VOIDED" } },
        };

        await SendAsync(HttpMethod.Post, "Invoices/" + SafeGuid(invoiceId), payload, idempotencyKey, ct);
    }

    /// <summary>Finds a credit note by the plugin's own credit note number.</summary>
    public async Task<string?> FindCreditNoteAsync(string creditNoteNumber, CancellationToken ct)
    {
        string path = "CreditNotes?where=" + Uri.EscapeDataString("CreditNoteNumber==\"" + SafeNumber(creditNoteNumber) + '"');
        var reply = await SendAsync(HttpMethod.Get, path, null, null, ct);

        return AccountingReplyReader.ReadFirstLiveId(reply, "CreditNotes", "CreditNoteID");
    }

    /// <summary>
    /// Makes a credit note named with the credit note number of its host refund.
    /// </summary>
    /// <param name="draft">
    /// The draft.
    /// </param>
    /// <param name="idempotencyKey">
    /// The key that makes a retry of a call the vendor service already took resolve to what it made.
    /// </param>
    /// <param name="ct">
    /// The cancellation token.
    /// </param>
    /// <returns>
    /// The vendor credit note id.
    /// </returns>
    public async Task<string> CreateCreditNoteAsync(SalesDocumentDraft draft, string idempotencyKey, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(draft);

        string? id = AccountingReplyReader.ReadFirstLiveId(
            await SendAsync(
                HttpMethod.Put,
                "CreditNotes?unitdp=4",
                new Dictionary<string, object?> { ["CreditNotes"] = new object?[] { DocumentPayload(draft, "ACCRECCREDIT", "CreditNoteNumber") } },
                idempotencyKey,
                ct),
            "CreditNotes",
            "CreditNoteID");

        return id ?? throw new XeroApiException(XeroFault.UnreadableReply);
    }

    /// <summary>Voids an authorised credit note, so it stops counting as a refund.</summary>
    public async Task VoidCreditNoteAsync(string creditNoteId, string idempotencyKey, CancellationToken ct)
    {
        var payload = new Dictionary<string, object?>
        {
            ["CreditNotes"] = new object?[] { new Dictionary<string, object?> { ["CreditNoteID"] = SafeGuid(creditNoteId), ["Status"] = "VOIDED" } },
        };

        await SendAsync(HttpMethod.Post, "CreditNotes/" + SafeGuid(creditNoteId), payload, idempotencyKey, ct);
    }

    /// <summary>
    /// Records a payment against an invoice, or a refund against a credit note, from one account.
    /// </summary>
    /// <param name="draft">
    /// The draft.
    /// </param>
    /// <param name="idempotencyKey">
    /// The key that makes a retry of a call the vendor service already took resolve to what it made.
    /// </param>
    /// <param name="ct">
    /// The cancellation token.
    /// </param>
    /// <returns>
    /// The vendor payment id.
    /// </returns>
    public async Task<string> CreatePaymentAsync(PaymentDraft draft, string idempotencyKey, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(draft);

        // IsRefund picks both the document the payment hangs off and the name of its id field. The
        // two must switch together.
        string target = draft.IsRefund ? "CreditNote" : "Invoice";
        string targetIdName = draft.IsRefund ? "CreditNoteID" : "InvoiceID";

        var member = new Dictionary<string, object?>
        {
            [target] = new Dictionary<string, object?> { [targetIdName] = SafeGuid(draft.DocumentId) },
            ["Account"] = new Dictionary<string, object?> { ["Code"] = draft.BankAccountCode },
            ["Date"] = FormatDate(draft.Date),
            ["Amount"] = draft.Amount,
            ["Reference"] = draft.Reference,
        };

        var payload = new Dictionary<string, object?>
        {
            ["Payments"] = new object?[] { member },
        };

        string? id = AccountingReplyReader.ReadFirstId(
            await SendAsync(HttpMethod.Put, "Payments", payload, idempotencyKey, ct),
            "Payments",
            "PaymentID");

        return id ?? throw new XeroApiException(XeroFault.UnreadableReply);
    }

    /// <summary>
    /// Removes one payment that never settled, so the document takes its debt back.
    /// </summary>
    public async Task DeletePaymentAsync(string paymentId, string idempotencyKey, CancellationToken ct)
    {
        // Unlike the other writes, this body is the bare status with no Payments array around it.
        var payload = new Dictionary<string, object?> { ["Status"] = "DELETED" };
        await SendAsync(HttpMethod.Post, "Payments/" + SafeGuid(paymentId), payload, idempotencyKey, ct);
    }

    private static Dictionary<string, object?> ContactPayload(ContactDraft contact)
    {
        var member = new Dictionary<string, object?>
        {
            ["Name"] = contact.Name,
            ["ContactNumber"] = SafeNumber(contact.ContactNumber),
        };

        // A null field is left out of the body rather than sent as null. An empty string is still
        // sent.
        AddIfPresent(member, "EmailAddress", contact.Email);
        AddIfPresent(member, "TaxNumber", contact.TaxNumber);

        if (contact.Address is { } address)
        {
            // At most one address is sent, always as a street address.
            var line = new Dictionary<string, object?> { ["AddressType"] = "STREET" };
            AddIfPresent(line, "AddressLine1", address.Line1);
            AddIfPresent(line, "AddressLine2", address.Line2);
            AddIfPresent(line, "City", address.City);
            AddIfPresent(line, "Region", address.Region);
            AddIfPresent(line, "PostalCode", address.PostalCode);
            AddIfPresent(line, "Country", address.Country);

            member["Addresses"] = new object?[] { line };
        }

        return member;
    }

    private static void AddIfPresent(Dictionary<string, object?> members, string name, string? value)
    {
        if (value is not null)
        {
            members[name] = value;
        }
    }

    private static Dictionary<string, object?> InvoicePayload(SalesDocumentDraft draft)
    {
        // Only an invoice carries a due date. Credit notes are built by DocumentPayload alone.
        var member = DocumentPayload(draft, "ACCREC", "InvoiceNumber");

        if (draft.DueDate is { } due)
        {
            member["DueDate"] = FormatDate(due);
        }

        return member;
    }

    private static Dictionary<string, object?> DocumentPayload(SalesDocumentDraft draft, string type, string numberName)
    {
        // Any line mode other than Inclusive goes out as Exclusive. Every document is sent already
        // authorised.
        return new Dictionary<string, object?>
        {
            ["Type"] = type,
            ["Contact"] = new Dictionary<string, object?> { ["ContactID"] = draft.ContactId },
            [numberName] = SafeNumber(draft.Number),
            ["Reference"] = draft.Reference,
            ["Date"] = FormatDate(draft.Date),
            ["CurrencyCode"] = draft.Currency,
            ["Status"] = "AUTHORISED",
            ["LineAmountTypes"] = draft.LineAmounts == LineAmountMode.Inclusive ? "Inclusive" : "Exclusive",
            ["LineItems"] = draft.Lines.Select(LinePayload).ToArray(),
        };
    }

    private static Dictionary<string, object?> LinePayload(LineDraft line)
    {
        var member = new Dictionary<string, object?>
        {
            ["Description"] = line.Description,
            ["Quantity"] = line.Quantity,
            ["UnitAmount"] = line.UnitAmount,
            ["AccountCode"] = line.AccountCode,
            ["TaxType"] = line.TaxType,
            ["TaxAmount"] = line.TaxAmount,
        };

        // The discount rate rides along only when one was given.
        if (line.DiscountRate > 0m)
        {
            member["DiscountRate"] = line.DiscountRate;
        }

        return member;
    }

    // A date leaves in the invariant culture, so a server set to a locale that spells a day
    // differently still tells the vendor the day the document was dated for.
    private static string FormatDate(DateOnly date)
        => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    // A document number is the host number, and only a letter, a digit and a dash ever reach a
    // query string or a body.
    private static string SafeNumber(string number)
    {
        // A number is 1 to 50 characters. A null or empty number throws rather than being sent.
        if (string.IsNullOrEmpty(number) || number.Length > 50 || !number.All(c => char.IsAsciiLetterOrDigit(c) || c == '-'))
        {
            throw new ArgumentException("A document number holds letters, digits and dashes only.", nameof(number));
        }

        return number;
    }

    // Every id the plugin sends back into the vendor service has to be a GUID, so no path or body
    // is built off an unchecked string.
    private static string SafeGuid(string id)
    {
        // Format "D" takes only the 36-character hyphenated form, such as
        // 00000000-0000-0000-0000-000000000000. Braces or a bare 32-digit form are refused.
        if (!Guid.TryParseExact(id, "D", out _))
        {
            throw new ArgumentException("A Xero id is a GUID.", nameof(id));
        }

        return id;
    }

    private async Task<ReadOnlyMemory<byte>> SendAsync(HttpMethod method, string path, object? payload, string? idempotencyKey, CancellationToken ct)
    {
        // A null key is allowed and means no header, which is how the reads go. An empty or
        // overlong key throws before any token is fetched.
        if (idempotencyKey is { Length: 0 or > MaxIdempotencyKeyLength })
        {
            throw new ArgumentException("An idempotency key is 1 to 128 characters.", nameof(idempotencyKey));
        }

        var grant = await _tokens.GetAsync(ct) ?? throw new XeroApiException(XeroFault.NotConnected);
        // The body is serialised once, so a retry after a refused token sends the identical text
        // under the same idempotency key.
        string? json = payload is null ? null : JsonSerializer.Serialize<object?>(payload);

        // Each attempt builds its own request inside SendOnceAsync, because an HttpRequestMessage
        // cannot be sent twice.
        var reply = await SendOnceAsync(method, path, json, idempotencyKey, grant, ct);

        // Only 401 triggers a refresh. A 403 goes straight to an authorisation fault, and a second
        // 401 ends there too.
        if (reply.Status == 401)
        {
            // The refused token is passed along so the provider can tell which token was refused.
            grant = await _tokens.RefreshAfterRefusalAsync(grant.AccessToken, ct)
                ?? throw new XeroApiException(XeroFault.NotConnected);

            reply = await SendOnceAsync(method, path, json, idempotencyKey, grant, ct);
        }

        if (reply.Status is >= 200 and < 300)
        {
            return reply.Body;
        }

        // Only a rejected call has its body read for the vendor's validation message.
        var fault = XeroHttp.FaultOf(reply.Status);
        string? vendorMessage = fault == XeroFault.Rejected ? AccountingReplyReader.ReadValidationMessage(reply.Body) : null;
        // A rate-limited fault always carries a pause, falling back to DefaultPause when the reply
        // named none. Other faults carry none.
        TimeSpan? retryAfter = fault != XeroFault.RateLimited ? null : reply.RetryAfter ?? XeroRateGate.DefaultPause;

        throw new XeroApiException(fault, vendorMessage, retryAfter);
    }

    private async Task<VendorResponse> SendOnceAsync(HttpMethod method, string path, string? json, string? idempotencyKey, AccessGrant grant, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, new Uri(_apiOrigin, BasePath + path));

        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", grant.AccessToken);
        // TryAddWithoutValidation sends the header as given, without the header parser checking
        // the value.
        request.Headers.TryAddWithoutValidation(TenantHeader, grant.TenantId);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(JsonMediaType));

        if (idempotencyKey is not null)
        {
            request.Headers.TryAddWithoutValidation(IdempotencyHeader, idempotencyKey);
        }

        if (json is not null)
        {
            request.Content = new StringContent(json, Encoding.UTF8, JsonMediaType);
        }

        // The slot is taken only once the request is built. It is held through the send and
        // Observe, and released when the method returns. The rate counts are therefore recorded
        // before the next call may enter.
        using var slot = await _gate.EnterAsync(ct);

        var reply = await _http.SendAsync(request, _apiOrigin, ct);
        _gate.Observe(reply);

        return reply;
    }
}
