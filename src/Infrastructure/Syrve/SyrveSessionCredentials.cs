/*
 * Reads the current Syrve session's server address, login and stored password hash through
 * reflection, and wraps them in an immutable credentials object. The provider asks the platform's
 * RestApiClient for its static CurrentSessionAuthData, and the reader picks properties from it by
 * name. A missing address or login, or any failure along the way, yields null rather than an
 * exception.
 */
using System;
using System.Linq;
using System.Reflection;

namespace InvoiceAI.Infrastructure.Syrve
{
    internal sealed class SyrveSessionCredentials
    {
        /// <summary>The SHA1 of the empty string: what a session holds when it never remembered a password.</summary>
        private const string Sha1OfEmptyString = "da39a3ee5e6b4b0d3255bfef95601890afd80709";

        public string ServerUrl { get; }
        public string Login { get; }
        public string PasswordSha1Hash { get; }

        public SyrveSessionCredentials(string serverUrl, string login, string passwordSha1Hash)
        {
            ServerUrl = serverUrl;
            Login = login;
            PasswordSha1Hash = passwordSha1Hash;
        }

        /// <summary>
        /// Upper- and lower-case hex both match the empty-password hash, as does a blank value.
        /// </summary>
        public bool PasswordLooksEmpty =>
            string.IsNullOrWhiteSpace(PasswordSha1Hash)
            || string.Equals(PasswordSha1Hash, Sha1OfEmptyString, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The password hash is not part of this text.
        /// </summary>
        public override string ToString() => Login + "@" + ServerUrl;
    }

    internal static class SyrveSessionAuthDataReader
    {
        /// <summary>The property names tried, in order, for the session's password hash.</summary>
        private static readonly string[] PasswordHashProperties = { "PasswordSha1Hash", "PasswordHash" };

        public static SyrveSessionCredentials Read(object authData)
        {
            if (authData == null) return null;

            var serverUrl = ReadString(authData, "ServerUrl");
            var login = ReadString(authData, "Login");
            // Both address and login are required; if either is blank, there are no usable
            // credentials.
            if (string.IsNullOrWhiteSpace(serverUrl) || string.IsNullOrWhiteSpace(login)) return null;
            // The first listed property that exists and holds a string wins; if none does, the
            // hash is null, which PasswordLooksEmpty treats as empty.
            return new SyrveSessionCredentials(serverUrl, login,
                PasswordHashProperties.Select(name => ReadString(authData, name)).FirstOrDefault(value => value != null));
        }

        /// <summary>
        /// A missing property, or one whose value is not a string, gives null instead of throwing.
        /// </summary>
        private static string ReadString(object source, string propertyName) =>
            source.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance)?.GetValue(source, null) as string;
    }

    internal sealed class ReflectedSyrveSessionCredentialsProvider : ISyrveSessionCredentialsProvider
    {
        /// <summary>
        /// The current session's auth data, read by reflection without sending anything; null when it cannot
        /// be read.
        /// </summary>
        public SyrveSessionCredentials Current()
        {
            // A property that is not found leads to Read(null) and so to null; a throwing getter
            // or other reflection failure is caught below and also gives null.
            try
            {
                const BindingFlags Published = BindingFlags.Public | BindingFlags.Static;
                return SyrveSessionAuthDataReader.Read(
                    typeof(Resto.BackApi.Core.RestApi.RestApiClient).GetProperty("CurrentSessionAuthData", Published)
                        ?.GetValue(null, null));
            }
            catch
            {
                return null;
            }
        }
    }
}
