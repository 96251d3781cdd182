// Stand-in for Xero: one organisation of the in-memory replacement, with what was written to it.
using System.Text.Json.Nodes;

namespace Xero.StandIn;

/// <summary>An organisation (tenant) the stand-in holds, and the records written to it by id.</summary>
public sealed class XeroOrganisation(string name, string tenantId, IEnumerable<string> accountCodes)
{
    /// <summary>The organisation's name.</summary>
    public string Name { get; } = name;

    /// <summary>The tenant id calls are stamped with.</summary>
    public string TenantId { get; } = tenantId;

    /// <summary>The account codes lines and payments may book to.</summary>
    public IReadOnlySet<string> AccountCodes { get; } = accountCodes.ToHashSet(StringComparer.Ordinal);

    /// <summary>Contacts by ContactID.</summary>
    public Dictionary<string, JsonObject> Contacts { get; } = [];

    /// <summary>Invoices by InvoiceID.</summary>
    public Dictionary<string, JsonObject> Invoices { get; } = [];

    /// <summary>Credit notes by CreditNoteID.</summary>
    public Dictionary<string, JsonObject> CreditNotes { get; } = [];

    /// <summary>Payments by PaymentID.</summary>
    public Dictionary<string, JsonObject> Payments { get; } = [];
}
