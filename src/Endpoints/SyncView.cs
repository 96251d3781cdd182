using System.Text.Json.Serialization;
using Renrelia.Hostpanel.Plugins.Xero.Sync;

namespace Renrelia.Hostpanel.Plugins.Xero.Endpoints;

/// <summary>
/// The per-document sync reading, as the UI sees it - one row per tracked invoice or credit
/// note, keyed by its document id.
/// The payment counters: <paramref name="Payments"/> the captured transactions on the invoice,
/// <paramref name="PaymentsSynced"/> those Xero has confirmed, <paramref name="UnmatchedReversals"/>
/// captured reversals with no original to ride over. The refund counters:
/// <paramref name="Refunds"/> the captured credit refunds, <paramref name="RefundsSynced"/> those
/// Xero has confirmed.
/// <paramref name="XeroId"/> and <paramref name="WrittenVersion"/> are <c>null</c>/<c>0</c> until the
/// first successful push.
/// </summary>
/// <param name="DocumentId">The document's primary key.</param>
/// <param name="State">Canonical display state: <c>synced</c>, <c>failed</c> or <c>queued</c>.</param>
/// <param name="Attempts">Push attempts so far.</param>
/// <param name="LastError">Code of the last recorded error, if any.</param>
/// <param name="Detail">Detail of the last recorded error, if any.</param>
/// <param name="LastErrorAt">When the last error was recorded, if any.</param>
/// <param name="XeroId">The document's id at Xero, once written.</param>
/// <param name="WrittenVersion">The document version last written to Xero.</param>
/// <param name="Payments">Captured payments on the document.</param>
/// <param name="PaymentsSynced">Payments Xero has confirmed.</param>
/// <param name="UnmatchedReversals">Reversals with no original payment.</param>
/// <param name="Refunds">Captured credit refunds.</param>
/// <param name="RefundsSynced">Refunds Xero has confirmed.</param>
/// <param name="UpdatedAt">Last change to the tracked record.</param>
public sealed record SyncView(
    [property: JsonPropertyName("documentId")] int DocumentId,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("attempts")] int Attempts,
    [property: JsonPropertyName("lastError")] string? LastError,
    [property: JsonPropertyName("detail")] string? Detail,
    [property: JsonPropertyName("lastErrorAt")] DateTimeOffset? LastErrorAt,
    [property: JsonPropertyName("xeroId")] string? XeroId,
    [property: JsonPropertyName("writtenVersion")] long WrittenVersion,
    [property: JsonPropertyName("payments")] int Payments,
    [property: JsonPropertyName("paymentsSynced")] int PaymentsSynced,
    [property: JsonPropertyName("unmatchedReversals")] int UnmatchedReversals,
    [property: JsonPropertyName("refunds")] int Refunds,
    [property: JsonPropertyName("refundsSynced")] int RefundsSynced,
    [property: JsonPropertyName("updatedAt")] DateTimeOffset UpdatedAt)
{
    /// <summary>
    /// Stored sync state to its canonical wire words: <c>Synced</c> reads <c>synced</c>,
    /// <c>Failed</c> reads <c>failed</c>, anything else reads <c>queued</c>.
    /// </summary>
    /// <param name="record">Never null.</param>
    /// <returns>The canonical row.</returns>
    public static SyncView From(SyncRecord record)
    {
        // A null record throws here, before any of its fields are read.
        ArgumentNullException.ThrowIfNull(record);
        // Any stored state other than Synced or Failed, including one added to SyncState later,
        // falls through to queued. The UI therefore only ever sees the three canonical words.
        var state = record.State switch
        {
            SyncState.Synced => "synced",
            SyncState.Failed => "failed",
            _ => "queued",
        };
        // The three error fields all come from the one LastError, so they are either all set or
        // all null. The payment counters are each counted over the same Payments list, so they can
        // overlap and need not add up. For example, three captured entries, two confirmed and one
        // an unmatched reversal, read payments 3, paymentsSynced 2, unmatchedReversals 1.
        // RefundsSynced counts refunds whose PaymentDone is set.
        return new SyncView(
            record.DocumentId,
            state,
            record.Attempts,
            record.LastError?.Code,
            record.LastError?.Detail,
            record.LastError?.At,
            record.XeroId,
            record.WrittenVersion,
            record.Payments.Count,
            record.Payments.Count(payment => payment.Done),
            record.Payments.Count(payment => payment.Unmatched),
            record.Refunds.Count,
            record.Refunds.Count(refund => refund.PaymentDone),
            record.UpdatedAt);
    }
}
