/*
 * The delivery-link token: its claims, the secret rule and the check that redeems it. A token is
 * the claims as JSON in base64url, a dot, then the base64url HMAC-SHA256 of that first part keyed
 * with the UTF-8 bytes of the secret. DeliveryBatchLinkMinter signs it; TryValidate signs the first
 * part again through a minter and compares, so the signature is computed in one place only.
 */
using System.Buffers.Text;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DEPOSITORY.API.DOMAIN.Services.Delivery;

public static class DeliveryBatchLink
{
    /// <summary>
    /// What one link grants. Every field is signed, so none can be changed without breaking the
    /// signature.
    /// </summary>
    public sealed class BatchLinkClaims
    {
        public string Org { get; set; } = "";
        public string Key { get; set; } = "";
        public string? Period { get; set; }
        public int DBInfoId { get; set; }
        public string? Formats { get; set; }
        /// <summary>Unix seconds after which the link is refused; 0 means it never expires.</summary>
        public long Exp { get; set; }
        public int Epoch { get; set; }
    }

    /// <summary>
    /// A secret shorter than 32 characters is refused outright, since every link it signs could
    /// then be forged by guessing it.
    /// </summary>
    public static bool IsConfigured(string? secret)
    {
        return secret != null && secret.Length >= 32;
    }

    public static long ToUnix(DateTime value)
    {
        return new DateTimeOffset(value).ToUnixTimeSeconds();
    }

    /// <summary>
    /// True for a token signed with this secret whose Exp is 0 or later than nowUtc. Otherwise
    /// claims is null and reason says why: malformed token, bad signature or expired.
    /// </summary>
    public static bool TryValidate(string secret, string token, DateTime nowUtc,
        [NotNullWhen(true)] out BatchLinkClaims? claims, out string reason)
    {
        claims = null;
        int dot = token.IndexOf('.');
        if (dot < 0)
        {
            reason = "malformed token";
            return false;
        }

        string body = token[..dot];
        using (var minter = new DeliveryBatchLinkMinter(secret))
        {
            // The encoded text is compared, not the decoded bytes, so a changed padding bit in the
            // last character is refused too.
            if (!CryptographicOperations.FixedTimeEquals(
                    Encoding.ASCII.GetBytes(minter.Sign(body)), Encoding.ASCII.GetBytes(token[(dot + 1)..])))
            {
                reason = "bad signature";
                return false;
            }
        }

        BatchLinkClaims? decoded;
        try
        {
            decoded = JsonSerializer.Deserialize<BatchLinkClaims>(Base64Url.DecodeFromChars(body));
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            decoded = null;
        }
        if (decoded == null)
        {
            reason = "malformed token";
            return false;
        }

        if (decoded.Exp != 0 && decoded.Exp <= ToUnix(nowUtc))
        {
            reason = "expired";
            return false;
        }

        claims = decoded;
        reason = "";
        return true;
    }
}
