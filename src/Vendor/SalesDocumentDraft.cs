namespace Renrelia.Hostpanel.Plugins.Xero.Vendor;

/// <summary>
/// Provider-neutral inputs for a Xero Invoice or Credit Note.
/// </summary>
/// <param name="ContactId">Resolved Xero ContactID (resolve-on-miss resolves before calling).</param>
/// <param name="Number">Xero-side document number reference; null if Xero assigns.</param>
/// <param name="Reference">Free-text reference field on the document.</param>
/// <param name="Date">Document date (IssueDate on Invoice; DateISO on Credit Note).</param>
/// <param name="DueDate">Invoice due date; null for Credit Notes.</param>
/// <param name="Currency">ISO 4217 code (e.g. "USD").</param>
/// <param name="LineAmounts">Tax-exclusive or tax-inclusive convention for the line amounts.</param>
/// <param name="Lines">Ordered line items.</param>
public sealed record SalesDocumentDraft(
    string ContactId,
    string? Number,
    string Reference,
    DateOnly Date,
    DateOnly? DueDate,
    string Currency,
    LineAmountMode LineAmounts,
    IReadOnlyList<LineDraft> Lines);
