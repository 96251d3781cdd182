using System.Globalization;

namespace Renrelia.Hostpanel.Plugins.Xero.Sync;

/// <summary>
/// Every Idempotency-Key the plugin sends to Xero and the human-readable document Number
/// it embeds, derived from stable persisted identifiers.
/// </summary>
public static class IdempotencyKeys
{
    /// <summary>
    /// This prefix namespaces every key sent to Xero. Changing it gives already-posted operations
    /// new keys, so a retry would no longer be recognised as a repeat.
    /// </summary>
    private const string Prefix = "hostpanel-xero-v1";
    /// <summary>
    /// Document numbers are derived from this prefix, so changing it renders different numbers for
    /// the same documents.
    /// </summary>
    private const string NumberPrefix = "HP";

    /// <summary>The contact creation key: one per client.</summary>
    /// <param name="clientId">The client the contact represents.</param>
    public static string Contact(int clientId) => Build($"contact-{clientId}");

    /// <summary>The contact update key. Each billing-contact revision gets its own key, so a
    /// changed name or tax number reaches Xero instead of replaying the original key.</summary>
    /// <param name="clientId">The client the contact represents.</param>
    /// <param name="documentCode">The code of the document, and the client's details, that brought the change.</param>
    /// <param name="version">The version of that document.</param>
    public static string ContactUpdate(int clientId, string documentCode, long version) =>
        Build($"contact-{clientId}-{documentCode}-v{version}");

    /// <summary>The invoice creation key.</summary>
    /// <param name="invoiceId">The invoice identifier.</param>
    public static string Invoice(int invoiceId) => Build($"invoice-{invoiceId}");

    /// <summary>The invoice amendment key for one snapshot revision.</summary>
    /// <param name="invoiceId">The invoice identifier.</param>
    /// <param name="version">The invoice revision.</param>
    public static string InvoiceUpdate(int invoiceId, long version) => Build($"invoice-{invoiceId}-v{version}");

    /// <summary>The invoice void key: one per invoice.</summary>
    /// <param name="invoiceId">The invoice identifier.</param>
    public static string InvoiceVoid(int invoiceId) => Build($"invoice-{invoiceId}-void");

    /// <summary>The payment creation key.</summary>
    /// <param name="invoiceId">The invoice the payment belongs to.</param>
    /// <param name="paymentId">The payment identifier.</param>
    public static string Payment(int invoiceId, int paymentId) => Build($"invoice-{invoiceId}-payment-{paymentId}");

    /// <summary>The payment-reversal key: one per reversal marker.</summary>
    /// <param name="invoiceId">The invoice the payment belongs to.</param>
    /// <param name="reversalId">The reversal marker identifier.</param>
    public static string PaymentReversal(int invoiceId, int reversalId) => Build($"invoice-{invoiceId}-payment-{reversalId}-reversal");

    /// <summary>The credit-note creation key.</summary>
    /// <param name="creditNoteId">The credit-note identifier.</param>
    public static string CreditNote(int creditNoteId) => Build($"creditnote-{creditNoteId}");

    /// <summary>The credit-note void key: one per credit note.</summary>
    /// <param name="creditNoteId">The credit-note identifier.</param>
    public static string CreditNoteVoid(int creditNoteId) => Build($"creditnote-{creditNoteId}-void");

    /// <summary>The refund credit-note key: one per refund on an invoice.</summary>
    /// <param name="invoiceId">The refunded invoice.</param>
    /// <param name="refundId">The refund identifier.</param>
    public static string RefundCreditNote(int invoiceId, int refundId) => Build($"invoice-{invoiceId}-refund-{refundId}");

    /// <summary>The refund payment key: one per refund, so re-applying it cannot double-refund Xero.</summary>
    /// <param name="invoiceId">The refunded invoice.</param>
    /// <param name="refundId">The refund identifier.</param>
    public static string RefundPayment(int invoiceId, int refundId) => Build($"invoice-{invoiceId}-refund-{refundId}-payment");

    /// <summary>The human-readable contact Number (<c>HP-C{clientId}</c>).</summary>
    /// <param name="clientId">The client identifier.</param>
    public static string ContactNumber(int clientId) =>
        string.Create(CultureInfo.InvariantCulture, $"{NumberPrefix}-C{clientId}");

    /// <summary>The invoice Number (<c>HP-{invoiceId}</c>).</summary>
    /// <param name="invoiceId">The invoice identifier.</param>
    public static string InvoiceNumber(int invoiceId) =>
        string.Create(CultureInfo.InvariantCulture, $"{NumberPrefix}-{invoiceId}");

    /// <summary>The credit-note Number (<c>HP-CN{creditNoteId}</c>).</summary>
    /// <param name="creditNoteId">The credit-note identifier.</param>
    public static string CreditNoteNumber(int creditNoteId) =>
        string.Create(CultureInfo.InvariantCulture, $"{NumberPrefix}-CN{creditNoteId}");

    /// <summary>The refund credit-note Number (<c>HP-{invoiceId}-R{refundId}</c>).</summary>
    /// <param name="invoiceId">The refunded invoice.</param>
    /// <param name="refundId">The refund identifier.</param>
    public static string RefundCreditNoteNumber(int invoiceId, int refundId) =>
        string.Create(CultureInfo.InvariantCulture, $"{NumberPrefix}-{invoiceId}-R{refundId}");

    /// <summary>
    /// Formatting is deferred to the invariant culture, so identifiers render the same on any
    /// server culture. Example: Payment(42, 7) gives "hostpanel-xero-v1:invoice-42-payment-7".
    /// String arguments such as documentCode are inserted as they are.
    /// </summary>
    private static string Build(FormattableString step) =>
        Prefix + ":" + step.ToString(CultureInfo.InvariantCulture);
}
