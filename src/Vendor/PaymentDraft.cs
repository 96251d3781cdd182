namespace Renrelia.Hostpanel.Plugins.Xero.Vendor;

/// <summary>A payment against an invoice, or a refund paid out against a credit note.</summary>
/// <param name="DocumentId">The Xero invoice or credit note id.</param>
/// <param name="IsRefund">True when <paramref name="DocumentId"/> is a credit note.</param>
/// <param name="BankAccountCode">The bank account the money moves through.</param>
/// <param name="Date">The payment date.</param>
/// <param name="Amount">The amount.</param>
/// <param name="Reference">The reference shown in Xero.</param>
public sealed record PaymentDraft(string DocumentId, bool IsRefund, string BankAccountCode, DateOnly Date, decimal Amount, string Reference);
