namespace Renrelia.Hostpanel.Plugins.Xero.Vendor;

/// <summary>One line of a Xero invoice or credit note.</summary>
/// <param name="Description">The line text.</param>
/// <param name="Quantity">The quantity.</param>
/// <param name="UnitAmount">The price of one unit.</param>
/// <param name="DiscountRate">The discount in percent, 0 for none.</param>
/// <param name="AccountCode">The sales account the line books to.</param>
/// <param name="TaxType">The Xero tax type.</param>
/// <param name="TaxAmount">The line's tax.</param>
public sealed record LineDraft(
    string Description,
    decimal Quantity,
    decimal UnitAmount,
    decimal DiscountRate,
    string AccountCode,
    string TaxType,
    decimal TaxAmount);
