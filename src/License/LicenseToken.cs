/*
 * Checks license tokens and standalone messages against one embedded Ed25519 public key, using
 * BouncyCastle. A token is two base64url parts joined by a dot. The signature in the second part
 * is verified over the ASCII text of the first part, and only then is that part decoded as UTF-8
 * JSON into a LicensePayload whose issuer must match. Rejections come back as null or false.
 */
using System;
using System.Security.Cryptography;

namespace Talrivo.Desktop.License
{
    /// <summary>Ed25519 lisans anahtarı ve ayrık mesaj imzası doğrulaması.</summary>
    public static class LicenseToken
    {
        /// <summary>
        /// Compared by exact string equality with the payload's Issuer after the signature check.
        /// </summary>
        private const string Issuer = "talrivo.com";

        private static readonly byte[] PublicKey =
            Convert.FromBase64String("JJoHzN7JkGv7i6bXQ+kupaCMWYc3MlLrNDq7VGXoc5g=");

        public static LicensePayload Verify(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
                return null;

            var parts = token.Trim().Split('.');
            if (parts.Length != 2)
                return null;

            // Ed25519 signatures are 64 bytes; any other length is rejected before any
            // verification is done.
            var signature = FromBase64Url(parts[1]);
            if (signature == null || signature.Length != 64)
                return null;

            var verifier = new Org.BouncyCastle.Crypto.Signers.Ed25519Signer();
            verifier.Init(false, new Org.BouncyCastle.Crypto.Parameters.Ed25519PublicKeyParameters(PublicKey, 0));
            // The signed bytes are the first part's encoded text as received, not its decoded
            // bytes, so the same JSON encoded differently fails verification.
            var data = System.Text.Encoding.ASCII.GetBytes(parts[0]);
            verifier.BlockUpdate(data, 0, data.Length);
            if (!verifier.VerifySignature(signature))
                return null;

            var bytes = FromBase64Url(parts[0]);
            var payload = bytes == null ? null
                : Json.Parse<LicensePayload>(System.Text.Encoding.UTF8.GetString(bytes));
            // A payload that parses to null or carries a different issuer is rejected even when
            // its signature is valid.
            if (payload == null || payload.Issuer != Issuer)
                return null;

            return payload;
        }

        /// <summary>Ayrık Ed25519 imzası (base64, 64 bayt).</summary>
        public static bool VerifyDetached(string message, string signatureBase64)
        {
            byte[] sig;
            try
            {
                // Unlike Verify, this path uses standard base64 for the signature and signs the
                // message as UTF-8; a null signature becomes an empty one and then fails the
                // length check.
                sig = Convert.FromBase64String(signatureBase64 ?? "");
            }
            catch (FormatException)
            {
                return false;
            }
            if (sig.Length != 64)
                return false;

            var verifier = new Org.BouncyCastle.Crypto.Signers.Ed25519Signer();
            verifier.Init(false,
                new Org.BouncyCastle.Crypto.Parameters.Ed25519PublicKeyParameters(PublicKey, 0));
            var data = System.Text.Encoding.UTF8.GetBytes(message);
            verifier.BlockUpdate(data, 0, data.Length);
            return verifier.VerifySignature(sig);
        }

        private static byte[] FromBase64Url(string text)
        {
            // Maps base64url to the standard alphabet and restores padding from the length mod 4:
            // "AAA" gains "=" and "AA" gains "==". A remainder of 1 cannot result from any byte
            // count, so it returns null.
            var b64 = text.Replace('-', '+').Replace('_', '/');
            switch (b64.Length % 4)
            {
                case 2: b64 += "=="; break;
                case 3: b64 += "="; break;
                case 1: return null;
            }
            try
            {
                return Convert.FromBase64String(b64);
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }
}
