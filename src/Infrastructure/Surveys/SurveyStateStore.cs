/*
 * Keeps per-survey display counts, answered and snooze flags, and unsent answers in one map that
 * is loaded lazily from a DPAPI-protected JSON file and rewritten in full after every change.
 * Every public method takes the same lock. Each write goes through Record, which stamps the entry
 * with a rising Touched number and trims the map to the cap, and then Save encrypts the map and
 * swaps the file into place. Reads never change Touched, so only writes decide which entries
 * survive trimming. Pending and ClearPending let a caller resend stored answers and drop them once
 * delivered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using InvoiceAI.Application.Diagnostics;
using InvoiceAI.Application.Surveys;
using InvoiceAI.Infrastructure.Storage;
using Newtonsoft.Json;

namespace InvoiceAI.Infrastructure.Surveys
{
    /// <summary>
    /// What is already known about each survey, and the answer waiting to be sent.
    ///
    /// Entries are held together in one protected file, and the whole map is capped at
    /// <see cref="MaxSurveysKept"/>: the least recently written entries are dropped first.
    /// </summary>
    public sealed class SurveyStateStore : ISurveyState
    {
        public const int MaxSurveysKept = 100;

        /// <summary>
        /// Extra entropy passed to both Protect and Unprotect; a different value makes existing
        /// files unreadable, and Parse then starts empty.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("InvoiceAI.SurveyState.v1");
        private const string FileName = "survey-state.dat";

        /// <summary>
        /// Guards _surveys and _synced; every public member holds it for its whole body, including
        /// the file write.
        /// </summary>
        private readonly object _gate = new object();
        private readonly string _path;

        /// <summary>
        /// _synced is true once the map reflects the file or has been written to it; until then
        /// Surveys() goes back to the disk.
        /// </summary>
        private Dictionary<string, SurveyRecord> _surveys;
        private bool _synced;

        internal static string ResolvePath() => PluginStoragePath.Resolve(FileName);

        internal SurveyStateStore(string path)
        {
            _path = path ?? throw new ArgumentNullException(nameof(path));
        }

        public int ShownCount(string surveyId)
        {
            lock (_gate)
            {
                // An unknown survey counts as never shown; reading neither creates an entry nor
                // changes its Touched order.
                return Surveys().TryGetValue(surveyId, out var record) ? record.Shown : 0;
            }
        }

        public bool IsAnswered(string surveyId)
        {
            lock (_gate)
            {
                return Surveys().TryGetValue(surveyId, out var record) && record.Answered;
            }
        }

        public bool IsSnoozed(string surveyId, DateTime nowUtc)
        {
            lock (_gate)
            {
                // The snooze ends exactly at untilUtc: when nowUtc equals it, the survey is no
                // longer snoozed.
                return Surveys().TryGetValue(surveyId, out var record)
                       && record.SnoozedUntil.HasValue && nowUtc < record.SnoozedUntil.Value;
            }
        }

        public void Snooze(string surveyId, DateTime untilUtc)
        {
            lock (_gate)
            {
                // Record creates the entry if needed, stamps it as latest and may trim another
                // before Save writes the whole map; RecordShown, MarkAnswered and SavePending
                // follow the same order.
                Record(surveyId).SnoozedUntil = untilUtc;
                Save();
            }
        }

        public void RecordShown(string surveyId)
        {
            lock (_gate)
            {
                Record(surveyId).Shown++;
                Save();
            }
        }

        public void MarkAnswered(string surveyId)
        {
            lock (_gate)
            {
                Record(surveyId).Answered = true;
                Save();
            }
        }

        public void SavePending(string surveyId, IReadOnlyList<SurveyAnswer> answers)
        {
            lock (_gate)
            {
                // A later call replaces the earlier pending list; the Choices lists are copied, so
                // the stored answers do not share lists with the caller's answers.
                Record(surveyId).Pending = answers.Select(AnswerRecord.From).ToList();
                Save();
            }
        }

        public IReadOnlyList<PendingSurveyResponse> Pending()
        {
            lock (_gate)
            {
                // Only surveys with at least one stored answer are returned, each with fresh
                // SurveyAnswer objects rebuilt from the records.
                return Surveys()
                    .Where(pair => pair.Value.Pending != null && pair.Value.Pending.Count > 0)
                    .Select(pair => new PendingSurveyResponse(
                        pair.Key, pair.Value.Pending.Select(answer => answer.ToAnswer()).ToList()))
                    .ToList();
            }
        }

        public void ClearPending(string surveyId)
        {
            lock (_gate)
            {
                // This path does not go through Record, so clearing leaves the entry's Touched
                // order unchanged, and nothing to clear means no write at all.
                if (!Surveys().TryGetValue(surveyId, out var record) || record.Pending == null)
                {
                    return;
                }
                record.Pending = null;
                Save();
            }
        }

        /// <summary>
        /// Marks <paramref name="surveyId"/> as the most recently used entry and drops the least
        /// recently touched one when the map grows past the cap. Used for writes only.
        /// </summary>
        private SurveyRecord Record(string surveyId)
        {
            var surveys = Surveys();
            if (!surveys.TryGetValue(surveyId, out var record))
            {
                surveys[surveyId] = record = new SurveyRecord();
            }
            // A new entry starts at 0 and is already in the map, so Max never runs on an empty
            // set; with other entries at 3 and 7, the written one gets 8.
            record.Touched = surveys.Values.Max(known => known.Touched) + 1;
            // With the cap at 100, adding a 101st survey removes the one with the lowest Touched;
            // the entry just stamped holds the highest value, so it is never the one removed.
            while (surveys.Count > MaxSurveysKept)
            {
                surveys.Remove(surveys.OrderBy(pair => pair.Value.Touched).First().Key);
            }
            return record;
        }

        /// <summary>
        /// The first call reads the file; later calls reuse the map once _synced is set.
        /// </summary>
        private Dictionary<string, SurveyRecord> Surveys() => _synced ? _surveys : _surveys = Load();

        private Dictionary<string, SurveyRecord> Load()
        {
            // With no file yet, an empty map is returned without setting _synced, so each read
            // checks the disk again until the first Save.
            if (!File.Exists(_path))
            {
                return new Dictionary<string, SurveyRecord>(StringComparer.Ordinal);
            }
            var surveys = Parse(File.ReadAllBytes(_path));
            // This is set even when Parse fell back to an empty map, so a broken file is read once
            // and then replaced by the next Save.
            _synced = true;
            return surveys;
        }

        /// <summary>
        /// An undecryptable or malformed file starts empty and is overwritten at the next save.
        /// </summary>
        private static Dictionary<string, SurveyRecord> Parse(byte[] stored)
        {
            try
            {
                var json = Encoding.UTF8.GetString(
                    ProtectedData.Unprotect(stored, Entropy, DataProtectionScope.LocalMachine));
                // JSON null, or a Surveys value of null, also falls back to an empty map.
                return JsonConvert.DeserializeObject<StateFile>(json)?.Surveys
                       ?? new Dictionary<string, SurveyRecord>(StringComparer.Ordinal);
            }
            catch (Exception error) when (error is CryptographicException || error is JsonException)
            {
                // Only decryption and JSON errors are absorbed here; a failure while reading the
                // file itself comes from Load and reaches the caller.
                AppLog.Warn("Survey", "the saved state could not be read and starts empty", error);
                return new Dictionary<string, SurveyRecord>(StringComparer.Ordinal);
            }
        }

        private void Save()
        {
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            // _surveys is set here because every caller reached it through Surveys() first.
            var json = JsonConvert.SerializeObject(new StateFile { Surveys = _surveys });
            var stored = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), Entropy, DataProtectionScope.LocalMachine);

            // The new contents go to a uniquely named file beside the target and then replace it,
            // so a failed write leaves the previous file whole; File.Replace needs an existing
            // target, hence Move for the first save.
            var temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(temporary, stored);
                if (File.Exists(_path))
                {
                    File.Replace(temporary, _path, null);
                }
                else
                {
                    File.Move(temporary, _path);
                }
            }
            finally
            {
                // After a successful Replace or Move the temporary name no longer exists; it
                // remains only when a step threw, and is removed then.
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
            // If writing throws, _synced keeps its previous value; a map that was never saved is
            // then reloaded from disk on the next call, dropping the unsaved change.
            _synced = true;
        }

        private sealed class StateFile
        {
            public Dictionary<string, SurveyRecord> Surveys { get; set; }
                = new Dictionary<string, SurveyRecord>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Stored field by field in the file; Pending is null or empty when no answer is waiting to
        /// be sent.
        /// </summary>
        private sealed class SurveyRecord
        {
            /// <summary>Ordering for trimming; assigned when the entry is written, never shown.</summary>
            public long Touched { get; set; }

            public int Shown { get; set; }

            public bool Answered { get; set; }

            public DateTime? SnoozedUntil { get; set; }

            public List<AnswerRecord> Pending { get; set; }
        }

        /// <summary>
        /// Plain-property copy of a SurveyAnswer for serialization, turned back into an answer by
        /// ToAnswer.
        /// </summary>
        private sealed class AnswerRecord
        {
            public string QuestionId { get; set; }
            public int? Score { get; set; }
            public List<int> Choices { get; set; }
            public string Text { get; set; }
            public bool Contact { get; set; }

            public static AnswerRecord From(SurveyAnswer answer)
            {
                return new AnswerRecord
                {
                    QuestionId = answer.QuestionId,
                    Score = answer.Score,
                    Choices = answer.Choices.ToList(),
                    Text = answer.Text,
                    Contact = answer.Contact
                };
            }

            public SurveyAnswer ToAnswer()
            {
                return new SurveyAnswer(QuestionId, Score, Choices, Text, Contact);
            }
        }
    }
}
