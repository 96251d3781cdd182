using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Hostpanel.Sdk.Plugins.Accounting;
using Renrelia.Hostpanel.Plugins.Xero.Settings;
using Renrelia.Hostpanel.Plugins.Xero.Vendor;

namespace Renrelia.Hostpanel.Plugins.Xero.Sync;

/// <summary>
/// Builds Xero payloads from Hostpanel billing documents, deterministically and without side
/// effects, so renderer tests can assert payloads without the accounting service or HTTP.
/// </summary>
public static class DocumentBuilder
{
    private const int MoneyDecimals = 2;
    private const int MaxDescriptionLength = 4000;
    private const int MaxReferenceLength = 255;
    private const int MaxContactNameLength = 200;
    private const int MaxEmailLength = 255;
    private const int MaxTaxNumberLength = 50;
    private const int MaxAddressLineLength = 500;
    private const int MaxCityLength = 255;
    private const int MaxPostalCodeLength = 50;
    private const int MaxCountryLength = 50;

    /// <summary>The lines of a snapshot, one per document line in recorded order.</summary>
    /// <param name="document">The billing snapshot to render.</param>
    /// <param name="accounts">The account to book, keyed by the snapshot currency.</param>
    /// <param name="taxes">The local-to-Xero TAX map.</param>
    /// <exception cref="ArgumentNullException"><paramref name="document"/> is null.</exception>
    /// <exception cref="TaxNotMappedException">A line carries a component with no map entry.</exception>
    public static IReadOnlyList<LineDraft> Lines(BillingDocument document, CurrencyAccounts accounts, TaxMap taxes)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(accounts);
        ArgumentNullException.ThrowIfNull(taxes);
        var drafts = new List<LineDraft>();
        drafts.AddRange(document.Lines.Select(line => Line(line, accounts, taxes)));
        return drafts.AsReadOnly();
    }

    /// <summary>A sales invoice for the document.</summary>
    /// <param name="document">The issued invoice snapshot.</param>
    /// <param name="contactId">The Xero contact the invoice is billed to.</param>
    /// <param name="lines">The rendered lines, from <see cref="Lines"/>.</param>
    /// <exception cref="ArgumentNullException"><paramref name="document"/> is null.</exception>
    public static SalesDocumentDraft Invoice(BillingDocument document, string contactId, IReadOnlyList<LineDraft> lines)
    {
        ArgumentNullException.ThrowIfNull(document);
        return new SalesDocumentDraft(
            contactId,
            IdempotencyKeys.InvoiceNumber(document.DocumentId),
            Reference(document),
            DateOf(document.IssuedAt),
            document.DueAt is { } due ? DateOf(due) : null,
            document.Currency,
            AmountMode(document),
            lines);
    }

    /// <summary>A credit note for the document, without a due date.</summary>
    /// <param name="document">The credit-note snapshot.</param>
    /// <param name="contactId">The Xero contact the credit note is booked against.</param>
    /// <param name="lines">The rendered lines, from <see cref="Lines"/>.</param>
    /// <exception cref="ArgumentNullException"><paramref name="document"/> is null.</exception>
    public static SalesDocumentDraft CreditNote(BillingDocument document, string contactId, IReadOnlyList<LineDraft> lines)
    {
        ArgumentNullException.ThrowIfNull(document);
        return new SalesDocumentDraft(
            contactId,
            IdempotencyKeys.CreditNoteNumber(document.DocumentId),
            Reference(document),
            DateOf(document.IssuedAt),
            null,
            document.Currency,
            AmountMode(document),
            lines);
    }

    /// <summary>A refund credit note that spreads one invoice refund proportionally over the invoice lines.</summary>
    /// <param name="invoice">The refunded invoice snapshot; its lines carry the booked amounts.</param>
    /// <param name="refund">The refund to consume.</param>
    /// <param name="contactId">The Xero contact the credit note is booked against.</param>
    /// <param name="invoiceLines">The rendered invoice lines, from <see cref="Lines"/>.</param>
    /// <exception cref="ArgumentNullException">An argument is null.</exception>
    public static SalesDocumentDraft? RefundCreditNote(
        BillingDocument invoice,
        RefundEntry refund,
        string? contactId,
        IReadOnlyList<LineDraft> invoiceLines)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        ArgumentNullException.ThrowIfNull(refund);
        ArgumentNullException.ThrowIfNull(invoiceLines);
        // With tax-inclusive prices the net already is gross; otherwise the line's tax is added.
        var gross = invoiceLines.Select(line => Gross(line, invoice.TaxInclusive)).ToList();
        decimal grossTotal = gross.Sum();
        // Returning here also keeps grossTotal, which is divided by below, away from zero.
        if (grossTotal <= 0m || refund.Amount <= 0m)
        {
            return null;
        }

        string description = Limit("Refund of " + invoice.Number, MaxDescriptionLength) ?? "Refund";
        var drafts = new List<LineDraft>();
        // This is the line that absorbs the rounding remainder. It always exists here, because a
        // positive grossTotal needs at least one positive line.
        int lastBookedLine = gross.FindLastIndex(amount => amount > 0m);
        decimal remainder = 0m;
        for (int index = 0; index < invoiceLines.Count; index++)
        {
            bool last = index == lastBookedLine;
            // Each share is the refund scaled by the line's part of the gross total, rounded to
            // cents. The last booked line takes whatever is left, so the shares add up exactly to
            // refund.Amount. Example: 10.00 over three lines of 30 each gives 3.33, 3.33 and 10.00
            // - 6.66 = 3.34.
            decimal amount = last ? refund.Amount - remainder : Math.Round(refund.Amount * gross[index] / grossTotal, MoneyDecimals, MidpointRounding.AwayFromZero);
            // Zero shares and lines with no positive gross get no credit line, and so take nothing
            // from the remainder.
            if (amount == 0m || gross[index] <= 0m || index > lastBookedLine)
            {
                continue;
            }

            remainder += amount;

            // The invoice line's tax is scaled by the refunded fraction of its gross. Example: a
            // line of gross 110 with tax 10 and a share of 11 gives tax 1.00.
            decimal taxAmount = Math.Round(invoiceLines[index].TaxAmount * amount / gross[index], MoneyDecimals, MidpointRounding.AwayFromZero);
            // Account code and tax type are copied from the invoice line, so the refund books
            // against what the invoice booked.
            drafts.Add(new LineDraft(description, 1m, amount, 0m, invoiceLines[index].AccountCode, invoiceLines[index].TaxType, taxAmount));
        }

        return drafts.Count == 0
            ? null
            : new SalesDocumentDraft(
                contactId,
                IdempotencyKeys.RefundCreditNoteNumber(invoice.DocumentId, refund.RefundId),
                Reference(invoice),
                DateOf(refund.RefundedAt),
                null,
                invoice.Currency,
                LineAmountMode.Inclusive,
                drafts);
    }

    /// <summary>The Xero contact for a billing party, keyed by the Hostpanel client.</summary>
    /// <param name="party">The client snapshot consumers hand over.</param>
    /// <exception cref="ArgumentNullException"><paramref name="party"/> is null.</exception>
    public static ContactDraft Contact(BillingParty party)
    {
        ArgumentNullException.ThrowIfNull(party);
        string number = IdempotencyKeys.ContactNumber(party.ClientId);
        string name = Limit(party.DisplayName, MaxContactNameLength) ?? "Client";
        AddressDraft? address = party.Address is { } snapshot
            ? new AddressDraft(
                Line1: Limit(snapshot.Line1, MaxAddressLineLength),
                Line2: Limit(snapshot.Line2, MaxAddressLineLength),
                City: Limit(snapshot.City, MaxCityLength),
                Region: Limit(snapshot.Region, MaxCityLength),
                PostalCode: Limit(snapshot.PostalCode, MaxPostalCodeLength),
                Country: Limit(snapshot.CountryCode, MaxCountryLength))
            : null;
        // An address whose fields all cleaned down to null is dropped, so no empty address is
        // sent.
        if (address is { Line1: null, Line2: null, City: null, Region: null, PostalCode: null, Country: null })
        {
            address = null;
        }

        // Appending the contact number keeps clients that share a display name apart, e.g. "Acme
        // (HP-C42)".
        return new ContactDraft(string.Create(CultureInfo.InvariantCulture, $"{name} ({number})"), number, Limit(party.Email, MaxEmailLength), Limit(party.TaxId, MaxTaxNumberLength), address);
    }

    /// <summary>The hexadecimal SHA-256 of a payload's default JSON serialisation.</summary>
    /// <typeparam name="T">The payload type.</typeparam>
    /// <param name="draft">The payload to fingerprint.</param>
    public static string Fingerprint<T>(T draft)
    {
        // Default serializer options are used, so renaming, adding or reordering a payload
        // property changes the fingerprint of otherwise equal payloads.
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(draft)));
        // The result is 64 uppercase hex characters.
        return Convert.ToHexString(hash);
    }

    /// <summary>The Xero document Reference: the document's own number, or a stable
    /// per-document reference when the number is blank.</summary>
    /// <param name="document">The snapshot the reference is generated for.</param>
    /// <exception cref="ArgumentNullException"><paramref name="document"/> is null.</exception>
    public static string Reference(BillingDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        return Limit(document.Number, MaxReferenceLength)
            ?? string.Create(CultureInfo.InvariantCulture, $"{document.Kind} {document.DocumentId}");
    }

    /// <summary>The calendar date of an instant in its UTC frame.</summary>
    /// <param name="moment">The timestamp to read.</param>
    public static DateOnly DateOf(DateTimeOffset moment) => DateOnly.FromDateTime(moment.UtcDateTime);

    private static LineDraft Line(BillingDocumentLine line, CurrencyAccounts accounts, TaxMap taxes)
    {
        var components = line.Taxes.Select(TaxRule.Of).ToList();
        // The whole component list is looked up at once, so a compound tax must map as one entry.
        // An unmapped line aborts the entire render.
        string taxType = taxes.Find(components)
            ?? throw new TaxNotMappedException(string.Join(" + ", components));
        string description = Limit(line.Description, MaxDescriptionLength)
            ?? string.Create(CultureInfo.InvariantCulture, $"Line {line.LineId}");
        return new LineDraft(
            description,
            line.Quantity,
            line.UnitPrice,
            line.DiscountPercent,
            accounts.SalesAccountCode,
            taxType,
            line.TaxAmount);
    }

    private static LineAmountMode AmountMode(BillingDocument document) =>
        document.TaxInclusive ? LineAmountMode.Inclusive : LineAmountMode.Exclusive;

    private static decimal Gross(LineDraft line, bool taxInclusive)
    {
        // DiscountRate is a percentage. Example: 3 × 9.99 at 10 % is 26.973, which rounds to
        // 26.97.
        decimal net = Math.Round(line.Quantity * line.UnitAmount * (1m - line.DiscountRate / 100m), MoneyDecimals, MidpointRounding.AwayFromZero);
        return taxInclusive ? net : net + line.TaxAmount;
    }

    /// <summary>Empty or whitespace-only text becomes <c>null</c>; otherwise control
    /// characters are stripped, the text is trimmed of surrounding whitespace and the
    /// result is truncated to the limit.</summary>
    private static string? Limit(string? text, int maxLength)
    {
        // Returning null lets callers fall back with ??.
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Stripping runs before trimming, so text made only of non-whitespace control characters
        // also ends up null.
        string clean = new(text.Where(character => !char.IsControl(character)).ToArray());
        string trimmed = clean.Trim();
        if (trimmed.Length == 0)
        {
            return null;
        }

        // The length counts UTF-16 chars.
        return trimmed.Length <= maxLength ? trimmed : trimmed[..maxLength];
    }
}
