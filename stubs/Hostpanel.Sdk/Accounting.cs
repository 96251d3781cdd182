// Stand-in for the host panel's plugin SDK (Hostpanel.Sdk.Plugins.Accounting), which no registry
// serves: only the contract types and members the plug-in uses.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Accounting;

/// <summary>A plug-in that mirrors the panel's billing documents.</summary>
public interface IAccountingSyncPlugin
{
    /// <summary>Applies one billing event; a throw asks the host to deliver it again later.</summary>
    Task OnBillingDocumentEventAsync(BillingDocumentEvent billingEvent, CancellationToken ct);
}

/// <summary>What happened to a billing document. Every invoice kind comes before the credit note kinds.</summary>
public enum BillingDocumentEventKind
{
    /// <summary>An invoice was issued.</summary>
    InvoiceIssued,
    /// <summary>An issued invoice was changed.</summary>
    InvoiceUpdated,
    /// <summary>An invoice was voided.</summary>
    InvoiceVoided,
    /// <summary>A payment was received against an invoice.</summary>
    PaymentReceived,
    /// <summary>A received payment was reversed.</summary>
    PaymentReversed,
    /// <summary>A refund was issued against an invoice.</summary>
    RefundIssued,
    /// <summary>A credit note was created.</summary>
    CreditNoteCreated,
    /// <summary>A credit note was voided.</summary>
    CreditNoteVoided,
}

/// <summary>One delivered billing event with the document as it stands after it.</summary>
public sealed record BillingDocumentEvent
{
    /// <summary>What happened.</summary>
    public BillingDocumentEventKind Kind { get; init; }
    /// <summary>The host's key for this delivery.</summary>
    public string IdempotencyKey { get; init; } = string.Empty;
    /// <summary>The document after the event.</summary>
    public BillingDocument Document { get; init; } = null!;
    /// <summary>The payment a payment event carries.</summary>
    public BillingPayment? Payment { get; init; }
    /// <summary>The refund a refund event carries.</summary>
    public BillingRefund? Refund { get; init; }
}

/// <summary>An invoice or credit note snapshot.</summary>
public sealed record BillingDocument
{
    /// <summary>Invoice or credit note.</summary>
    public BillingDocumentKind Kind { get; init; }
    /// <summary>The host id.</summary>
    public int DocumentId { get; init; }
    /// <summary>Rises with every change.</summary>
    public long Version { get; init; }
    /// <summary>The document number.</summary>
    public string? Number { get; init; }
    /// <summary>The status.</summary>
    public BillingDocumentStatus Status { get; init; }
    /// <summary>The client billed.</summary>
    public BillingParty Client { get; init; } = null!;
    /// <summary>The ISO currency.</summary>
    public string Currency { get; init; } = string.Empty;
    /// <summary>Whether line prices include tax.</summary>
    public bool TaxInclusive { get; init; }
    /// <summary>When it was issued.</summary>
    public DateTimeOffset IssuedAt { get; init; }
    /// <summary>When it falls due.</summary>
    public DateTimeOffset? DueAt { get; init; }
    /// <summary>When it last changed.</summary>
    public DateTimeOffset UpdatedAt { get; init; }
    /// <summary>The lines.</summary>
    public IReadOnlyList<BillingDocumentLine> Lines { get; init; } = [];
    /// <summary>Payments and reversals recorded against it.</summary>
    public IReadOnlyList<BillingPayment> Payments { get; init; } = [];
    /// <summary>Refunds recorded against it.</summary>
    public IReadOnlyList<BillingRefund> Refunds { get; init; } = [];
}

/// <summary>One document line.</summary>
public sealed record BillingDocumentLine
{
    /// <summary>The host id.</summary>
    public int LineId { get; init; }
    /// <summary>The text.</summary>
    public string? Description { get; init; }
    /// <summary>The quantity.</summary>
    public decimal Quantity { get; init; }
    /// <summary>The unit price.</summary>
    public decimal UnitPrice { get; init; }
    /// <summary>The discount in percent.</summary>
    public decimal DiscountPercent { get; init; }
    /// <summary>The line's tax.</summary>
    public decimal TaxAmount { get; init; }
    /// <summary>The taxes applied.</summary>
    public IReadOnlyList<BillingTaxLine> Taxes { get; init; } = [];
}

/// <summary>One tax a line applies.</summary>
public sealed record BillingTaxLine
{
    /// <summary>The tax name.</summary>
    public string Name { get; init; } = string.Empty;
    /// <summary>The rate in percent.</summary>
    public decimal Rate { get; init; }
    /// <summary>Where it applies.</summary>
    public string? Jurisdiction { get; init; }
}

/// <summary>The client a document bills.</summary>
public sealed record BillingParty
{
    /// <summary>The host id.</summary>
    public int ClientId { get; init; }
    /// <summary>The name shown.</summary>
    public string? DisplayName { get; init; }
    /// <summary>The billing email.</summary>
    public string? Email { get; init; }
    /// <summary>The tax number.</summary>
    public string? TaxId { get; init; }
    /// <summary>The billing address.</summary>
    public BillingAddress? Address { get; init; }
}

/// <summary>A postal address.</summary>
public sealed record BillingAddress
{
    /// <summary>First line.</summary>
    public string? Line1 { get; init; }
    /// <summary>Second line.</summary>
    public string? Line2 { get; init; }
    /// <summary>City.</summary>
    public string? City { get; init; }
    /// <summary>Region.</summary>
    public string? Region { get; init; }
    /// <summary>Postal code.</summary>
    public string? PostalCode { get; init; }
    /// <summary>ISO country code.</summary>
    public string? CountryCode { get; init; }
}

/// <summary>A payment, or the reversal of one.</summary>
public sealed record BillingPayment
{
    /// <summary>The host id.</summary>
    public int PaymentId { get; init; }
    /// <summary>Whether this reverses an earlier payment.</summary>
    public bool IsReversal { get; init; }
    /// <summary>The amount.</summary>
    public decimal Amount { get; init; }
    /// <summary>The ISO currency.</summary>
    public string Currency { get; init; } = string.Empty;
    /// <summary>When it was received.</summary>
    public DateTimeOffset ReceivedAt { get; init; }
}

/// <summary>A refund of an invoice.</summary>
public sealed record BillingRefund
{
    /// <summary>The host id.</summary>
    public int RefundId { get; init; }
    /// <summary>The amount.</summary>
    public decimal Amount { get; init; }
    /// <summary>The ISO currency.</summary>
    public string Currency { get; init; } = string.Empty;
    /// <summary>When it was paid out.</summary>
    public DateTimeOffset RefundedAt { get; init; }
    /// <summary>The host credit note that backs it, if any.</summary>
    public int? CreditNoteId { get; init; }
}
