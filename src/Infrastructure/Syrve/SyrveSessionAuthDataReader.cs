using System;
using System.Linq;

namespace InvoiceAI.Infrastructure.Syrve
{
    /// <summary>
    /// Extracts session credentials from the Syrve session's
    /// <c>AuthData</c>. Reflection on purpose: the session fields are read
    /// by property name off whatever object the host hands over. Pure logic,
    /// kept out of the client so the unit-test target can cover it without
    /// Resto assemblies.
    /// </summary>
    internal static class SyrveSessionAuthDataReader
    {
        /// <summary>
        /// Tried in this order; the first property that exists and holds a string wins.
        /// </summary>
        private static readonly String[] PasswordHashProperties = { "PasswordSha1Hash", "PasswordHash" };

        public static SyrveSessionCredentials Read(Object authData)
        {
            // Without a server address and login no credentials are returned; a missing password
            // hash is allowed and stays null.
            if (authData == null) return null;
            var serverUrl = ReadString(authData, "ServerUrl");
            var login = ReadString(authData, "Login");
            if (String.IsNullOrWhiteSpace(serverUrl) || String.IsNullOrWhiteSpace(login)) return null;
            var passwordHash = PasswordHashProperties.Select(name => ReadString(authData, name)).FirstOrDefault(value => value != null);
            return new SyrveSessionCredentials(serverUrl, login, passwordHash);
        }

        /// <summary>
        /// A missing property or a non-string value both read as null.
        /// </summary>
        private static String ReadString(Object source, String propertyName)
            => source.GetType()
                   .GetProperty(propertyName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                   ?.GetValue(source, null) as String;
    }

    /// <summary>
    /// Pulls session credentials straight off the SDK client the plugin
    /// host connected (<c>RestApiClient.CurrentSessionAuthData</c>): the
    /// same session the SDK's own service calls ride, so the restaurant
    /// needs no Server API address or credentials configured anywhere of
    /// our own.
    /// </summary>
    internal sealed class ReflectedSyrveSessionCredentialsProvider : ISyrveSessionCredentialsProvider
    {
        public SyrveSessionCredentials Current()
        {
            // Any reflection or host failure yields null, so callers must handle absent
            // credentials.
            try
            {
                var clientType = typeof(Resto.BackApi.Core.RestApi.RestApiClient);
                var property = clientType.GetProperty("CurrentSessionAuthData", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                return SyrveSessionAuthDataReader.Read(property?.GetValue(null, null));
            }
            catch
            {
                return null;
            }
        }
    }

}
