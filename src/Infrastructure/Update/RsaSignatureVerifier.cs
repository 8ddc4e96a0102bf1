using System;
using System.Security.Cryptography;

namespace InvoiceAI.Infrastructure.Update
{
    // Verifies a detached RSA signature over a SHA-256 hash using a caller-supplied
    // public key. The verifying key is a parameter rather than a hard-coded constant
    // so the implementation is unit-testable with a key the test generates itself.
    // The hash algorithm is fixed to "SHA256" — never read from the signature bytes —
    // so an attacker can't downgrade to a weaker digest.
    public static class RsaSignatureVerifier
    {
        public static bool VerifyHash(string publicKeyXml, byte[] sha256Hash, byte[] signature)
        {
            // Empty inputs are rejected up front, so an empty signature can never be accepted,
            // whatever the provider would do with it.
            if (string.IsNullOrEmpty(publicKeyXml) ||
                sha256Hash == null || sha256Hash.Length == 0 ||
                signature == null || signature.Length == 0)
            {
                return false;
            }

            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(publicKeyXml);
                    // The digest's OID is passed as a constant, so the signature must have been
                    // made over a SHA-256 hash of the payload. Mono takes only the OID here.
                    return rsa.VerifyHash(sha256Hash, CryptoConfig.MapNameToOID("SHA256"), signature);
                }
            }
            catch (Exception)
            {
                // Malformed key XML and wrong-length signatures surface as exceptions; all of them
                // count as a failed verification.
                return false;
            }
        }
    }
}
