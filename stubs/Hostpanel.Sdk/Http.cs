// Stand-in for the host panel's plugin SDK (Hostpanel.Sdk.Plugins.Http), which no registry
// serves. PluginHttp does its real work: a send under a timeout, the final-host check and a
// bounded body read, each failure as a PluginHttpFault.
namespace Hostpanel.Sdk.Plugins.Http;

/// <summary>Why an outbound call failed.</summary>
public enum PluginHttpFault
{
    /// <summary>The call or the body read ran past its timeout.</summary>
    TimedOut,
    /// <summary>The reply did not come from the host the call was meant for.</summary>
    HostDisallowed,
    /// <summary>The body was larger than the bound.</summary>
    BodyTooLarge,
    /// <summary>The connection failed.</summary>
    Network,
}

/// <summary>An outbound call failed.</summary>
public sealed class PluginHttpException(PluginHttpFault fault, Exception? inner = null)
    : Exception($"The outbound call failed ({fault}).", inner)
{
    /// <summary>Why.</summary>
    public PluginHttpFault Fault { get; } = fault;
}

/// <summary>Outbound HTTP under the host's rules.</summary>
public sealed class PluginHttp(TimeProvider timeProvider)
{
    /// <summary>Sends a request and returns once the headers are in, under <paramref name="timeout"/>.</summary>
    public async Task<HttpResponseMessage> SendAsync(HttpClient client, HttpRequestMessage request, TimeSpan timeout, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(request);
        using var timer = new CancellationTokenSource(timeout, timeProvider);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timer.Token);
        try
        {
            return await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token);
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new PluginHttpException(PluginHttpFault.TimedOut, ex);
        }
        catch (HttpRequestException ex)
        {
            throw new PluginHttpException(PluginHttpFault.Network, ex);
        }
    }

    /// <summary>Refuses a reply whose final request, after any redirect, left the origin's host.</summary>
    public static void EnsureFinalHost(HttpResponseMessage response, Uri origin)
    {
        ArgumentNullException.ThrowIfNull(response);
        ArgumentNullException.ThrowIfNull(origin);
        Uri? final = response.RequestMessage?.RequestUri;
        if (final is null || final.Scheme != origin.Scheme || !string.Equals(final.IdnHost, origin.IdnHost, StringComparison.OrdinalIgnoreCase))
        {
            throw new PluginHttpException(PluginHttpFault.HostDisallowed);
        }
    }

    /// <summary>Reads the body, refusing one over <paramref name="maxBytes"/>, under <paramref name="timeout"/>.</summary>
    public async Task<byte[]> ReadBoundedAsync(HttpResponseMessage response, int maxBytes, TimeSpan timeout, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(response);
        if (response.Content.Headers.ContentLength > maxBytes)
        {
            throw new PluginHttpException(PluginHttpFault.BodyTooLarge);
        }

        using var timer = new CancellationTokenSource(timeout, timeProvider);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timer.Token);
        try
        {
            await using var stream = await response.Content.ReadAsStreamAsync(linked.Token);
            using var body = new MemoryStream();
            var buffer = new byte[16 * 1024];
            int read;
            while ((read = await stream.ReadAsync(buffer, linked.Token)) > 0)
            {
                if (body.Length + read > maxBytes)
                {
                    throw new PluginHttpException(PluginHttpFault.BodyTooLarge);
                }

                body.Write(buffer, 0, read);
            }

            return body.ToArray();
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new PluginHttpException(PluginHttpFault.TimedOut, ex);
        }
        catch (IOException ex)
        {
            throw new PluginHttpException(PluginHttpFault.Network, ex);
        }
    }
}
