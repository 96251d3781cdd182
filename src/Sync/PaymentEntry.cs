namespace Renrelia.Hostpanel.Plugins.Xero.Sync;

/// <summary>
/// One ledger item the push owns: the payment id, whether it is a reversal, and its amount.
/// XeroPaymentId is Xero's identity for the entry's payment, and ReversedBy the payment id of
/// the reversal that nets it. Done records that the entry is no longer outstanding push work;
/// Unmatched flags an entry that could not be matched.
/// </summary>
public sealed record PaymentEntry(
    int PaymentId,
    bool IsReversal,
    decimal Amount,
    string? XeroPaymentId,
    int? ReversedBy,
    bool Done,
    bool Unmatched);
