using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.Provisioning;

namespace Renrelia.Hostpanel.Plugins.Xero.Vendor;

/// <summary>
/// Carries one https call to the vendor service.
/// </summary>
/// <remarks>
/// Every call runs under the timeout, reads the body through a bound before the plugin parses it,
/// has to end at the host it was sent to, and disposes the http client the host transport made.
/// The reply carries the rate counts and the wait the vendor service asked for, so the plugin can
/// keep its own calls inside the call rate.
/// </remarks>
public sealed class XeroHttp
{
    /// <summary>
    /// The timeout a call runs under when the host named none.
    /// </summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(20);

    // One body is an upper bound on what any one reply of the vendor service carries, and the
    // bound is fixed rather than configured, because the limit on a body is a safety margin and
    // not a choice.
    private const int MaxReplyBytes = 512 * 1024;

    private readonly IPanelTransport _transport;
    private readonly PluginHttp _http;
    private readonly TimeSpan _timeout;
    private readonly TimeProvider _timeProvider;

    /// <summary>
    /// Creates a new <see cref="XeroHttp"/> instance.
    /// </summary>
    /// <param name="transport">
    /// The transport that makes the http clients.
    /// </param>
    /// <param name="timeProvider">
    /// The clock.
    /// </param>
    /// <param name="timeout">
    /// The timeout a call runs under.
    /// </param>
    public XeroHttp(IPanelTransport transport, TimeProvider timeProvider, TimeSpan timeout)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(timeProvider);
        // A zero or negative timeout is refused, since every call and every body read runs under
        // it.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(timeout, TimeSpan.Zero);

        _transport = transport;
        _http = new PluginHttp(timeProvider);
        _timeProvider = timeProvider;
        _timeout = timeout;
    }

    /// <summary>
    /// Sends <paramref name="request"/> to the vendor service at <paramref name="origin"/>.
    /// </summary>
    /// <param name="request">
    /// The request.
    /// </param>
    /// <param name="origin">
    /// The origin the request goes to, which the reply has to end at.
    /// </param>
    /// <param name="ct">
    /// The cancellation token.
    /// </param>
    /// <returns>
    /// The reply.
    /// </returns>
    public async Task<VendorResponse> SendAsync(HttpRequestMessage request, Uri origin, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(origin);

        // A new client is made per call and disposed in finally. This holds even when the call
        // throws, and then only after the response is gone.
        var client = _transport.CreateClient();

        try
        {
            using var response = await _http.SendAsync(client, request, _timeout, ct);

            // The final host is checked before the status or the body is looked at, so nothing
            // from another host is read.
            PluginHttp.EnsureFinalHost(response, origin);

            int status = (int)response.StatusCode;

            if (status is >= 300 and < 400)
            {
                // A redirect reply is not read.
                throw new XeroApiException(XeroFault.UnreadableReply);
            }

            // The body is read through the fixed bound of 524,288 bytes.
            byte[] body = await _http.ReadBoundedAsync(response, MaxReplyBytes, _timeout, ct);

            return new VendorResponse(
                status,
                body,
                ReadRetryAfter(response),
                ReadCount(response, "X-MinLimit-Remaining"),
                ReadCount(response, "X-DayLimit-Remaining"));
        }
        catch (PluginHttpException ex)
        {
            // Only host and timeout faults keep their own meaning. Any other transport fault reads
            // as an unreadable reply. A XeroApiException thrown above is not caught here.
            throw new XeroApiException(ex.Fault switch
            {
                PluginHttpFault.HostDisallowed => XeroFault.Transport,
                PluginHttpFault.TimedOut => XeroFault.TimedOut,
                _ => XeroFault.UnreadableReply,
            });
        }
        finally
        {
            client.Dispose();
        }
    }

    // A wait in seconds and a wait given as a clock time both resolve to the stretch from now,
    // held between no wait and one day.
    private TimeSpan? ReadRetryAfter(HttpResponseMessage response)
    {
        var retryAfter = response.Headers.RetryAfter;
        var delta = retryAfter?.Delta
            ?? (retryAfter?.Date is { } date
                ? date - _timeProvider.GetUtcNow()
                : (TimeSpan?)null);

        // A clock time already past gives zero. A wait of 90,000 seconds is cut to 86,400.
        return delta is null ? null : TimeSpan.FromTicks(Math.Clamp(delta.Value.Ticks, 0, TimeSpan.FromDays(1).Ticks));
    }

    private static int? ReadCount(HttpResponseMessage response, string name)
    {
        // Only the first value counts. NumberStyles.None admits no sign or space, so "-1", " 5" or
        // an overflowing count read as null.
        return response.Headers.TryGetValues(name, out var values)
            && int.TryParse(values.FirstOrDefault(), NumberStyles.None, CultureInfo.InvariantCulture, out int parsed)
                ? parsed
                : null;
    }

    /// <summary>
    /// The fault a status of the vendor service reads as.
    /// </summary>
    /// <remarks>
    /// A refused credential reads as an authorisation fault, a throttled call as a rate limit, a
    /// status of 500 or above as a server error, and everything else as a rejected call.
    /// </remarks>
    public static XeroFault FaultOf(int status)
    {
        // 403 joins 401 as an authorisation fault. A 408 or 409 falls to Rejected and so reads as
        // not transient.
        return status switch
        {
            (int)HttpStatusCode.Forbidden or (int)HttpStatusCode.Unauthorized => XeroFault.Unauthorized,
            (int)HttpStatusCode.TooManyRequests => XeroFault.RateLimited,
            >= 500 => XeroFault.ServerError,
            _ => XeroFault.Rejected,
        };
    }
}
