namespace Renrelia.Hostpanel.Plugins.Xero.Sync;

/// <summary>The result of asking for a document to be synchronized.</summary>
/// <param name="Record">The resulting record.</param>
/// <param name="Stale">Whether the document was older than the version already written, and so skipped.</param>
public sealed record SyncResult(SyncRecord Record, bool Stale)
{
    /// <summary>Gets a value indicating whether the document still has to be tried again.</summary>
    public bool MustRetry =>
        !Stale && Record.State != SyncState.Synced &&
        (Record.State != SyncState.Failed || !SyncErrorCodes.IsTerminal(Record.LastError?.Code));
}
