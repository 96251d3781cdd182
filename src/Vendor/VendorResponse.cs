namespace Renrelia.Hostpanel.Plugins.Xero.Vendor;

/// <summary>
/// Raw HTTP response as XeroHttp read it, for the reply readers and the rate gate.
/// Holds no HttpResponseMessage, so those read plain values.
/// </summary>
/// <param name="Status">HTTP status code (e.g. 200, 404, 429).</param>
/// <param name="Body">Raw response body bytes (UTF-8 JSON).</param>
/// <param name="RetryAfter">Retry-After header value if present (e.g. 429 backoff hint).</param>
/// <param name="MinLimitRemaining">X-MinLimit-Remaining header value if present (e.g. 58).</param>
/// <param name="DayLimitRemaining">X-DayLimit-Remaining header value if present (e.g. 4999).</param>
public sealed record VendorResponse(
    int Status,
    ReadOnlyMemory<byte> Body,
    TimeSpan? RetryAfter = null,
    int? MinLimitRemaining = null,
    int? DayLimitRemaining = null);
