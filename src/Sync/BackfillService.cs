using System;
using System.Threading;
using System.Threading.Tasks;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Host;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Xero.Sync;

/// <summary>
/// Catches Xero up to everything already billed, page by page, so a job can
/// finish inside one attempt and resume the next without reprocessing a page.
/// </summary>
public sealed class BackfillService : IDisposable
{
    /// <summary>Documents read per attempt. Small so a tick stays predictable.</summary>
    public const int PageSize = 20;

    private readonly SyncRecordStore _records;
    private readonly InvoiceSyncService _sync;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger _logger;
    /// <summary>
    /// Shared by RestartAsync and RunPageAsync. With a zero timeout a busy gate refuses at once
    /// rather than queueing.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>Creates a backfill over the given store, mapper and clock.</summary>
    public BackfillService(
        SyncRecordStore records,
        InvoiceSyncService sync,
        TimeProvider timeProvider,
        ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(records);
        ArgumentNullException.ThrowIfNull(sync);
        ArgumentNullException.ThrowIfNull(timeProvider);
        ArgumentNullException.ThrowIfNull(logger);

        _records = records;
        _sync = sync;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    /// <summary>The current job, or <c>null</c> when none has been started.</summary>
    public Task<BackfillState?> GetAsync(CancellationToken ct) => _records.GetBackfillAsync(ct);

    /// <summary>
    /// Starts a backfill from the beginning, discarding any earlier job.
    /// Returns <c>null</c> when another run is already in progress.
    /// </summary>
    public async Task<BackfillState?> RestartAsync(DateTimeOffset? changedSince, CancellationToken ct)
    {
        // Sharing the gate with RunPageAsync means a page in progress cannot save its state over a
        // fresh start.
        if (!await _gate.WaitAsync(TimeSpan.Zero, ct))
        {
            return null;
        }

        try
        {
            // Kept in UTC so the stored boundary is the same instant whatever offset the caller
            // passed.
            DateTimeOffset? since = changedSince?.ToUniversalTime();
            BackfillState state = BackfillState.Start(since, _timeProvider.GetUtcNow());
            await _records.SaveBackfillAsync(state, ct);
            return state;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Reads and mirrors the next page of documents, then moves the cursor on.
    /// </summary>
    /// <remarks>
    /// Returns <c>null</c> without doing anything when another run is already
    /// in progress, so overlapping ticks never read the same page twice.
    /// </remarks>
    public async Task<BackfillState?> RunPageAsync(IPluginHostBillingDocumentsApi api, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(api);

        if (!await _gate.WaitAsync(TimeSpan.Zero, ct))
        {
            return null;
        }

        try
        {
            // With no stored job, this run starts on credit notes with no date filter. Nothing is
            // stored until this page completes.
            BackfillState state = await _records.GetBackfillAsync(ct)
                ?? BackfillState.Start(changedSince: null, _timeProvider.GetUtcNow());

            // A finished job makes no call to the host until RestartAsync replaces it.
            if (state.Phase == BackfillPhase.Done)
            {
                return state;
            }

            // Only the CreditNotes phase reads credit notes. The Invoices phase reads invoices.
            BillingDocumentKind kind = state.Phase == BackfillPhase.CreditNotes
                ? BillingDocumentKind.CreditNote
                : BillingDocumentKind.Invoice;

            BillingDocumentPage page = await api.GetBillingDocumentsAsync(
                new BillingDocumentQuery(kind, state.ChangedSince, state.Cursor, PageSize),
                ct);

            // Counts build up in memory and are saved only after the whole page. If ApplyAsync
            // throws, neither counts nor cursor are saved, and the next run reads this page again
            // from the old cursor.
            foreach (var document in page.Documents)
            {
                SyncResult result = await _sync.ApplyAsync(document, ct);
                state = Count(state, result);
            }

            // The cursor moves only after every document on the page was applied.
            state = Advance(state, page.NextCursor) with { UpdatedAt = _timeProvider.GetUtcNow() };
            await _records.SaveBackfillAsync(state, ct);
            _logger.LogInformation(
                "Backfill read {Documents} documents so far ({Phase}).", state.Documents, state.Phase);
            return state;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public void Dispose() => _gate.Dispose();

    /// <summary>Attributes one processed document to the counter that fits it.</summary>
    private static BackfillState Count(BackfillState state, SyncResult result)
    {
        // Every document is counted here once, so Documents always equals Synced + Stale + Queued
        // + Failed. For example, 18 synced, 1 stale and 1 failed add 20.
        state = state with { Documents = state.Documents + 1 };
        return result switch
        {
            _ when result.Stale => state with { Stale = state.Stale + 1 },
            _ => result.Record.State switch
            {
                SyncState.Synced => state with { Synced = state.Synced + 1 },
                SyncState.Failed => state with { Failed = state.Failed + 1 },
                _ => state with { Queued = state.Queued + 1 },
            },
        };
    }

    /// <summary>
    /// Moves to the next kind when the current one returns no further cursor,
    /// and finishes once both kinds have been read.
    /// </summary>
    private static BackfillState Advance(BackfillState state, string? nextCursor)
    {
        // A non-null cursor keeps the current phase and only moves on to the next page.
        if (nextCursor is not null)
        {
            return state with { Cursor = nextCursor };
        }

        // The cursor is reset so invoices start from their first page. For example, credit notes
        // that run out on page 3 are followed by invoices page 1 on the next run.
        return state.Phase == BackfillPhase.CreditNotes
            ? state with { Phase = BackfillPhase.Invoices, Cursor = null }
            : state with { Phase = BackfillPhase.Done, Cursor = null };
    }
}

/// <summary>
/// Where the backfill is up to: which kind is being read, the next page's
/// cursor and the running counts. Small by design — it is what lets the job be
/// stopped and resumed without reprocessing.
/// </summary>
/// <param name="Phase">Which document kind is being read now.</param>
/// <param name="Cursor">Continuation for the next page of that kind, or <c>null</c> at its start.</param>
/// <param name="ChangedSince">Only documents changed after this moment, or <c>null</c> for all of them.</param>
/// <param name="Documents">Documents read, across both kinds.</param>
/// <param name="Synced">Documents mirrored successfully.</param>
/// <param name="Stale">Deliveries that arrived older than what was already held.</param>
/// <param name="Queued">Documents left where the next tick can pick them up.</param>
/// <param name="Failed">Documents whose mirroring failed.</param>
/// <param name="StartedAt">When this backfill began.</param>
/// <param name="UpdatedAt">When the running counts were last saved.</param>
public sealed record BackfillState(
    BackfillPhase Phase,
    string? Cursor,
    DateTimeOffset? ChangedSince,
    int Documents,
    int Synced,
    int Stale,
    int Queued,
    int Failed,
    DateTimeOffset StartedAt,
    DateTimeOffset UpdatedAt)
{
    /// <summary>A fresh job, starting on credit notes and then invoices.</summary>
    public static BackfillState Start(DateTimeOffset? changedSince, DateTimeOffset now) =>
        new(BackfillPhase.CreditNotes, Cursor: null, changedSince, 0, 0, 0, 0, 0, now, now);
}

/// <summary>Which document kind a backfill is reading.</summary>
public enum BackfillPhase
{
    /// <summary>Reading credit notes.</summary>
    CreditNotes,
    /// <summary>Reading invoices.</summary>
    Invoices,
    /// <summary>Both kinds have been read; nothing left to do.</summary>
    Done,
}
