using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Xero.Endpoints;

/// <summary>
/// One point-in-time reading of the resumable backfill - the progress screen's whole model.
/// <c>state</c> is derived from the stored cursor, never a third stored value.
/// </summary>
/// <param name="State">
/// <c>notStarted</c> before the first run, <c>inProgress</c> while a run is under way, or
/// <c>done</c> once the run has finished.
/// </param>
/// <param name="Phase">
/// Which catch-up pass the run is in or last finished: <c>creditNotes</c> or <c>invoices</c> while
/// <paramref name="State"/> is not done; <c>done</c> once the pass loop has ended.
/// </param>
/// <param name="Documents">Invoices and credit notes tracked so far, across both passes.</param>
/// <param name="Synced">How many of those are at Xero, current.</param>
/// <param name="Stale">Tracked but edited after the sync that wrote them.</param>
/// <param name="Queued">Still awaiting a push.</param>
/// <param name="Failed">Tracked with a recorded error.</param>
/// <param name="ChangedSince">The boundary later scans use instead of crawling forward from the first run.</param>
/// <param name="StartedAt">When the current run started.</param>
/// <param name="UpdatedAt">Last cursor write - the "as of" reading when <paramref name="State"/> is not done.</param>
public sealed record BackfillView(
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("phase")] string Phase,
    [property: JsonPropertyName("documents")] int Documents,
    [property: JsonPropertyName("synced")] int Synced,
    [property: JsonPropertyName("stale")] int Stale,
    [property: JsonPropertyName("queued")] int Queued,
    [property: JsonPropertyName("failed")] int Failed,
    [property: JsonPropertyName("changedSince")] DateTimeOffset? ChangedSince,
    [property: JsonPropertyName("startedAt")] DateTimeOffset? StartedAt,
    [property: JsonPropertyName("updatedAt")] DateTimeOffset? UpdatedAt)
{
    /// <summary>
    /// Maps the stored cursor to the view. A null cursor - before the first run - reads
    /// <c>notStarted</c>; any other cursor reads <c>inProgress</c> until
    /// <see cref="Sync.BackfillPhase.Done"/> lands.
    /// </summary>
    /// <param name="state">The stored cursor, or null.</param>
    /// <returns>The progress reading.</returns>
    public static BackfillView From(Sync.BackfillState? state) => state is null
        ? new BackfillView("notStarted", "creditNotes", 0, 0, 0, 0, 0, null, null, null)
        : new BackfillView(
            state.Phase is Sync.BackfillPhase.Done ? "done" : "inProgress",
            state.Phase is Sync.BackfillPhase.Invoices ? "invoices"
                : state.Phase is Sync.BackfillPhase.Done ? "done" : "creditNotes",
            state.Documents,
            state.Synced,
            state.Stale,
            state.Queued,
            state.Failed,
            state.ChangedSince,
            state.StartedAt,
            state.UpdatedAt);
}
