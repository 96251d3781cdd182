namespace Renrelia.Hostpanel.Plugins.Xero.Vendor;

/// <summary>
/// Why a call against the vendor service failed, in terms that name no transport type.
/// </summary>
public sealed class XeroApiException : Exception
{
    /// <summary>
    /// Creates a new <see cref="XeroApiException"/> instance.
    /// </summary>
    /// <param name="fault">
    /// What happened.
    /// </param>
    /// <param name="vendorMessage">
    /// What the vendor service said about a call it refused.
    /// </param>
    /// <param name="retryAfter">
    /// The pause the vendor service asked for before a call is tried again.
    /// </param>
    public XeroApiException(XeroFault fault, string? vendorMessage = null, TimeSpan? retryAfter = null)
        : base($"The Xero call failed ({fault}).")
    {
        Fault = fault;
        VendorMessage = vendorMessage;
        RetryAfter = retryAfter;
    }

    /// <summary>
    /// XeroAccountingClient fills this only for a rate-limited fault, and then never leaves it
    /// empty.
    /// </summary>
    public TimeSpan? RetryAfter { get; }

    /// <summary>
    /// Every fault except Rejected counts as transient, so an authorisation fault or an unreadable
    /// reply is retried.
    /// </summary>
    public XeroFault Fault { get; }

    /// <summary>
    /// What the vendor service said about a call it refused, or null.
    /// </summary>
    public string? VendorMessage { get; }

    /// <summary>
    /// A fault a later retry can resolve.
    /// </summary>
    public bool IsTransient => Fault != XeroFault.Rejected;
}
