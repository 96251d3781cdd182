namespace Renrelia.Hostpanel.Plugins.Xero.Sync;

/// <summary>
/// One refund the push owns: the ledger refund's identity, amount and date, the linked host
/// credit note if any, and the Xero credit-note identity once one is known. PaymentDone
/// records that the refund's push work is done.
/// </summary>
public sealed record RefundEntry(
    int RefundId,
    decimal Amount,
    DateTimeOffset RefundedAt,
    int? HostCreditNoteId,
    string? XeroCreditNoteId,
    bool PaymentDone);
