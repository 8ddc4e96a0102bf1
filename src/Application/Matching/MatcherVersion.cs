using InvoiceAI.Application.AliasDictionary;

namespace InvoiceAI.Application.Matching
{
    /// <summary>
    /// How the lines of an invoice were matched, as the feedback payload reports it: the ranking's
    /// own version, the alias dictionary's mode and the id of the ready model, if one decided.
    /// </summary>
    public static class MatcherVersion
    {
        /// <summary>
        /// The version of the ranking itself. A ready model is trained for one version and loads
        /// only under it, so this changes whenever the scores change.
        /// </summary>
        public const string Base = "nomenclature.1";

        /// <summary>For example "nomenclature.1+suggest" or "nomenclature.1+off+3fa2c1d0".</summary>
        public static string For(AliasMode mode, IReadyRule readyRule)
        {
            var model = readyRule as ReadyModel;
            return Base + "+" + AliasModes.WireName(mode) + (model == null ? "" : "+" + model.Id);
        }
    }
}
