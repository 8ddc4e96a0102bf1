namespace InvoiceAI.Infrastructure.Update
{
    // Holds the RSA public key used to verify Manager plugin release signatures.
    // SHA-256 alone only proves integrity against transport corruption — anyone
    // who can upload a release to the backend could upload a matching zip and digest,
    // so the desktop plugin must also verify this detached signature before applying.
    public static class ReleaseSigningPublicKey
    {
        // RSA public key (exponent AQAB) XML for verifying release signatures of the
        // InvoiceAI Manager plugin.
        private const string Xml = "<RSAKeyValue><Modulus>lVBw+2VuN7hIIoQmNa2kruL6z12au2gbMMKuPjr9my2Mp1xeycK/9jNh383jqoKZHmIWi2Sx8gtF4DY90Ju8XWamADQvON+x7vFWqLZBGCwVXJ/rFGWnhcF+7B7uY/BfRAkGCfV8NJ6+9vUaTroJdlvydiDpUl9WlutcpiTcTCoO2B+0SfCRtVhNSicbY0vptUI8VvXrIf2tQPrQd2JYMWd6XPDlcyNdT9wZjQyjfCn/ErBbmiJETFp2vhNWwv8yY1QIEfsrieyMxT+VHnAXAl6PuWD+VKYPRnuHnxUxRI3WmeapIDH36xcJc18zXvxg1q8U3zpXxZg4rfzNm4+WN2hbCs+OaTC/UNKn2PBMxV7bEV5KFAq1TDu6a6v213qzWVWQ5+YfbZcRtgEWvwREUuMU50w1Imtw8EtjPwsyHy/k15BTUGKsO4SknHOdI9CxwBJFYlDleLhJESvvxIz8/YDjFulM6Flq69cgcShh5Qf7KeNy2PcSp5BHVA+dEhjh</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        // Verifies a detached RSA signature over a release's SHA-256 payload hash.
        // Hard-codes the SHA-256 hash algorithm — the signature is never trusted to
        // select its own digest algorithm. Returns false on null/empty inputs,
        // malformed public key XML, or any failure, without throwing.
        public static bool Verify(byte[] sha256Hash, byte[] signature)
        {
            // Any verification failure yields false instead of an exception, so the install
            // reports signature-invalid and stops before unpacking.
            return RsaSignatureVerifier.VerifyHash(Xml, sha256Hash, signature);
        }
    }
}
