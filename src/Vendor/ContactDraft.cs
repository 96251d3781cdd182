namespace Renrelia.Hostpanel.Plugins.Xero.Vendor;

/// <summary>A Xero contact as the plugin writes it.</summary>
/// <param name="Name">The contact name.</param>
/// <param name="ContactNumber">The plugin's own contact number.</param>
/// <param name="Email">The email address, or null.</param>
/// <param name="TaxNumber">The tax number, or null.</param>
/// <param name="Address">The street address, or null.</param>
public sealed record ContactDraft(string Name, string ContactNumber, string? Email, string? TaxNumber, AddressDraft? Address);

/// <summary>A street address; each field null when absent.</summary>
public sealed record AddressDraft(string? Line1, string? Line2, string? City, string? Region, string? PostalCode, string? Country);
