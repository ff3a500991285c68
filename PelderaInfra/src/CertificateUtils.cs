/*
 * Finds a single certificate by thumbprint in the local machine's personal store and uses its RSA
 * keys to encrypt text to Base64 and back. EncryptData and DecryptData each look the certificate
 * up again, use OAEP with SHA-1 over UTF-8 text, and return None when the lookup yields no value.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Peldera.Infra;

public static class CertificateUtils
{
    public static Maybe<X509Certificate2>
        GetCertificate(string certificateThumbprint)
    {
        Ensure.NotNullOrWhitespace(nameof(certificateThumbprint), certificateThumbprint);

        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadOnly);

        X509Certificate2 certificate = null;
        // The final true keeps only certificates that pass validation, so an expired or untrusted
        // match is not returned.
        var certCollection = store.Certificates.Find(X509FindType.FindByThumbprint, certificateThumbprint, true);

        // Zero matches and several matches both leave certificate null.
        if (certCollection.Count == 1)
        {
            certificate = certCollection[0];
        }

        store.Close();

        return certificate.ToMaybe();
    }

    public static Maybe<string>
        EncryptData(string certificateThumbprint, string input)
    {
        Ensure.NotNullOrWhitespace(nameof(certificateThumbprint), certificateThumbprint);
        Ensure.NotNullOrWhitespace(nameof(input), input);

        var certificate = GetCertificate(certificateThumbprint);
        if (!certificate.HasValue)
            return Maybe<string>.None;
        using var rsa = certificate.Value.GetRSAPublicKey();
        var originalBytes = Encoding.UTF8.GetBytes(input);
        // Only the public key is needed here. OAEP-SHA1 limits input size: a 2048-bit key takes at
        // most 256 − 2·20 − 2 = 214 bytes of UTF-8.
        var bytesEncrypted = rsa.Encrypt(originalBytes, RSAEncryptionPadding.OaepSHA1);
        return Maybe<string>.Set(Convert.ToBase64String(bytesEncrypted));
    }

    public static Maybe<string>
        DecryptData(string certificateThumbprint, string input)
    {
        Ensure.NotNullOrWhitespace(nameof(certificateThumbprint), certificateThumbprint);
        Ensure.NotNullOrWhitespace(nameof(input), input);

        var certificate = GetCertificate(certificateThumbprint);
        if (!certificate.HasValue)
            return Maybe<string>.None;
        // Decryption needs the private key, so the certificate in the store must hold one.
        using var rsa = certificate.Value.GetRSAPrivateKey();
        var bytesToBeDecrypted = Convert.FromBase64String(input);
        var bytesDecrypted = rsa.Decrypt(bytesToBeDecrypted, RSAEncryptionPadding.OaepSHA1);
        return Maybe<string>.Set(Encoding.UTF8.GetString(bytesDecrypted));
    }
}
