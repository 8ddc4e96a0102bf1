using System.IO;
using System.Text;
using InvoiceAI.Application.Diagnostics;

namespace InvoiceAI.Application.Matching
{
    /// <summary>
    /// Sets a new matcher up once: the ready model that ships with the plugin decides which
    /// leaders are taken without review. Without one, or with one that does not load, the
    /// matcher's own threshold-and-tie test decides.
    /// </summary>
    public static class MatcherProfile
    {
        /// <summary>Where a ready model ships: a resource of this assembly.</summary>
        internal const string ModelResource = "InvoiceAI.Application.Matching.ready-model.json";

        public static void Apply(NomenclatureMatcher matcher)
        {
            string json;
            using (var stream = typeof(MatcherProfile).Assembly.GetManifestResourceStream(ModelResource))
            {
                if (stream == null)
                {
                    AppLog.Info("Matching", "no ready model ships with this build; the matcher's threshold decides");
                    return;
                }
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                    json = reader.ReadToEnd();
            }

            ReadyModel model;
            string problem;
            if (!ReadyModel.TryParse(json, MatcherVersion.Base, out model, out problem))
            {
                AppLog.Warn("Matching", "the shipped ready model is not used: " + problem);
                return;
            }
            matcher.ReadyRule = model;
            AppLog.Info("Matching", "ready model " + model.Id + " decides");
        }
    }
}
