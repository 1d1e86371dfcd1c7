using System.Net;
using System.Security.Cryptography;

namespace GallaVan.Services;

/// <summary>Thrown when a release file has no detached signature or the signature does not match its bytes.</summary>
public sealed class ManifestSignatureException(string message) : Exception(message);

/// <summary>
/// The one signature check for release manifests: <c>url.sig</c> holds the base64 ECDSA P-256 / SHA-256
/// signature (IEEE P1363) over the exact bytes of <c>url</c>. Only the public key ships with the launcher.
/// </summary>
internal static class ManifestSignature
{
    private const string PublicKeyPem = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAESb3hhk8zc/+HxsVe+tiCM12PC8ko
        cjef7XxgRCkCt9zGjQUDkoIG+lRA97ctAAI+RocvsISkQge5iHAKa6rT5Q==
        -----END PUBLIC KEY-----
        """;

    /// <summary>Returns the bytes of <paramref name="url"/> once their signature has been checked.</summary>
    public static async Task<byte[]> FetchVerifiedAsync(HttpClient http, string url, CancellationToken ct)
    {
        var body = await http.GetByteArrayAsync(url, ct).ConfigureAwait(false);
        using var sigResponse = await http.GetAsync(url + ".sig", ct).ConfigureAwait(false);
        if (sigResponse.StatusCode == HttpStatusCode.NotFound)
            throw new ManifestSignatureException($"No signature for {url}");
        sigResponse.EnsureSuccessStatusCode();
        var sig = await sigResponse.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!IsValid(body, sig))
            throw new ManifestSignatureException($"Bad signature for {url}");
        return body;
    }

    private static bool IsValid(byte[] data, string base64Signature)
    {
        byte[] signature;
        try
        {
            signature = Convert.FromBase64String(base64Signature.Trim());
        }
        catch (FormatException)
        {
            return false;
        }

        using var key = ECDsa.Create();
        key.ImportFromPem(PublicKeyPem);
        return key.VerifyData(data, signature, HashAlgorithmName.SHA256);
    }
}
