using System.Globalization;
using Hostpanel.Sdk.Plugins.Accounting;

namespace Renrelia.Hostpanel.Plugins.Xero.Settings;

/// <summary>
/// A tax component from the core catalog.
/// </summary>
/// <param name="Name">The core component name, e.g. <c>VAT</c>.</param>
/// <param name="Rate">
/// The component rate as a whole-number percentage — <c>12</c> means 12 %. NOT a 0..1 fraction.
/// </param>
/// <param name="Jurisdiction">Where the rule applies, or <c>null</c> when none was given.</param>
public sealed record TaxRule(string Name, decimal Rate, string? Jurisdiction)
{
    /// <summary>
    /// The rule's stable, case-insensitive identity: a pipe-joined <c>Name|Rate|Jurisdiction</c> with
    /// the name and jurisdiction uppercased. An absent jurisdiction renders as an empty segment, so
    /// <c>VAT|12|</c> and <c>VAT|12|PH</c> stay distinct.
    /// </summary>
    public string Key =>
        string.Create(CultureInfo.InvariantCulture, $"{Name.ToUpperInvariant()}|{Rate.ToString("0.####", CultureInfo.InvariantCulture)}|{Jurisdiction?.ToUpperInvariant()}");

    /// <summary>One-line diagnostic shape — name, rate, and jurisdiction only.</summary>
    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture,
            $"{Name} {Rate.ToString("0.####", CultureInfo.InvariantCulture)}%{(Jurisdiction is null ? string.Empty : " " + Jurisdiction)}");

    /// <summary>
    /// Projects a core <see cref="BillingTaxLine"/> into its rule identity, trimming the name and
    /// treating a blank jurisdiction as absent.
    /// </summary>
    public static TaxRule Of(BillingTaxLine tax)
    {
        // Only the line itself is checked here; a null Name would fail at the Trim below.
        ArgumentNullException.ThrowIfNull(tax);
        // Trimming here matters because Key uppercases but does not trim. A blank jurisdiction
        // becomes null, so it keys the same as an absent one: name " vat ", rate 12.50 and
        // jurisdiction "  " give Key "VAT|12.5|".
        return new TaxRule(
            tax.Name.Trim(),
            tax.Rate,
            string.IsNullOrWhiteSpace(tax.Jurisdiction) ? null : tax.Jurisdiction.Trim());
    }
}
