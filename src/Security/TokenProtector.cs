using System.Security.Cryptography;
using System.Text;

namespace Renrelia.Hostpanel.Plugins.Xero.Security;

/// <summary>
/// AES-256-GCM protection for a refresh token against the operator's <c>TokenKey</c>. GCM is
/// authenticated: a flipped byte fails decryption outright rather than yielding garbage, so
/// corruption reads as "no token," never as a bad one.
/// </summary>
/// <remarks>
/// <para>
/// The envelope is <c>"v1." + base64(nonce[12] + tag[16] + ciphertext)</c>. The nonce is random per
/// call, so protecting the same token twice yields different text.
/// </para>
/// <para>
/// The key is fed to the cipher as 32 raw base64-decoded bytes. A key that does not decode to
/// exactly 32 bytes throws at construction.
/// </para>
/// </remarks>
public sealed class TokenProtector
{
    private const int KeyBytes = 32;
    private const int NonceBytes = 12;
    private const int TagBytes = 16;
    /// <summary>
    /// Unprotect returns null for any other prefix, so renaming it leaves already stored envelopes
    /// unreadable.
    /// </summary>
    private const string Prefix = "v1.";

    /// <summary>
    /// This text is bound into every tag as associated data; changing it makes every stored token
    /// open as null.
    /// </summary>
    private static readonly byte[] AssociatedData = Encoding.UTF8.GetBytes("hostpanel-xero-tokens-v1");

    private readonly byte[] _key;

    /// <summary>Binds the protector to the installed base64 key.</summary>
    public TokenProtector(string base64Key)
    {
        if (!TryDecodeKey(base64Key, out var key))
        {
            throw new ArgumentException("The token key must be 32 bytes in base64.", nameof(base64Key));
        }

        _key = key;
    }

    /// <summary>
    /// <b>True</b> when <paramref name="base64Key"/> decodes to the 32 bytes the cipher needs — the
    /// exact test the constructor applies, exposed on its own so callers can check a key without
    /// catching an exception.
    /// </summary>
    public static bool IsValidKey(string base64Key)
    {
        return TryDecodeKey(base64Key, out _);
    }

    /// <summary>Encrypts <paramref name="plaintext"/> into the versioned <c>"v1."</c> envelope.</summary>
    public string Protect(string plaintext)
    {
        ArgumentNullException.ThrowIfNull(plaintext);

        var body = Encoding.UTF8.GetBytes(plaintext);
        // The layout is nonce, tag, then ciphertext. GCM ciphertext is as long as its input, so a
        // 40-byte token gives a 68-byte envelope.
        var envelope = new byte[NonceBytes + TagBytes + body.Length];
        var nonce = envelope.AsSpan(0, NonceBytes);
        var tag = envelope.AsSpan(NonceBytes, TagBytes);
        var ciphertext = envelope.AsSpan(NonceBytes + TagBytes);

        // Each call draws a fresh nonce, because reusing one under the same key would void GCM's
        // guarantees.
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(_key, TagBytes);
        aes.Encrypt(nonce, body, ciphertext, tag, AssociatedData);
        // This clears the UTF-8 copy; the caller's string itself cannot be cleared.
        CryptographicOperations.ZeroMemory(body);

        return Prefix + Convert.ToBase64String(envelope);
    }

    /// <summary>
    /// Decrypts a <c>"v1."</c> envelope, or <b>null</b> when it will not open — wrong envelope shape,
    /// malformed base64, truncation, or an authentication-tag mismatch. Every failure mode funnels to
    /// the same <b>null</b> rather than an exception.
    /// </summary>
    public string? Unprotect(string protectedText)
    {
        ArgumentNullException.ThrowIfNull(protectedText);

        if (!protectedText.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return null;
        }

        byte[] envelope;
        try
        {
            envelope = Convert.FromBase64String(protectedText[Prefix.Length..]);
        }
        catch (FormatException)
        {
            return null;
        }

        // Fewer than 28 bytes cannot hold a nonce and a tag. Exactly 28 bytes is an empty token,
        // which still has to authenticate.
        if (envelope.Length < NonceBytes + TagBytes)
        {
            return null;
        }

        var plaintext = new byte[envelope.Length - NonceBytes - TagBytes];
        try
        {
            using var aes = new AesGcm(_key, TagBytes);
            // The spans go in as nonce, ciphertext, tag, which is not envelope order, so each must
            // be sliced at the offsets Protect wrote.
            aes.Decrypt(
                envelope.AsSpan(0, NonceBytes),
                envelope.AsSpan(NonceBytes + TagBytes),
                envelope.AsSpan(NonceBytes, TagBytes),
                plaintext,
                AssociatedData);
            return Encoding.UTF8.GetString(plaintext);
        }
        catch (AuthenticationTagMismatchException)
        {
            return null;
        }
        finally
        {
            // This runs on success and on failure, after GetString has already copied the text
            // out.
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    private static bool TryDecodeKey(string base64Key, out byte[] key)
    {
        key = [];
        if (string.IsNullOrWhiteSpace(base64Key))
        {
            return false;
        }

        // Decode into a buffer one byte wider than the key so a 33-byte input is detected rather than
        // truncated — a wrong-length key must fail closed, not silently key the cipher with a prefix.
        Span<byte> decoded = stackalloc byte[KeyBytes + 1];
        if (!Convert.TryFromBase64String(base64Key.Trim(), decoded, out var bytes) || bytes != KeyBytes)
        {
            return false;
        }

        key = decoded[..KeyBytes].ToArray();
        return true;
    }
}
