using System;
using System.Linq;

namespace InvoiceAI.Infrastructure.Syrve
{
    /// <summary>
    /// The session's stored credentials: which installation it talks to and
    /// the account it signed in with. The server address resolves from
    /// whatever the SDK client recorded for the session--none of it is
    /// configured on our side.
    /// </summary>
    internal sealed class SyrveSessionCredentials
    {
        public SyrveSessionCredentials(String serverUrl, String login, String passwordSha1Hash)
        {
            ServerUrl = serverUrl;
            Login = login;
            PasswordSha1Hash = passwordSha1Hash;
        }
        public String ServerUrl { get; }
        public String Login { get; }
        public String PasswordSha1Hash { get; }

        // The hash counts as empty when it is blank or is the SHA-1 of an
        // empty string.
        public bool PasswordLooksEmpty
            => String.IsNullOrWhiteSpace(PasswordSha1Hash) || String.Equals(PasswordSha1Hash, Sha1OfEmptyString, StringComparison.OrdinalIgnoreCase);

        public override String ToString() => Login + "@" + ServerUrl;
        /// <summary>
        /// This is the SHA-1 digest of a zero-length input, compared case-insensitively.
        /// </summary>
        private const String Sha1OfEmptyString = "da39a3ee5e6b4b0d3255bfef95601890afd80709";
    }
}
