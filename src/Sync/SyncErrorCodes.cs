/*
 * Defines the string codes that sync failures are reported under, and sorts out which of them
 * count as terminal.
 */
namespace Renrelia.Hostpanel.Plugins.Xero.Sync;

public static class SyncErrorCodes
{
    public const string NotConnected = "notConnected";
    public const string VendorUnavailable = "vendorUnavailable";
    public const string VendorRejected = "vendorRejected";
    public const string CurrencyNotMapped = "currencyNotMapped";
    public const string TaxNotMapped = "taxNotMapped";
    public const string CurrencyMismatch = "currencyMismatch";
    public const string CreditNotePending = "creditNotePending";
    public const string ReversalUnmatched = "reversalUnmatched";
    public const string RefundNotAllocatable = "refundNotAllocatable";

    /// <summary>
    /// Only the currency-mismatch, unmatched-reversal and unallocatable-refund codes are terminal.
    /// Every other code, including any unrecognised string, returns false.
    /// </summary>
    public static bool IsTerminal(string code) =>
        code is CurrencyMismatch or ReversalUnmatched or RefundNotAllocatable;
}
