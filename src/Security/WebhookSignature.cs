using System.Security.Cryptography;
using System.Text;

namespace Renrelia.Hostpanel.Plugins.Xero.Security;

/// <summary>
/// Webhook signature checking: <b>HMAC-SHA256 over the raw body, keyed by the webhook key,
/// base64-encoded, in the <c>x-xero-signature</c> header</b>.
/// </summary>
public static class WebhookSignature
{
    /// <summary>The header Xero signs webhooks with; its name on the wire is case-insensitive.</summary>
    public const string HeaderName = "x-xero-signature";

    private const int HashBytes = HMACSHA256.HashSizeInBytes;

    /// <summary>
    /// <b>True</b> when <paramref name="signature"/> is the base64 of the HMAC-SHA256 of
    /// <paramref name="body"/> under <paramref name="webhookKey"/>. Comparison is fixed-time; a
    /// malformed, empty, wrong-length, or absent signature is <b>false</b>, never an exception.
    /// </summary>
    public static bool IsValid(string webhookKey, ReadOnlySpan<byte> body, string? signature)
    {
        // An empty key throws instead of returning false, so a missing setting stays distinct from
        // a bad signature.
        ArgumentException.ThrowIfNullOrEmpty(webhookKey);
        if (string.IsNullOrWhiteSpace(signature))
        {
            return false;
        }

        // The buffer is one byte wider than the hash so a longer decode is rejected rather than
        // cut to 32 bytes.
        Span<byte> presented = stackalloc byte[HashBytes + 1];
        if (!Convert.TryFromBase64String(signature.Trim(), presented, out var bytes) || bytes != HashBytes)
        {
            return false;
        }

        Span<byte> expected = stackalloc byte[HashBytes];
        // The key is used as its UTF-8 text, not base64-decoded, and Compute must key the same
        // way.
        HMACSHA256.HashData(Encoding.UTF8.GetBytes(webhookKey), body, expected);
        // Both sides are 32 bytes here, and the time taken does not depend on where they differ.
        return CryptographicOperations.FixedTimeEquals(expected, presented[..HashBytes]);
    }

    /// <summary>
    /// The signature Xero would present for <paramref name="body"/> under <paramref name="webhookKey"/>,
    /// computed with the same algorithm <see cref="IsValid"/> verifies against.
    /// </summary>
    public static string Compute(string webhookKey, ReadOnlySpan<byte> body)
    {
        ArgumentException.ThrowIfNullOrEmpty(webhookKey);
        return Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes(webhookKey), body));
    }
}
