using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace InvoiceAI.Application.Matching
{
    /// <summary>
    /// The version-controlled linear gate and its thresholded coefficients, exported by
    /// the learning workbench.  It holds no matcher score, no document and no received
    /// text: only feature names, coefficients and gate settings.
    /// </summary>
    public sealed class ReadyModel : IReadyRule
    {
        /// <summary>
        /// This text is hashed into the content id, so changing it changes the id of every file
        /// written under it.
        /// </summary>
        public const string SchemaName = "ready-model.v1";

        /// <summary>Lowest accepted siting threshold - a zero or negative one would let a model auto-sit a blank row.</summary>
        public const double ThresholdFloor = 0.000000001;

        /// <summary>Largest accepted feature weight - wide enough for any trained model, narrow
        /// enough that the posting-time score multiply inside Resto cannot throw.</summary>
        public const double MaxCoefficient = 1000000.0;

        /// <summary>Strictest accepted alarm risk.</summary>
        public const double MaxAlarmRisk = 0.05;

        /// <summary>Anchored lowercase-hex form of the content id.</summary>
        private static readonly Regex IdPattern =
            new Regex(@"\A[0-9a-f]{8}\z", RegexOptions.CultureInvariant);

        /// <summary>Keys the content id covers beyond <c>id</c> and the two signature fields.</summary>
        private static readonly string[] GateFields =
        {
            "passed", "targetRisk", "alarmRisk",
            "minEvents", "minOrganizations", "minPositives", "minNegatives",
            "minValidationAccepted", "minCoverageGain", "minAccepted",
        };

        /// <summary>The gate keys that must be a whole count.</summary>
        private static readonly string[] GateCounts =
        {
            "minEvents", "minOrganizations", "minPositives", "minNegatives",
            "minValidationAccepted", "minAccepted",
        };

        private readonly string[] _features;
        private readonly double[] _weights;

        /// <summary>
        /// Only Read calls this, after every check has passed, so each instance has as many weights
        /// as features and a threshold within [ThresholdFloor, 1 - ThresholdFloor].
        /// </summary>
        private ReadyModel(string id, string[] features, double[] weights, double bias, double threshold)
        {
            Id = id;
            _features = features;
            _weights = weights;
            Bias = bias;
            Threshold = threshold;
        }

        public string Id { get; }
        public double Bias { get; }
        public double Threshold { get; }

        /// <summary>
        /// Parses and verifies the serialized model.  Beyond schema and gate, every
        /// feature must be one this plugin computes and must carry a finite weight, the
        /// matcher version must equal <paramref name="matcherVersion"/>, and the id must
        /// equal <see cref="ContentId"/> - so a wrongly typed or edited file loads as
        /// absent and the plugin keeps the heuristic gate.
        /// </summary>
        public static bool TryParse(string json, string matcherVersion,
            out ReadyModel model, out string problem)
        {
            model = null;
            if (string.IsNullOrWhiteSpace(json))
            {
                problem = "empty text";
                return false;
            }

            JObject root;
            try
            {
                // Date-like strings stay strings, so Text still sees JTokenType.String and the
                // hash covers the exact text in the file.
                root = JsonConvert.DeserializeObject<JObject>(json, new JsonSerializerSettings
                {
                    DateParseHandling = DateParseHandling.None,
                });
            }
            catch (JsonException ex)
            {
                problem = "not valid JSON: " + ex.Message;
                return false;
            }

            // A null result is rejected here so Read never receives a null root.
            if (root == null)
            {
                problem = "not a JSON object";
                return false;
            }

            problem = Read(root, matcherVersion, out model);
            return problem == null;
        }

        /// <summary>The signature the workbench computes and checks.</summary>
        internal static string ContentId(JObject root)
        {
            // The id covers, in this order: schema, matcherVersion, the count and items of
            // features, the count and items of weights, bias, threshold, then the gate keys in
            // GateFields order. Reordering any of these changes every id, and existing files stop
            // loading.
            var parts = new List<string>
            {
                FieldText(root["schema"]),
                FieldText(root["matcherVersion"]),
            };

            foreach (var arrayKey in new[] { "features", "weights" })
            {
                // A missing array hashes the same as an empty one, as count "0". The count prefix
                // keeps an item moved from the end of features to the start of weights from
                // hashing the same.
                var array = root[arrayKey] as JArray ?? new JArray();
                parts.Add(array.Count.ToString(CultureInfo.InvariantCulture));
                parts.AddRange(array.Select(FieldText));
            }

            parts.Add(FieldText(root["bias"]));
            parts.Add(FieldText(root["threshold"]));
            var gate = root["gate"] as JObject ?? new JObject();
            parts.AddRange(GateFields.Select(name => FieldText(gate[name])));

            using (var stream = new MemoryStream())
            using (var sha256 = SHA256.Create())
            {
                foreach (var part in parts)
                {
                    var bytes = Encoding.UTF8.GetBytes(part);
                    // A 4-byte big-endian length precedes each part, so the parts "ab","c" and
                    // "a","bc" hash differently.
                    stream.WriteByte((byte)(bytes.Length >> 24));
                    stream.WriteByte((byte)(bytes.Length >> 16));
                    stream.WriteByte((byte)(bytes.Length >> 8));
                    stream.WriteByte((byte)bytes.Length);
                    stream.Write(bytes, 0, bytes.Length);
                }

                // The first 4 bytes of SHA-256 give 8 lowercase hex digits, the form IdPattern
                // requires.
                return string.Concat(sha256.ComputeHash(stream.ToArray())
                    .Take(4).Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
            }
        }

        private static string Read(JObject root, string matcherVersion, out ReadyModel model)
        {
            model = null;
            if (Text(root["schema"]) != SchemaName)
            {
                return "unknown schema " + Text(root["schema"]);
            }

            var gate = root["gate"] as JObject;
            // Only a JSON boolean true passes; the string "true" is rejected.
            if (gate == null || gate["passed"] == null
                || gate["passed"].Type != JTokenType.Boolean || !(bool)gate["passed"])
            {
                return "the model did not pass its gate";
            }

            var id = Text(root["id"]);
            if (id == null || !IdPattern.IsMatch(id))
            {
                return "the id is not eight lowercase hex digits";
            }

            var version = Text(root["matcherVersion"]);
            // The comparison is ordinal, and a non-string version reads as null.
            if (version != matcherVersion)
            {
                return "the model was trained for the matcher version " + version
                    + ", this plugin matches as " + matcherVersion;
            }

            // A feature name that is not a JSON string becomes null and is rejected below as
            // unknown.
            var names = (root["features"] as JArray)?.Select(Text).ToArray();
            var tokens = root["weights"] as JArray;
            if (names == null || tokens == null || names.Length == 0 || names.Length != tokens.Count)
            {
                return "the features and the weights do not match";
            }

            // Only names that ReadyFeatures lists are accepted, because Probability looks up each
            // computed value by these names.
            var known = new HashSet<string>(ReadyFeatures.Names, StringComparer.Ordinal);
            var seenNames = new HashSet<string>(StringComparer.Ordinal);
            var weights = new double[names.Length];
            for (var i = 0; i < names.Length; i++)
            {
                if (names[i] == null || !known.Contains(names[i]))
                {
                    return "unknown feature " + names[i];
                }

                // A repeated name would add its feature to the logit twice.
                if (!seenNames.Add(names[i]))
                {
                    return "feature " + names[i] + " is listed twice";
                }

                // Weights must be JSON strings holding numbers: a weight written as 0.5 instead of
                // "0.5" is rejected.
                if (!TryCoefficient(tokens[i], out weights[i]))
                {
                    return "the weight of " + names[i] + " is not a number text within ±1e6";
                }
            }

            double bias;
            if (!TryCoefficient(root["bias"], out bias))
            {
                return "the bias is not a number text within ±1e6";
            }

            double threshold;
            // A threshold of 0 would make any row with a candidate ready, since the sigmoid is
            // never negative.
            if (!(TryNumber(root["threshold"], out threshold)
                    && threshold >= ThresholdFloor && threshold <= 1 - ThresholdFloor))
            {
                return "the threshold is not a number text within [1e-9, 1 - 1e-9]";
            }

            double targetRisk, alarmRisk;
            if (!(TryNumber(gate["targetRisk"], out targetRisk)
                    && TryNumber(gate["alarmRisk"], out alarmRisk)
                    && targetRisk > 0 && targetRisk <= alarmRisk && alarmRisk <= MaxAlarmRisk))
            {
                return "the gate risks break 0 < target risk <= alarm risk <= 0.05";
            }

            // minCoverageGain only has to parse. The counts must be JSON integers, so 5.0 fails.
            double unused;
            if (!TryNumber(gate["minCoverageGain"], out unused)
                || GateCounts.Any(name => !IsCount(gate[name])))
            {
                return "the gate configuration is incomplete";
            }

            if (ContentId(root) != id)
            {
                // Any edit below the id breaks it, so a local tweak of a coefficient or
                // of the gate counts cannot load even into a gate-passing file.
                return "the id does not match the content";
            }

            model = new ReadyModel(id, names, weights, bias, threshold);
            return null;
        }

        /// <summary>
        /// logit = Bias + sum of weight * feature value. Example: bias -2, one weight 3, value 1
        /// gives logit 1 and probability about 0.731.
        /// </summary>
        public double Probability(string printedName, IReadOnlyList<ReadyCandidate> candidates)
        {
            var values = ReadyFeatures.Compute(printedName, candidates);
            var logit = Bias;
            for (var i = 0; i < _features.Length; i++)
            {
                logit += _weights[i] * values[_features[i]];
            }

            return Sigmoid(logit);
        }

        public bool IsReady(string printedName, IReadOnlyList<ReadyCandidate> candidates)
        {
            // A null or empty candidate list is never ready, whatever the model says, and the
            // model is not evaluated.
            return candidates != null && candidates.Count > 0
                && Probability(printedName, candidates) >= Threshold;
        }

        /// <summary>Numerically stable sigmoid.</summary>
        private static double Sigmoid(double value)
        {
            // Each branch passes only a non-positive argument to Exp, so Exp cannot overflow. For
            // a large positive value, exp / (1 + exp) would be infinity over infinity, which is
            // NaN.
            if (value >= 0)
            {
                return 1 / (1 + Math.Exp(-value));
            }

            var exp = Math.Exp(value);
            return exp / (1 + exp);
        }

        private static string Text(JToken token)
        {
            return token != null && token.Type == JTokenType.String ? (string)token : null;
        }

        /// <summary>Text of any signable value, with no locale or type ambiguity.</summary>
        private static string FieldText(JToken token)
        {
            switch (token?.Type)
            {
                case JTokenType.String:
                    return (string)token;
                case JTokenType.Boolean:
                    return (bool)token ? "true" : "false";
                case JTokenType.Integer:
                    // An integer too large for long hashes as empty text, the same as a missing
                    // field.
                    return IsCount(token) ? ((long)token).ToString(CultureInfo.InvariantCulture) : "";
                default:
                    // JSON numbers, nulls and missing keys all hash as empty text. Numeric model
                    // fields are therefore signed only when written as strings.
                    return "";
            }
        }

        /// <summary>True for a whole number token - a float count must not pass.</summary>
        private static bool IsCount(JToken token)
        {
            // Json.NET keeps a JSON integer as long and a JSON float as double, so 3.0 is not a
            // count.
            return token is JValue value && value.Value is long;
        }

        /// <summary>Invariant decimal; rejects <c>NaN</c> and the infinity spellings.</summary>
        private static bool TryNumber(JToken token, out double value)
        {
            value = double.NaN;
            var text = Text(token);
            // NumberStyles.Float allows a sign, a decimal point and an exponent such as "1e6", but
            // no thousands separator. TryParse still accepts the NaN and infinity symbols, hence
            // the explicit checks.
            return text != null
                && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                && !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>A coefficient or the bias: finite and within ±<see cref="MaxCoefficient"/>, so no
        /// trained file - however large its weights - can throw inside the host while posting.</summary>
        private static bool TryCoefficient(JToken token, out double value)
        {
            return TryNumber(token, out value)
                && Math.Abs(value) <= MaxCoefficient;
        }
    }
}
