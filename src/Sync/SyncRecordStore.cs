using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Store;

namespace Renrelia.Hostpanel.Plugins.Xero.Sync;

/// <summary>
/// Persists what the plugin knows about each document. State lives in the plugin store so a document
/// is never sent to Xero twice, which the synchroniser's atomic claim relies on.
/// </summary>
public sealed class SyncRecordStore
{
    /// <summary>How long a document may be claimed before another worker may take it over.</summary>
    public static readonly TimeSpan ClaimLifetime = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Claim keys reuse the record key under this prefix, e.g. "claim:invoice:42", so removing a
    /// claim never touches the record it guards.
    /// </summary>
    private const string InvoicePrefix = "invoice:";

    private const string CreditNotePrefix = "creditnote:";

    private const string ContactPrefix = "contact:";

    private const string ClaimPrefix = "claim:";

    private const string BackfillKey = "backfill";

    /// <summary>
    /// Enums are stored by name, so reordering members keeps old records readable, but renaming one
    /// makes those records fail to parse and read back as null.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly IPluginStore _store;

    /// <summary>Initializes a new instance of the <see cref="SyncRecordStore"/> class.</summary>
    /// <param name="store">The plugin store.</param>
    public SyncRecordStore(IPluginStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        _store = store;
    }

    /// <summary>Reads a document record.</summary>
    /// <param name="kind">The document kind.</param>
    /// <param name="documentId">The document identifier.</param>
    /// <param name="ct">The cancellation token.</param>
    /// <returns>The record, or null when unknown.</returns>
    public Task<SyncRecord?> GetAsync(BillingDocumentKind kind, int documentId, CancellationToken ct) =>
        ReadAsync<SyncRecord>(RecordKey(kind, documentId), ct);

    /// <summary>Writes a document record.</summary>
    /// <param name="record">The record.</param>
    /// <param name="ct">The cancellation token.</param>
    /// <returns>A task that completes when written.</returns>
    public Task SaveAsync(SyncRecord record, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(record);
        return WriteAsync(RecordKey(record.Kind, record.DocumentId), record, ct);
    }

    /// <summary>Reads the stored contact for a client, if one has been created.</summary>
    /// <param name="clientId">The client identifier.</param>
    /// <param name="ct">The cancellation token.</param>
    /// <returns>The contact record, or null when no valid record is stored.</returns>
    public async Task<ContactRecord?> GetContactAsync(int clientId, CancellationToken ct)
    {
        ContactRecord? record = await ReadAsync<ContactRecord>(ContactKey(clientId), ct);

        // The identifier is later sent to Xero verbatim, so an empty or
        // malformed value left by a partial write or manual edit would break
        // every subsequent invoice. Treat it as no record at all.
        return record is not null && Guid.TryParseExact(record.ContactId, "D", out _) ? record : null;
    }

    /// <summary>Stores the Xero contact for a client.</summary>
    /// <param name="clientId">The client identifier.</param>
    /// <param name="contact">The contact.</param>
    /// <param name="ct">The cancellation token.</param>
    /// <returns>A task that completes when written.</returns>
    public Task SaveContactAsync(int clientId, ContactRecord contact, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(contact);
        return WriteAsync(ContactKey(clientId), contact, ct);
    }

    /// <summary>Reads the backfill cursor.</summary>
    /// <param name="ct">The cancellation token.</param>
    /// <returns>The cursor, or null when no backfill has started.</returns>
    public Task<BackfillState?> GetBackfillAsync(CancellationToken ct) =>
        ReadAsync<BackfillState>(BackfillKey, ct);

    /// <summary>Writes the backfill cursor.</summary>
    /// <param name="state">The cursor.</param>
    /// <param name="ct">The cancellation token.</param>
    /// <returns>A task that completes when written.</returns>
    public Task SaveBackfillAsync(BackfillState state, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(state);
        return WriteAsync(BackfillKey, state, ct);
    }

    /// <summary>
    /// Claims a document for synchronization, atomically. Only one worker may hold the claim at a time,
    /// which prevents two actions from creating the same invoice.
    /// </summary>
    /// <param name="kind">The document kind.</param>
    /// <param name="documentId">The document identifier.</param>
    /// <param name="ct">The cancellation token.</param>
    /// <returns>True when the caller owns the claim.</returns>
    public Task<bool> TryClaimAsync(BillingDocumentKind kind, int documentId, CancellationToken ct)
    {
        // Without the advanced store there is no atomic set-if-absent, so nothing is written and
        // every caller is told it owns the claim.
        if (_store is not IPluginStoreAdvanced advanced)
        {
            return Task.FromResult(true);
        }

        // The claim carries ClaimLifetime, so a worker that stops before ReleaseAsync holds the
        // document for at most three minutes.
        return advanced.SetIfAbsentAsync(ClaimKey(kind, documentId), "syncing", ClaimLifetime, ct);
    }

    /// <summary>Releases a document claim.</summary>
    /// <param name="kind">The document kind.</param>
    /// <param name="documentId">The document identifier.</param>
    /// <param name="ct">The cancellation token.</param>
    /// <returns>A task that completes when released.</returns>
    public async Task ReleaseAsync(BillingDocumentKind kind, int documentId, CancellationToken ct)
    {
        // Mirrors TryClaimAsync: only the advanced store ever wrote a claim, so otherwise there is
        // nothing to remove.
        if (_store is IPluginStoreAdvanced)
        {
            await _store.RemoveAsync(ClaimKey(kind, documentId), ct);
        }
    }

    /// <summary>
    /// Any kind other than Invoice shares the credit note prefix. Invariant digits keep keys the
    /// same in every culture, e.g. invoice 42 gives "invoice:42".
    /// </summary>
    private static string RecordKey(BillingDocumentKind kind, int documentId) =>
        (kind == BillingDocumentKind.Invoice ? InvoicePrefix : CreditNotePrefix)
        + documentId.ToString(CultureInfo.InvariantCulture);

    private static string ContactKey(int clientId) =>
        ContactPrefix + clientId.ToString(CultureInfo.InvariantCulture);

    private static string ClaimKey(BillingDocumentKind kind, int documentId) =>
        ClaimPrefix + RecordKey(kind, documentId);

    private async Task<T?> ReadAsync<T>(string key, CancellationToken ct)
        where T : class
    {
        string? raw = await _store.GetAsync(key, ct);
        // An absent key and a corrupted record both come back as null, so callers cannot tell them
        // apart.
        if (raw is null)
        {
            return null;
        }

        try
        {
            // A stored JSON literal null also deserializes to null.
            return JsonSerializer.Deserialize<T>(raw, Json);
        }
        catch (JsonException)
        {
            // A hand-edited or otherwise corrupted record must degrade to
            // "unknown" rather than crash every action that reads it.
            return null;
        }
    }

    private Task WriteAsync<T>(string key, T value, CancellationToken ct) =>
        _store.SetAsync(key, JsonSerializer.Serialize(value, Json), ct);
}
