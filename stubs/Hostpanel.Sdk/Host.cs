// Stand-in for the host panel's plugin SDK (Hostpanel.Sdk.Plugins.Host), which no registry
// serves: only the contract types and members the plug-in uses.
using Hostpanel.Sdk.Plugins.Accounting;
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Host;

/// <summary>The host's read access to its billing documents.</summary>
public interface IPluginHostBillingDocumentsApi : IPluginHost
{
    /// <summary>Reads one page of documents.</summary>
    /// <exception cref="PluginHostAccessException">The host refuses the plug-in this access.</exception>
    Task<BillingDocumentPage> GetBillingDocumentsAsync(BillingDocumentQuery query, CancellationToken ct);
}

/// <summary>A page request: one kind, changed since a moment, from a cursor.</summary>
public sealed record BillingDocumentQuery(BillingDocumentKind Kind, DateTimeOffset? ChangedSince, string? Cursor, int PageSize);

/// <summary>One page of documents and the cursor of the next, null on the last.</summary>
public sealed record BillingDocumentPage(IReadOnlyList<BillingDocument> Documents, string? NextCursor);

/// <summary>The host refused the plug-in an API.</summary>
public sealed class PluginHostAccessException(string message) : Exception(message);
