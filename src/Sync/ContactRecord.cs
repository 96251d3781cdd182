namespace Renrelia.Hostpanel.Plugins.Xero.Sync;

/// <summary>
/// The Xero contact a client's invoices share, and what it is known to look
/// like now.
/// </summary>
/// <param name="ContactId">Xero's contact id, which invoices are written against.</param>
/// <param name="Fingerprint">
/// The identity facts last sent to Xero, so a contact is repaired only when
/// reality has changed rather than on every invoice.
/// </param>
public sealed record ContactRecord(string ContactId, string Fingerprint);
