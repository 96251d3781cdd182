using System.Collections.Generic;

using Hostpanel.Sdk.Plugins.Enums;

namespace Renrelia.Hostpanel.Plugins.Xero.Sync;

/// <summary>
/// Immutable, so a change means a new copy. Value equality compares the lists by reference, not by
/// content. With no payments or refunds, a non-voided record needs only a XeroId to complete, since
/// All is true on an empty list.
/// </summary>
public sealed record SyncRecord(
    BillingDocumentKind Kind,
    int DocumentId,
    int ClientId,
    string Currency,
    long WrittenVersion,
    string? XeroId,
    string? ContentHash,
    bool VoidDone,
    IReadOnlyList<PaymentEntry> Payments,
    IReadOnlyList<RefundEntry> Refunds,
    SyncState State,
    int Attempts,
    SyncError? LastError,
    DateTimeOffset UpdatedAt)
{
    /// <summary>
    /// True when the push has fully converged against its current document: for a voided
    /// document, the void reissue has been done; otherwise the document exists in Xero and
    /// every push-side payment and refund is accounted for. <paramref name="voided"/> is the
    /// live document's void state, which determines whether the void reissue applies.
    /// </summary>
    public bool IsComplete(bool voided) =>
        voided
            ? VoidDone
            : XeroId is not null && Payments.All(payment => payment.Done) && Refunds.All(refund => refund.PaymentDone);
}
