namespace Renrelia.Hostpanel.Plugins.Xero.Sync;

/// <summary>Where a document's sync stands. Stored by name, so members may be reordered but not renamed.</summary>
public enum SyncState
{
    /// <summary>Waiting for a run, or held up by something that clears on its own.</summary>
    Queued,

    /// <summary>Xero matches the document.</summary>
    Synced,

    /// <summary>Stopped on something the administrator has to act on.</summary>
    Failed,
}
