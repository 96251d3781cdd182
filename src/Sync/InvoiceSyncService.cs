using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Hostpanel.Sdk.Plugins;
using Hostpanel.Sdk.Plugins.Accounting;
using Hostpanel.Sdk.Plugins.Enums;
using Renrelia.Hostpanel.Plugins.Xero.Settings;
using Renrelia.Hostpanel.Plugins.Xero.Vendor;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Xero.Sync;

/// <summary>
/// Writes financial event and bill state into Xero.
/// </summary>
public sealed class InvoiceSyncService : IDisposable
{
    /// <summary>
    /// Per-document progress records.
    /// </summary>
    private readonly SyncRecordStore _records;

    /// <summary>
    /// Client for the Xero Accounting API.
    /// </summary>
    private readonly XeroAccountingClient _xero;

    /// <summary>
    /// Mapping from currency to accounts.
    /// </summary>
    private readonly AccountMap _accounts;

    /// <summary>
    /// Mapping from host tax to Xero tax.
    /// </summary>
    private readonly TaxMap _taxes;

    /// <summary>
    /// Source of the current time.
    /// </summary>
    private readonly TimeProvider _timeProvider;

    /// <summary>
    /// Logger for sync outcomes.
    /// </summary>
    private readonly ILogger _logger;

    /// <summary>
    /// Keeps one document from being processed by two calls at once.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Sets up the sync around its records, the vendor client and the mappings.
    /// </summary>
    /// <param name="records">Per-document progress records.</param>
    /// <param name="xero">Client for the Accounting API.</param>
    /// <param name="accounts">Mapping from currency to accounts.</param>
    /// <param name="taxes">Mapping from host tax to Xero tax.</param>
    /// <param name="timeProvider">Source of the current time.</param>
    /// <param name="logger">Logger for sync outcomes.</param>
    public InvoiceSyncService(SyncRecordStore records, XeroAccountingClient xero, AccountMap accounts, TaxMap taxes, TimeProvider timeProvider, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(records);
        ArgumentNullException.ThrowIfNull(xero);
        ArgumentNullException.ThrowIfNull(accounts);
        ArgumentNullException.ThrowIfNull(taxes);
        ArgumentNullException.ThrowIfNull(timeProvider);
        ArgumentNullException.ThrowIfNull(logger);
        _records = records;
        _xero = xero;
        _accounts = accounts;
        _taxes = taxes;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    /// <summary>
    /// Applies one delivered event, returning null when the kind carries nothing for Xero.
    /// </summary>
    /// <param name="billingEvent">The event to apply.</param>
    /// <param name="ct">Cancellation for the vendor calls.</param>
    public async Task<SyncResult> HandleAsync(BillingDocumentEvent billingEvent, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(billingEvent);
        var routed = Route(billingEvent);
        if (routed is null)
        {
            _logger.LogInformation("A billing event of kind {Kind} was ignored (key {Key}).", billingEvent.Kind, billingEvent.IdempotencyKey);
            return null;
        }
        return await ApplyAsync(billingEvent.Document, routed.Payment, routed.Refund, routed.Voided, ct);
    }

    /// <summary>
    /// Brings one document's Xero counterpart to match, using its progress record.
    /// </summary>
    public Task<SyncResult> ApplyAsync(BillingDocument document, CancellationToken ct) => ApplyAsync(document, payment: null, refund: null, voidRequested: false, ct);

    /// <summary>
    /// Reads the progress record of a document without changing it.
    /// </summary>
    /// <param name="kind">Invoice or credit note.</param>
    /// <param name="documentId">Host identifier of the document.</param>
    /// <param name="ct">Cancellation for the store call.</param>
    public Task<SyncRecord> GetAsync(BillingDocumentKind kind, int documentId, CancellationToken ct) => _records.GetAsync(kind, documentId, ct);

    /// <summary>
    /// Releases the gate that keeps documents from being processed twice.
    /// </summary>
    public void Dispose() => _gate.Dispose();

    /// <summary>
    /// How an event applies to its document: whether it voids it, and the payment or refund it carries.
    /// </summary>
    /// <param name="Voided">True when the event voids the document.</param>
    /// <param name="Payment">The payment the event carries, or null.</param>
    /// <param name="Refund">The refund the event carries, or null.</param>
    private sealed record Routed(bool Voided, BillingPayment Payment, BillingRefund Refund);

    /// <summary>
    /// Which document an event is about, or null when the event carries nothing for Xero.
    /// </summary>
    /// <param name="billingEvent">The event being routed.</param>
    private static Routed Route(BillingDocumentEvent billingEvent)
    {
        // Kinds are routed by their numeric order: every kind at or below RefundIssued counts as
        // an invoice event, so adding a kind to the enum before RefundIssued silently makes it an
        // invoice event too.
        var expected = billingEvent.Kind switch
        {
            <= BillingDocumentEventKind.RefundIssued => BillingDocumentKind.Invoice,
            BillingDocumentEventKind.CreditNoteCreated or BillingDocumentEventKind.CreditNoteVoided => BillingDocumentKind.CreditNote,
            _ => (BillingDocumentKind?)null,
        };
        // An event whose document kind differs from the kind its event implies is dropped like an
        // unknown kind. For example, a CreditNoteCreated event that carries an invoice is logged
        // as ignored and nothing is written.
        if (expected is null || billingEvent.Document.Kind != expected)
        {
            return null;
        }
        var voided = billingEvent.Kind is BillingDocumentEventKind.InvoiceVoided or BillingDocumentEventKind.CreditNoteVoided;
        // Only payment events carry their payment through. A payment attached to any other kind is
        // ignored.
        var payment = billingEvent.Kind is BillingDocumentEventKind.PaymentReceived or BillingDocumentEventKind.PaymentReversed ? billingEvent.Payment : null;
        var refund = billingEvent.Kind is BillingDocumentEventKind.RefundIssued ? billingEvent.Refund : null;
        return new Routed(voided, payment, refund);
    }

    /// <summary>
    /// The record with one payment entry changed to the given state.
    /// </summary>
    /// <param name="record">The record to change.</param>
    /// <param name="entry">The entry carrying the new state.</param>
    private static SyncRecord Replace(SyncRecord record, PaymentEntry entry) => record with { Payments = [.. record.Payments.Select(item => item.PaymentId == entry.PaymentId ? entry : item)] };

    /// <summary>
    /// The record with one refund entry changed to the given state.
    /// </summary>
    /// <param name="record">The record to change.</param>
    /// <param name="refund">The entry carrying the new state.</param>
    private static SyncRecord Replace(SyncRecord record, RefundEntry refund) => record with { Refunds = [.. record.Refunds.Select(item => item.RefundId == refund.RefundId ? refund : item)] };

    /// <summary>
    /// The payments a document is posted with, including one the event just added.
    /// </summary>
    /// <param name="document">The document.</param>
    /// <param name="extra">The payment the event just added, or null.</param>
    private static List<BillingPayment> PaymentsOf(BillingDocument document, BillingPayment extra)
    {
        var payments = document.Payments.ToList();
        // The event's payment is added only when the document does not already list that id, so a
        // repeated delivery does not post it twice.
        if (extra is not null && payments.TrueForAll(payment => payment.PaymentId != extra.PaymentId))
        {
            payments.Add(extra);
        }
        return payments;
    }

    /// <summary>
    /// The refunds a document is posted with, including one the event just added.
    /// </summary>
    /// <param name="document">The document.</param>
    /// <param name="extra">The refund the event just added, or null.</param>
    private static List<BillingRefund> RefundsOf(BillingDocument document, BillingRefund extra)
    {
        var refunds = document.Refunds.ToList();
        // The event's refund is added only when the document does not already list that id.
        if (extra is not null && refunds.TrueForAll(refund => refund.RefundId != extra.RefundId))
        {
            refunds.Add(extra);
        }
        return refunds;
    }

    /// <summary>
    /// Whether two currency codes agree, without caring about letter case.
    /// </summary>
    /// <param name="left">One code.</param>
    /// <param name="right">The other code.</param>
    private static bool SameCurrency(string left, string right) => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reconciles one document under the gate, skipping stale versions and documents already in step.
    /// </summary>
    /// <param name="document">The document to reconcile.</param>
    /// <param name="payment">The payment the event carries, or null.</param>
    /// <param name="refund">The refund the event carries, or null.</param>
    /// <param name="voidRequested">True when the event voids the document.</param>
    /// <param name="ct">Cancellation for the vendor and store calls.</param>
    private async Task<SyncResult> ApplyAsync(BillingDocument document, BillingPayment payment, BillingRefund refund, bool voidRequested, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(document);
        // One gate is shared by every document, so calls to this service run one at a time, not
        // just one per document.
        await _gate.WaitAsync(ct);
        try
        {
            var current = await _records.GetAsync(document.Kind, document.DocumentId, ct);
            // Only a strictly older version is skipped. The same version passes, so a repeated or
            // later event for it can still add a payment or refund.
            if (current is not null && document.Version < current.WrittenVersion)
            {
                _logger.LogInformation("{Kind} {DocumentId} version {Version} is older than the written {Written} and was skipped.", document.Kind, document.DocumentId, document.Version, current.WrittenVersion);
                return new SyncResult(current, true);
            }
            var voided = document.Status == BillingDocumentStatus.Voided || voidRequested;
            var payments = PaymentsOf(document, payment);
            var refunds = RefundsOf(document, refund);
            var record = Plan(current, document, payments, refunds);
            // The no-op path needs all three conditions: already synced, the same version, and a
            // merged plan the record reports as complete for this void flag. Anything else runs
            // the steps again.
            if (current is not null && current.State == SyncState.Synced && document.Version == current.WrittenVersion && record.IsComplete(voided))
            {
                return new SyncResult(current, false);
            }
            // The plan is saved as Queued before any vendor call, so a run that dies midway leaves
            // the new entries stored and the document queued.
            record = record with { State = SyncState.Queued };
            await _records.SaveAsync(record, ct);
            return new SyncResult(await RunAsync(record, document, payments, refunds, voided, ct), false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The record extended with a step for every payment and refund the document holds.
    /// </summary>
    /// <param name="existing">The stored record, or null on the first pass.</param>
    /// <param name="document">The document.</param>
    /// <param name="payments">The payments the document is posted with.</param>
    /// <param name="refunds">The refunds the document is posted with.</param>
    private SyncRecord Plan(SyncRecord existing, BillingDocument document, List<BillingPayment> payments, List<BillingRefund> refunds)
    {
        // A first pass starts at WrittenVersion 0 with the currency upper-cased and no steps done.
        var record = existing ?? new SyncRecord(document.Kind, document.DocumentId, document.Client.ClientId, document.Currency.ToUpperInvariant(), 0L, null, null, false, [], [], SyncState.Queued, 0, null, _timeProvider.GetUtcNow());
        var paymentEntries = record.Payments.ToList();
        // Only ids without an entry are added. Existing entries keep their progress and their
        // stored amount.
        paymentEntries.AddRange(payments.Where(payment => paymentEntries.TrueForAll(entry => entry.PaymentId != payment.PaymentId)).Select(payment => new PaymentEntry(payment.PaymentId, payment.IsReversal, payment.Amount, null, null, false, false)).ToList());
        var refundEntries = record.Refunds.ToList();
        refundEntries.AddRange(refunds.Where(refund => refundEntries.TrueForAll(entry => entry.RefundId != refund.RefundId)).Select(refund => new RefundEntry(refund.RefundId, refund.Amount, refund.RefundedAt, refund.CreditNoteId, null, false)).ToList());
        return record with { Payments = paymentEntries, Refunds = refundEntries };
    }

    /// <summary>
    /// Claims the document, drives the plan to an outcome and records what goes wrong along the way.
    /// </summary>
    /// <param name="record">The record carrying the plan.</param>
    /// <param name="document">The document being reconciled.</param>
    /// <param name="payments">The payments the document is posted with.</param>
    /// <param name="refunds">The refunds the document is posted with.</param>
    /// <param name="voided">True when the document should be voided rather than written.</param>
    /// <param name="ct">Cancellation for the vendor and store calls.</param>
    private async Task<SyncRecord> RunAsync(SyncRecord record, BillingDocument document, List<BillingPayment> payments, List<BillingRefund> refunds, bool voided, CancellationToken ct)
    {
        // When the claim is refused, the record is returned just as saved, still Queued, and
        // nothing is sent.
        if (!await _records.TryClaimAsync(record.Kind, record.DocumentId, ct))
        {
            return record;
        }
        try
        {
            // The attempt count is raised in memory and stored only by a later save.
            record = record with { Attempts = record.Attempts + 1, UpdatedAt = _timeProvider.GetUtcNow() };
            var accounts = _accounts.Find(document.Currency);
            // Voiding needs no accounts, so an unmapped currency only stops documents that are
            // being written.
            if (accounts is null && !voided)
            {
                return await FailAsync(record, SyncErrorCodes.CurrencyNotMapped, document.Currency.ToUpperInvariant(), ct);
            }
            // Every payment and refund must share the document's currency, ignoring case. Voiding
            // skips this check.
            if (!voided && (payments.Exists(payment => !SameCurrency(payment.Currency, document.Currency)) || refunds.Exists(refund => !SameCurrency(refund.Currency, document.Currency))))
            {
                return await FailAsync(record, SyncErrorCodes.CurrencyMismatch, document.Currency.ToUpperInvariant(), ct);
            }
            try
            {
                // Lines are built only for a write. A tax with no mapping throws here, before any
                // vendor call.
                var lines = voided ? null : DocumentBuilder.Lines(document, accounts, _taxes);
                record = await RunStepsAsync(record, document, payments, accounts, lines, voided, ct);
            }
            catch (TaxNotMappedException exception)
            {
                return await FailAsync(record, SyncErrorCodes.TaxNotMapped, AccountingReplyReader.Shorten(exception.Message), ct);
            }
            catch (SyncHaltException halt)
            {
                // Steps save progress as they go, so the stored record is newer than the in-memory
                // one from before the throw. The attempt count is copied across because only the
                // in-memory copy is sure to hold the increment.
                var recorded = await _records.GetAsync(record.Kind, record.DocumentId, ct) ?? record;
                recorded = recorded with { Attempts = record.Attempts };
                // A credit note without a Xero id yet only means its own sync has not run, so the
                // run is queued rather than failed. Every other halt code is recorded as a
                // failure.
                if (halt.Code == SyncErrorCodes.CreditNotePending)
                {
                    return await QueueAsync(recorded, halt.Code, ct);
                }
                return await FailAsync(recorded, halt.Code, halt.Detail, ct);
            }
            catch (XeroApiException exception)
            {
                _logger.LogWarning("The Xero sync of {Kind} {DocumentId} stopped ({Fault}).", record.Kind, record.DocumentId, exception.Fault);
                var recorded = await _records.GetAsync(record.Kind, record.DocumentId, ct) ?? record;
                recorded = recorded with { Attempts = record.Attempts };
                // Rejected and NotConnected need the administrator and end as Failed. Every other
                // fault is treated as passing and queued for another run.
                return exception.Fault switch
                {
                    XeroFault.Rejected => await FailAsync(recorded, SyncErrorCodes.VendorRejected, exception.VendorMessage, ct),
                    XeroFault.NotConnected => await FailAsync(recorded, SyncErrorCodes.NotConnected, null, ct),
                    _ => await QueueAsync(recorded, SyncErrorCodes.VendorUnavailable, ct),
                };
            }
            // A reversal that could not be matched leaves the record Failed even though every step
            // ran. The detail names the first such entry.
            var unmatched = record.Payments.FirstOrDefault(payment => payment.Unmatched);
            record = unmatched is null
                ? record with { State = SyncState.Synced, LastError = null, UpdatedAt = _timeProvider.GetUtcNow() }
                : record with { State = SyncState.Failed, LastError = new SyncError(SyncErrorCodes.ReversalUnmatched, string.Create(CultureInfo.InvariantCulture, $"payment entry {unmatched.PaymentId}"), _timeProvider.GetUtcNow()), UpdatedAt = _timeProvider.GetUtcNow() };
            await _records.SaveAsync(record, ct);
            _logger.LogInformation("{Kind} {DocumentId} is in step with Xero ({State}).", record.Kind, record.DocumentId, record.State);
            return record;
        }
        finally
        {
            // CancellationToken.None keeps the claim from staying held when the caller's token has
            // already fired.
            await _records.ReleaseAsync(record.Kind, record.DocumentId, CancellationToken.None);
        }
    }

    /// <summary>
    /// Brings the Xero document to the document's current state.
    /// </summary>
    /// <param name="record">The record carrying progress.</param>
    /// <param name="document">The document to reconcile.</param>
    /// <param name="payments">The payments the document is posted with.</param>
    /// <param name="accounts">The accounts the document is posted with.</param>
    /// <param name="lines">The lines the document is posted with.</param>
    /// <param name="voided">True when the document should be voided rather than written.</param>
    /// <param name="ct">Cancellation for the vendor and store calls.</param>
    private async Task<SyncRecord> RunStepsAsync(SyncRecord record, BillingDocument document, List<BillingPayment> payments, CurrencyAccounts accounts, IReadOnlyList<LineDraft> lines, bool voided, CancellationToken ct)
    {
        if (voided)
        {
            return await VoidAsync(record, document, ct);
        }
        var contactId = await EnsureContactAsync(document, ct);
        return document.Kind == BillingDocumentKind.Invoice
            ? await SyncInvoiceAsync(record, document, payments, accounts, lines, contactId, ct)
            : await SyncCreditNoteAsync(record, document, lines, contactId, ct);
    }

    /// <summary>
    /// Voids the Xero counterpart, returning an empty success when it never existed.
    /// </summary>
    /// <param name="record">The record carrying any existing counterpart.</param>
    /// <param name="document">The document being voided.</param>
    /// <param name="ct">Cancellation for the vendor and store calls.</param>
    private async Task<SyncRecord> VoidAsync(SyncRecord record, BillingDocument document, CancellationToken ct)
    {
        var isInvoice = document.Kind == BillingDocumentKind.Invoice;
        // Without a stored id the counterpart is looked up by number, so a document that was
        // created but whose id was never saved still gets voided.
        var xeroId = record.XeroId ?? (isInvoice ? await _xero.FindInvoiceAsync(IdempotencyKeys.InvoiceNumber(document.DocumentId), ct) : await _xero.FindCreditNoteAsync(IdempotencyKeys.CreditNoteNumber(document.DocumentId), ct));
        if (xeroId is not null && isInvoice)
        {
            await _xero.VoidInvoiceAsync(xeroId, IdempotencyKeys.InvoiceVoid(document.DocumentId), ct);
        }
        else if (xeroId is not null)
        {
            await _xero.VoidCreditNoteAsync(xeroId, IdempotencyKeys.CreditNoteVoid(document.DocumentId), ct);
        }
        // VoidDone is set even when no counterpart was found, so voiding a document that never
        // reached Xero ends as success.
        record = record with { XeroId = xeroId, VoidDone = true, WrittenVersion = document.Version };
        await _records.SaveAsync(record, ct);
        return record;
    }

    /// <summary>
    /// Creates or updates the Xero invoice and posts its payments and refunds.
    /// </summary>
    /// <param name="record">The record carrying the counterpart.</param>
    /// <param name="document">The invoice being synced.</param>
    /// <param name="payments">The payments the document is posted with.</param>
    /// <param name="accounts">The accounts the document is posted with.</param>
    /// <param name="lines">The lines the document is posted with.</param>
    /// <param name="contactId">The Xero contact the document is posted against.</param>
    /// <param name="ct">Cancellation for the vendor and store calls.</param>
    private async Task<SyncRecord> SyncInvoiceAsync(SyncRecord record, BillingDocument document, List<BillingPayment> payments, CurrencyAccounts accounts, IReadOnlyList<LineDraft> lines, string contactId, CancellationToken ct)
    {
        var draft = DocumentBuilder.Invoice(document, contactId, lines);
        var hash = DocumentBuilder.Fingerprint(draft);
        // The invoice is looked up by number before creating it, so a retry after a create whose
        // id was never saved adopts the existing invoice.
        if (record.XeroId is null)
        {
            var existing = await _xero.FindInvoiceAsync(draft.Number, ct);
            if (existing is not null)
            {
                // An adopted invoice keeps no content hash, so the check below always pushes the
                // current content onto it.
                record = record with { XeroId = existing };
            }
            else
            {
                var created = await _xero.CreateInvoiceAsync(draft, IdempotencyKeys.Invoice(document.DocumentId), ct);
                record = record with { XeroId = created, ContentHash = hash };
            }
            // The id is saved right away, so a later failure cannot lead to a second create.
            await _records.SaveAsync(record, ct);
        }
        if (!string.Equals(record.ContentHash, hash, StringComparison.Ordinal))
        {
            // The key includes the version, so each version of the document sends its update once.
            await _xero.UpdateInvoiceAsync(record.XeroId, draft, IdempotencyKeys.InvoiceUpdate(document.DocumentId, document.Version), ct);
            record = record with { ContentHash = hash };
            await _records.SaveAsync(record, ct);
        }
        // WrittenVersion only ever rises here. A lower version never moves it back.
        if (document.Version > record.WrittenVersion)
        {
            record = record with { WrittenVersion = document.Version };
            await _records.SaveAsync(record, ct);
        }
        // Payments are posted before refunds, and both run only after the invoice itself is
        // written.
        record = await PostPaymentsAsync(record, document, payments, accounts, ct);
        return await PostRefundsAsync(record, document, accounts, lines, contactId, ct);
    }

    /// <summary>
    /// Creates or updates the Xero credit note and returns its progress record.
    /// </summary>
    /// <param name="record">The record carrying the counterpart.</param>
    /// <param name="document">The credit note being synced.</param>
    /// <param name="lines">The lines the document is posted with.</param>
    /// <param name="contactId">The Xero contact the document is posted against.</param>
    /// <param name="ct">Cancellation for the vendor and store calls.</param>
    private async Task<SyncRecord> SyncCreditNoteAsync(SyncRecord record, BillingDocument document, IReadOnlyList<LineDraft> lines, string contactId, CancellationToken ct)
    {
        // Once the credit note exists in Xero, later versions only advance WrittenVersion. Its
        // content is never updated.
        if (record.XeroId is not null)
        {
            if (document.Version > record.WrittenVersion)
            {
                record = record with { WrittenVersion = document.Version };
                await _records.SaveAsync(record, ct);
            }
            return record;
        }
        var draft = DocumentBuilder.CreditNote(document, contactId, lines);
        // The lookup by number comes first, so a retry after an unsaved create reuses the credit
        // note.
        var xeroId = await _xero.FindCreditNoteAsync(draft.Number, ct) ?? await _xero.CreateCreditNoteAsync(draft, IdempotencyKeys.CreditNote(document.DocumentId), ct);
        record = record with { XeroId = xeroId, WrittenVersion = document.Version };
        await _records.SaveAsync(record, ct);
        return record;
    }

    /// <summary>
    /// Posts or removes the payments the document does not yet reflect.
    /// </summary>
    /// <param name="record">The record carrying progress.</param>
    /// <param name="document">The document being reconciled.</param>
    /// <param name="payments">The payments the document is posted with.</param>
    /// <param name="accounts">The accounts the document is posted with.</param>
    /// <param name="ct">Cancellation for the vendor and store calls.</param>
    private async Task<SyncRecord> PostPaymentsAsync(SyncRecord record, BillingDocument document, List<BillingPayment> payments, CurrencyAccounts accounts, CancellationToken ct)
    {
        foreach (var payment in payments)
        {
            // Plan has already added an entry for every payment in the list, so this lookup always
            // finds one.
            var entry = record.Payments.First(item => item.PaymentId == payment.PaymentId);
            if (entry.Done)
            {
                continue;
            }
            if (!payment.IsReversal)
            {
                var created = await _xero.CreatePaymentAsync(new PaymentDraft(record.XeroId, false, accounts.BankAccountCode, DocumentBuilder.DateOf(payment.ReceivedAt), payment.Amount, DocumentBuilder.Reference(document)), IdempotencyKeys.Payment(document.DocumentId, payment.PaymentId), ct);
                record = Replace(record, entry with { XeroPaymentId = created, Done = true });
            }
            else
            {
                // A reversal deletes a posted payment only when exactly one posted, unreversed,
                // non-reversal payment has the same amount. For example, two posted payments of
                // 10.00 and a reversal of 10.00 give two candidates, and nothing is deleted.
                var candidates = record.Payments.Where(item => !item.IsReversal && item.Done && item.XeroPaymentId is not null && item.ReversedBy is null && item.Amount == payment.Amount).ToList();
                if (candidates.Count == 1)
                {
                    await _xero.DeletePaymentAsync(candidates[0].XeroPaymentId, IdempotencyKeys.PaymentReversal(document.DocumentId, payment.PaymentId), ct);
                    record = Replace(record, candidates[0] with { ReversedBy = payment.PaymentId });
                    record = Replace(record, entry with { Done = true });
                }
                else
                {
                    _logger.LogWarning("Reversal {PaymentId} of invoice {DocumentId} matches {Count} payments and was left to the administrator.", payment.PaymentId, document.DocumentId, candidates.Count);
                    // Zero or several candidates mark the entry done, so it is never retried, and
                    // unmatched, which RunAsync turns into a Failed record.
                    record = Replace(record, entry with { Done = true, Unmatched = true });
                }
            }
            // Each payment's outcome is saved before the next one, so a later failure does not
            // post it again.
            await _records.SaveAsync(record, ct);
        }
        return record;
    }

    /// <summary>
    /// Refunds an invoice with the document's own credit note when it has one, and with a
    /// silent credit note when it does not.
    /// </summary>
    /// <param name="record">The record carrying progress.</param>
    /// <param name="document">The document being reconciled.</param>
    /// <param name="accounts">The accounts the document is posted with.</param>
    /// <param name="lines">The lines the document is posted with.</param>
    /// <param name="contactId">The Xero contact the document is posted against.</param>
    /// <param name="ct">Cancellation for the vendor and store calls.</param>
    private async Task<SyncRecord> PostRefundsAsync(SyncRecord record, BillingDocument document, CurrencyAccounts accounts, IReadOnlyList<LineDraft> lines, string contactId, CancellationToken ct)
    {
        // This walks the record's refund entries rather than the event's refunds, so entries left
        // unpaid by an earlier run are retried. The list is copied because the record is replaced
        // inside the loop.
        foreach (var pending in record.Refunds.Where(refund => !refund.PaymentDone).ToList())
        {
            var refund = pending;
            if (refund.XeroCreditNoteId is null)
            {
                // A refund tied to a host credit note waits for that note's Xero id. A refund
                // without one gets a credit note made for it.
                refund = refund.HostCreditNoteId is { } hostCreditNoteId ? await ResolveHostCreditNoteAsync(refund, hostCreditNoteId, ct) : await CreateRefundCreditNoteAsync(document, refund, lines, contactId, ct);
                record = Replace(record, refund);
                // The credit note id is stored before the payment, so a retry reuses the note
                // instead of making another.
                await _records.SaveAsync(record, ct);
            }
            await _xero.CreatePaymentAsync(new PaymentDraft(refund.XeroCreditNoteId, true, accounts.BankAccountCode, DocumentBuilder.DateOf(refund.RefundedAt), refund.Amount, DocumentBuilder.Reference(document)), IdempotencyKeys.RefundPayment(document.DocumentId, refund.RefundId), ct);
            record = Replace(record, refund with { PaymentDone = true });
            await _records.SaveAsync(record, ct);
        }
        return record;
    }

    /// <summary>
    /// The Xero counterpart of a host credit note the entry still points to.
    /// </summary>
    /// <param name="refund">The refund the credit note refunds.</param>
    /// <param name="hostCreditNoteId">The host credit note.</param>
    /// <param name="ct">Cancellation for the lookup.</param>
    private async Task<RefundEntry> ResolveHostCreditNoteAsync(RefundEntry refund, int hostCreditNoteId, CancellationToken ct)
    {
        var creditNote = await _records.GetAsync(BillingDocumentKind.CreditNote, hostCreditNoteId, ct);
        // No record, or a record without a Xero id, halts the run as creditNotePending, which is
        // queued.
        var xeroId = creditNote?.XeroId ?? throw new SyncHaltException(SyncErrorCodes.CreditNotePending, string.Create(CultureInfo.InvariantCulture, $"credit note {hostCreditNoteId}"));
        return refund with { XeroCreditNoteId = xeroId };
    }

    /// <summary>
    /// Creates a silent credit note that backs a refund when the host issued none of its own.
    /// </summary>
    /// <param name="document">The invoice being refunded.</param>
    /// <param name="refund">The refund the credit note refunds.</param>
    /// <param name="lines">The lines the document is posted with.</param>
    /// <param name="contactId">The Xero contact the document is posted against.</param>
    /// <param name="ct">Cancellation for the vendor and store calls.</param>
    private async Task<RefundEntry> CreateRefundCreditNoteAsync(BillingDocument document, RefundEntry refund, IReadOnlyList<LineDraft> lines, string contactId, CancellationToken ct)
    {
        // A null draft means the refund cannot be spread over the invoice lines, and it is
        // recorded as a failure.
        var draft = DocumentBuilder.RefundCreditNote(document, refund, contactId, lines) ?? throw new SyncHaltException(SyncErrorCodes.RefundNotAllocatable, string.Create(CultureInfo.InvariantCulture, $"refund {refund.RefundId}"));
        var xeroId = await _xero.FindCreditNoteAsync(draft.Number, ct) ?? await _xero.CreateCreditNoteAsync(draft, IdempotencyKeys.RefundCreditNote(document.DocumentId, refund.RefundId), ct);
        return refund with { XeroCreditNoteId = xeroId };
    }

    /// <summary>
    /// Resolves the Xero contact for the document and makes sure it is written.
    /// </summary>
    /// <param name="document">The document whose client should have a contact.</param>
    /// <param name="ct">Cancellation for the vendor and store calls.</param>
    private async Task<string> EnsureContactAsync(BillingDocument document, CancellationToken ct)
    {
        var clientId = document.Client.ClientId;
        var draft = DocumentBuilder.Contact(document.Client);
        var fingerprint = DocumentBuilder.Fingerprint(draft);
        var record = await _records.GetContactAsync(clientId, ct);
        if (record is null)
        {
            // A contact found by number gets no fingerprint, so the check below updates it with
            // the client's current details. A contact created here stores its fingerprint and is
            // not updated.
            var existing = await _xero.FindContactAsync(draft.ContactNumber, ct);
            record = existing is not null
                ? new ContactRecord(existing, null)
                : new ContactRecord(await _xero.CreateContactAsync(draft, IdempotencyKeys.Contact(clientId), ct), fingerprint);
            await _records.SaveContactAsync(clientId, record, ct);
        }
        if (!string.Equals(record.Fingerprint, fingerprint, StringComparison.Ordinal))
        {
            // The marker combines the kind letter, the document id and the start of the new
            // fingerprint. For example, invoice 42 gives "i42-..." and credit note 42 gives
            // "c42-...", so their contact updates use different keys, and a second change seen at
            // the same version is not taken for a replay of the first.
            var marker = string.Create(CultureInfo.InvariantCulture, $"{(document.Kind == BillingDocumentKind.Invoice ? 'i' : 'c')}{document.DocumentId}-{fingerprint[..16]}");
            await _xero.UpdateContactAsync(record.ContactId, draft, IdempotencyKeys.ContactUpdate(clientId, marker, document.Version), ct);
            record = record with { Fingerprint = fingerprint };
            await _records.SaveContactAsync(clientId, record, ct);
        }
        return record.ContactId;
    }

    /// <summary>
    /// Records a failure the administrator has to act on.
    /// </summary>
    /// <param name="record">The record to mark failed.</param>
    /// <param name="code">A short code naming the failure.</param>
    /// <param name="detail">A value naming the offending item, or null when there is none.</param>
    /// <param name="ct">Cancellation for the store call.</param>
    private async Task<SyncRecord> FailAsync(SyncRecord record, string code, string detail, CancellationToken ct)
    {
        var now = _timeProvider.GetUtcNow();
        record = record with { State = SyncState.Failed, LastError = new SyncError(code, detail, now), UpdatedAt = now };
        await _records.SaveAsync(record, ct);
        _logger.LogWarning("The Xero sync of {Kind} {DocumentId} failed ({Code}).", record.Kind, record.DocumentId, code);
        return record;
    }

    /// <summary>
    /// Queues the sync for another run, remembering what held it up.
    /// </summary>
    /// <param name="record">The record to queue.</param>
    /// <param name="code">A short code naming the state.</param>
    /// <param name="ct">Cancellation for the store call.</param>
    private async Task<SyncRecord> QueueAsync(SyncRecord record, string code, CancellationToken ct)
    {
        var now = _timeProvider.GetUtcNow();
        // A queued record keeps the code that held it up but no detail.
        record = record with { State = SyncState.Queued, LastError = new SyncError(code, null, now), UpdatedAt = now };
        await _records.SaveAsync(record, ct);
        return record;
    }

    /// <summary>
    /// Stops a run that cannot finish on its own, carrying the code and detail to record.
    /// </summary>
    private sealed class SyncHaltException(string code, string detail) : Exception(code)
    {
        /// <summary>
        /// A short code naming why the run stopped.
        /// </summary>
        public string Code { get; } = code;

        /// <summary>
        /// A value naming the offending item.
        /// </summary>
        public string Detail { get; } = detail;
    }
}
