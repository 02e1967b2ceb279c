/*
 * Signs delivery-link tokens in the format DeliveryBatchLink describes. It keeps one HMAC keyed
 * with the secret for its whole life, so a run that mints many links keys it only once.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DEPOSITORY.API.DOMAIN.Services.Delivery;

public sealed class DeliveryBatchLinkMinter : IDisposable
{
    private readonly HMACSHA256 _hmac;

    public DeliveryBatchLinkMinter(string secret)
    {
        _hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
    }

    public string Mint(DeliveryBatchLink.BatchLinkClaims claims)
    {
        string body = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(claims));
        return body + "." + Sign(body);
    }

    /// <summary>
    /// The base64url HMAC-SHA256 of the token's first part; DeliveryBatchLink.TryValidate calls it
    /// to check a token, so minting and checking cannot drift apart.
    /// </summary>
    internal string Sign(string body)
    {
        return Base64Url.EncodeToString(_hmac.ComputeHash(Encoding.ASCII.GetBytes(body)));
    }

    public void Dispose()
    {
        _hmac.Dispose();
    }
}
