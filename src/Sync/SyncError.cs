/*
 * Holds one sync failure: an error code, detail text, and when it occurred.
 */
namespace Renrelia.Hostpanel.Plugins.Xero.Sync;

public sealed record SyncError(string Code, string Detail, DateTimeOffset At);
