/*
 * Holds the backend's exception type, a supplier-creation route that runs through the backend
 * client, and the JSON shapes that report a workstation's environment. The route gets a client
 * from its factory on each attempt and sends the organization id with the draft's name, taxpayer
 * number and code. It turns a backend failure into a supplier-creation failure tagged with the
 * route's kind. Serialize copies a WorkstationEnvironment into the payload, converts its optional
 * catalog through ToPayload, and leaves out the optional fields that are null.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using InvoiceAI.Application.Importing;
using InvoiceAI.Application.Workstation;
using Newtonsoft.Json;

namespace InvoiceAI.Infrastructure.Backend
{
    /// <summary>
    /// The supplier route catches this exact type and rewraps it; any other exception thrown by the
    /// client leaves that route as is.
    /// </summary>
    public sealed class BackendException : Exception
    {
        public BackendException(string message) : base(message)
        {
        }
    }

    internal sealed class BackendSupplierRoute : ISupplierCreationRoute
    {
        /// <summary>
        /// A factory rather than an instance: it is invoked anew on every attempt, so the route
        /// uses whatever client it returns at that moment.
        /// </summary>
        private readonly Func<BackendClient> _client;
        private readonly string _organizationId;

        public BackendSupplierRoute(Func<BackendClient> client, string organizationId)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
            _organizationId = organizationId;
        }

        public SupplierCreationRouteKind Kind => SupplierCreationRouteKind.Backend;

        /// <summary>
        /// Success wraps the client's result in a Created attempt. A BackendException becomes a
        /// SupplierCreationException that carries the same message, this route's Kind and the
        /// caught exception, so this method never returns a failed attempt.
        /// </summary>
        public async Task<RouteAttempt> AttemptAsync(SupplierDraft draft)
        {
            try
            {
                return RouteAttempt.Created(await _client().CreateSupplierAsync(
                    _organizationId,
                    draft.Name,
                    draft.TaxpayerIdNumber,
                    draft.Code).ConfigureAwait(false));
            }
            catch (BackendException ex)
            {
                throw new SupplierCreationException(ex.Message, Kind, ex, null);
            }
        }
    }

    /// <summary>
    /// Products and LoadMs are always written, even when zero; ByType is the only part left out
    /// when null.
    /// </summary>
    internal sealed class CatalogSizePayload
    {
        [JsonProperty("products")]
        public int Products { get; set; }

        [JsonProperty("byType", NullValueHandling = NullValueHandling.Ignore)]
        public System.Collections.Generic.SortedDictionary<string, int> ByType { get; set; }

        [JsonProperty("loadMs")]
        public int LoadMs { get; set; }
    }

    /// <summary>
    /// Every property is skipped when null, so a value the environment did not supply is absent
    /// from the JSON rather than written as null; the value types are nullable for that reason.
    /// </summary>
    internal sealed class WorkstationEnvironmentPayload
    {
        [JsonProperty("dotNetRelease", NullValueHandling = NullValueHandling.Ignore)]
        public int? DotNetRelease { get; set; }

        [JsonProperty("windowsBuild", NullValueHandling = NullValueHandling.Ignore)]
        public int? WindowsBuild { get; set; }

        [JsonProperty("windowsUbr", NullValueHandling = NullValueHandling.Ignore)]
        public int? WindowsUbr { get; set; }

        [JsonProperty("windowsKind", NullValueHandling = NullValueHandling.Ignore)]
        public string WindowsKind { get; set; }

        [JsonProperty("osBits", NullValueHandling = NullValueHandling.Ignore)]
        public int? OsBits { get; set; }

        [JsonProperty("processBits", NullValueHandling = NullValueHandling.Ignore)]
        public int? ProcessBits { get; set; }

        [JsonProperty("remoteSession", NullValueHandling = NullValueHandling.Ignore)]
        public bool? RemoteSession { get; set; }

        [JsonProperty("screenDpi", NullValueHandling = NullValueHandling.Ignore)]
        public int? ScreenDpi { get; set; }

        [JsonProperty("tlsProtocols", NullValueHandling = NullValueHandling.Ignore)]
        public System.Collections.Generic.IReadOnlyList<string> TlsProtocols { get; set; }

        [JsonProperty("proxyConfigured", NullValueHandling = NullValueHandling.Ignore)]
        public bool? ProxyConfigured { get; set; }

        [JsonProperty("systemUiLanguage", NullValueHandling = NullValueHandling.Ignore)]
        public string SystemUiLanguage { get; set; }

        [JsonProperty("systemLocale", NullValueHandling = NullValueHandling.Ignore)]
        public string SystemLocale { get; set; }

        [JsonProperty("interfaceLanguage", NullValueHandling = NullValueHandling.Ignore)]
        public string InterfaceLanguage { get; set; }

        [JsonProperty("devExpressVersion", NullValueHandling = NullValueHandling.Ignore)]
        public string DevExpressVersion { get; set; }

        /// <summary>
        /// What the document catalog holds in this company. Optional.
        /// </summary>
        [JsonProperty("catalog", NullValueHandling = NullValueHandling.Ignore)]
        public CatalogSizePayload Catalog { get; set; }

        /// <summary>
        /// The environment must not be null, since each property is read from it directly. Example:
        /// if only WindowsBuild = 19045 and OsBits = 64 are set, the JSON holds just windowsBuild
        /// and osBits.
        /// </summary>
        public static string Serialize(WorkstationEnvironment environment)
        {
            return JsonConvert.SerializeObject(new WorkstationEnvironmentPayload
            {
                DotNetRelease = environment.DotNetRelease,
                WindowsBuild = environment.WindowsBuild,
                WindowsUbr = environment.WindowsUbr,
                WindowsKind = environment.WindowsKind,
                OsBits = environment.OsBits,
                ProcessBits = environment.ProcessBits,
                RemoteSession = environment.RemoteSession,
                ScreenDpi = environment.ScreenDpi,
                TlsProtocols = environment.TlsProtocols,
                ProxyConfigured = environment.ProxyConfigured,
                SystemUiLanguage = environment.SystemUiLanguage,
                SystemLocale = environment.SystemLocale,
                InterfaceLanguage = environment.InterfaceLanguage,
                DevExpressVersion = environment.DevExpressVersion,
                Catalog = environment.Catalog == null ? null : ToPayload(environment.Catalog),
            });
        }

        /// <summary>
        /// Counts and load time are copied as they are. The breakdown is rebuilt as a
        /// SortedDictionary with ordinal comparison, so keys serialize in a fixed order whatever
        /// the source order was: {"b":2,"B":1} comes out as B before b, since 'B' (66) sorts before
        /// 'b' (98).
        /// </summary>
        private static CatalogSizePayload ToPayload(CatalogSize catalog)
        {
            return new CatalogSizePayload
            {
                Products = catalog.Products,

                // A provider that knows its products but not their kinds sends no breakdown at all —
                // an empty object would read as "catalogued, and everything was the same kind" rather
                // than "never asked".
                ByType = catalog.ByType == null || catalog.ByType.Count == 0
                    ? null
                    : new System.Collections.Generic.SortedDictionary<string, int>(
                        catalog.ByType.ToDictionary(pair => pair.Key, pair => pair.Value),
                        System.StringComparer.Ordinal),
                LoadMs = catalog.LoadMilliseconds,
            };
        }
    }
}
