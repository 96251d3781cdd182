using System.Globalization;
using Hostpanel.Sdk.Plugins.Enums;

namespace Renrelia.Hostpanel.Plugins.Xero.Sync;

/// <summary>
/// Thrown by the synchroniser when a document was claimed or found unfinished rather than
/// synchronized by this run. The caller must distinguish it from a real error, because those are the
/// documents that must <i>not</i> be reported as downstream-done.
/// </summary>
public sealed class XeroSyncPendingException : Exception
{
    /// <summary>Creates the exception for one document left unfinished.</summary>
    /// <param name="kind">The document kind.</param>
    /// <param name="documentId">The document identifier.</param>
    /// <param name="state">The state the record was left in.</param>
    /// <param name="errorCode">The error recorded with it, or null.</param>
    public XeroSyncPendingException(BillingDocumentKind kind, int documentId, SyncState state, string? errorCode)
        : base(string.Create(CultureInfo.InvariantCulture, $"The Xero sync of {kind} {documentId} is {state} ({errorCode ?? "no error"})."))
    {
        Kind = kind;
        DocumentId = documentId;
        State = state;
        ErrorCode = errorCode;
    }

    /// <summary>Gets the document kind.</summary>
    public BillingDocumentKind Kind { get; }

    /// <summary>Gets the HostPanel-wide document identifier.</summary>
    public int DocumentId { get; }

    /// <summary>Gets the state the record was left in.</summary>
    public SyncState State { get; }

    /// <summary>Gets the error recorded with it, when one was.</summary>
    public string? ErrorCode { get; }
}
