using System;
using System.Collections.Generic;
using System.Linq;

namespace InvoiceAI.Application.Surveys
{
    /// <summary>What a question asks of the operator, and so what its answer is made of.</summary>
    public enum SurveyQuestionKind
    {
        /// <summary>A score from 0 to 10.</summary>
        Nps,

        /// <summary>A score from 1 to 5.</summary>
        Csat,

        /// <summary>One or more of the question's choices, given as their indices.</summary>
        Choice,

        /// <summary>Free text, kept as typed.</summary>
        Text,
    }

    /// <summary>
    /// One question of a survey. The agent shows what the server sent and sends
    /// back what was typed — it holds no text of its own, so a survey can be
    /// reworded without a release of this program.
    /// </summary>
    public sealed class SurveyQuestion
    {
        public SurveyQuestion(string id, SurveyQuestionKind kind, string prompt, bool required, IReadOnlyList<string> choices, bool multiple, bool allowComment = false, bool allowContact = false)
        {
            Id = id;
            Kind = kind;
            Prompt = prompt;
            Required = required;
            // Null choices become an empty list, so SetChoice refuses every index on such a
            // question.
            Choices = choices ?? new string[0];
            Multiple = multiple;
            AllowComment = allowComment;
            AllowContact = allowContact;
        }

        /// <summary>An answer carries it to say which question it answers.</summary>
        public string Id { get; }

        public SurveyQuestionKind Kind { get; }
        public string Prompt { get; }
        public bool Required { get; }

        /// <summary>The choices offered, in the order given; the index sent back refers
        /// to this list and to nothing else.</summary>
        public IReadOnlyList<string> Choices { get; }

        public bool Multiple { get; }

        /// <summary>Whether the operator may write why. Only a rating question
        /// takes one; an answer given without it is still whole.</summary>
        public bool AllowComment { get; }

        /// <summary>Whether the operator may ask to be contacted. Rating questions only.</summary>
        public bool AllowContact { get; }

        /// <summary>True for the two kinds answered with a score.</summary>
        public bool IsRating => Kind == SurveyQuestionKind.Nps || Kind == SurveyQuestionKind.Csat;
    }

    /// <summary>
    /// A survey as the server sent it: what is asked, and under what budget.
    /// </summary>
    public sealed class SurveyDefinition
    {
        public SurveyDefinition(string id, string title, string intro, int? maxShows, IReadOnlyList<SurveyQuestion> questions)
        {
            Id = id;
            Title = title;
            // A missing intro becomes an empty string, while Title is kept as given and may be
            // null.
            Intro = intro ?? "";
            // Null means no cap. The coordinator compares it with the showings recorded, so a
            // value of 0 means the survey is never shown.
            MaxShows = maxShows;
            Questions = questions;
        }

        public string Id { get; }

        public string Title { get; }
        public string Intro { get; }

        /// <summary>How many times it may be put up before it stops; null when
        /// the server states no cap.</summary>
        public int? MaxShows { get; }

        public IReadOnlyList<SurveyQuestion> Questions { get; }
    }

    /// <summary>
    /// One question's answer as it goes back to the server, with the
    /// <see cref="QuestionId"/> it answers.
    /// </summary>
    public sealed class SurveyAnswer
    {
        public SurveyAnswer(string questionId, int? score, IReadOnlyList<int> choices, string text, bool contact = false)
        {
            QuestionId = questionId;
            Score = score;
            // These defaults mean an answer never carries null choices or null text, whatever its
            // kind.
            Choices = choices ?? new int[0];
            Text = text ?? "";
            Contact = contact;
        }

        public string QuestionId { get; }

        /// <summary>The score of an Nps/Csat question.</summary>
        public int? Score { get; }

        /// <summary>The chosen indices of a Choice question, in ascending order.</summary>
        public IReadOnlyList<int> Choices { get; }

        /// <summary>The typed answer of a Text question, or a rating's comment,
        /// clipped to <see cref="SurveyDraft.MaxTextLength"/>.</summary>
        public string Text { get; }

        /// <summary>Whether the operator asked to be contacted; only a Nps/Csat
        /// answer carries it.</summary>
        public bool Contact { get; }
    }

    /// <summary>
    /// What the operator has entered so far. Rules — a score or a choice stays
    /// inside its question's range, a text is clipped to its cap — live here.
    /// </summary>
    public sealed class SurveyDraft
    {
        /// <summary>
        /// The cap counts string characters, as Clip uses Substring.
        /// </summary>
        public const int MaxTextLength = 2000;
        public const int NpsMin = 0;
        public const int NpsMax = 10;
        public const int CsatMin = 1;
        public const int CsatMax = 5;

        readonly SurveyDefinition _survey;
        readonly Dictionary<string, int> _scores = new Dictionary<string, int>();
        /// <summary>
        /// A sorted set keeps the indices ascending, which the order promised by ToAnswers depends
        /// on.
        /// </summary>
        readonly Dictionary<string, SortedSet<int>> _choices = new Dictionary<string, SortedSet<int>>();
        readonly Dictionary<string, string> _texts = new Dictionary<string, string>();
        readonly Dictionary<string, string> _comments = new Dictionary<string, string>();
        readonly HashSet<string> _contacts = new HashSet<string>();

        public SurveyDraft(SurveyDefinition survey)
        {
            _survey = survey ?? throw new ArgumentNullException(nameof(survey));
        }

        /// <summary>
        /// Raised after every accepted change; input that is refused throws before it is raised.
        /// </summary>
        public event Action Changed;

        public void SetScore(string questionId, int score)
        {
            var question = Find(questionId);
            if (question.Kind != SurveyQuestionKind.Nps && question.Kind != SurveyQuestionKind.Csat)
                throw new InvalidOperationException("The question does not take a score.");
            var min = question.Kind == SurveyQuestionKind.Nps ? NpsMin : CsatMin;
            var max = question.Kind == SurveyQuestionKind.Nps ? NpsMax : CsatMax;
            // Both ends are allowed: Nps takes 0 to 10, Csat 1 to 5, so a Csat score of 0 throws.
            if (score < min || score > max)
                throw new ArgumentOutOfRangeException(nameof(score));
            _scores[questionId] = score;
            Changed?.Invoke();
        }

        public int? ScoreOf(string questionId)
        {
            return _scores.TryGetValue(questionId, out var score) ? (int?)score : null;
        }

        public void SetChoice(string questionId, int index, bool chosen)
        {
            var question = Find(questionId);
            if (question.Kind != SurveyQuestionKind.Choice)
                throw new InvalidOperationException("The question does not take options.");
            if (index < 0 || index >= question.Choices.Count)
                throw new ArgumentOutOfRangeException(nameof(index));
            // The set is made on first touch, even to unchoose an index. An empty set still counts
            // as unanswered.
            if (!_choices.TryGetValue(questionId, out var picked))
                _choices[questionId] = picked = new SortedSet<int>();
            if (!chosen)
                picked.Remove(index);
            else
            {
                // On a single-choice question, choosing 1 and then 3 leaves [3]; with Multiple it
                // leaves [1, 3].
                if (!question.Multiple) picked.Clear();
                picked.Add(index);
            }
            Changed?.Invoke();
        }

        public IReadOnlyList<int> ChoicesOf(string questionId)
        {
            // A copy is returned, so a caller cannot change the draft through it.
            return _choices.TryGetValue(questionId, out var picked) ? picked.ToList() : new List<int>();
        }

        public void SetText(string questionId, string text)
        {
            if (Find(questionId).Kind != SurveyQuestionKind.Text)
                throw new InvalidOperationException("The question does not take text.");
            // Text is clipped here but only trimmed in ToAnswers, so what is typed is kept as it
            // is until then.
            _texts[questionId] = Clip(text);
            Changed?.Invoke();
        }

        public string TextOf(string questionId)
        {
            return _texts.TryGetValue(questionId, out var text) ? text : "";
        }

        public void SetComment(string questionId, string text)
        {
            var question = Find(questionId);
            if (!question.IsRating || !question.AllowComment)
                throw new InvalidOperationException("The question takes no comment.");
            _comments[questionId] = Clip(text);
            Changed?.Invoke();
        }

        public string CommentOf(string questionId)
        {
            return _comments.TryGetValue(questionId, out var text) ? text : "";
        }

        public void SetContact(string questionId, bool contact)
        {
            var question = Find(questionId);
            if (!question.IsRating || !question.AllowContact)
                throw new InvalidOperationException("The question takes no request to be contacted.");
            if (contact) _contacts.Add(questionId); else _contacts.Remove(questionId);
            Changed?.Invoke();
        }

        public bool ContactOf(string questionId)
        {
            return _contacts.Contains(questionId);
        }

        public bool IsAnswered(SurveyQuestion question)
        {
            switch (question.Kind)
            {
                case SurveyQuestionKind.Nps:
                case SurveyQuestionKind.Csat:
                    // A rating counts as answered only by its score; a comment or contact request
                    // alone does not.
                    return _scores.ContainsKey(question.Id);
                case SurveyQuestionKind.Choice:
                    return _choices.TryGetValue(question.Id, out var picked) && picked.Count > 0;
                default:
                    // Text that is only whitespace counts as unanswered.
                    return !string.IsNullOrWhiteSpace(TextOf(question.Id));
            }
        }

        /// <summary>
        /// This is worked out again on every read, so it always follows the latest change.
        /// </summary>
        public IReadOnlyList<SurveyQuestion> MissingRequired => _survey.Questions.Where(question => question.Required && !IsAnswered(question)).ToList();

        /// <summary>True once no required question is left and there is at least one answer.</summary>
        public bool IsComplete => MissingRequired.Count == 0 && _survey.Questions.Any(IsAnswered);

        /// <summary>The answered questions in their own order. Choice indices
        /// come back ascending.</summary>
        public IReadOnlyList<SurveyAnswer> ToAnswers()
        {
            var answers = new List<SurveyAnswer>();
            foreach (var question in _survey.Questions)
            {
                if (!IsAnswered(question)) continue;
                switch (question.Kind)
                {
                    case SurveyQuestionKind.Nps:
                    case SurveyQuestionKind.Csat:
                        // A rating answer always carries its trimmed comment and contact flag,
                        // even when they are empty or false.
                        answers.Add(new SurveyAnswer(question.Id, _scores[question.Id], null, CommentOf(question.Id).Trim(), ContactOf(question.Id)));
                        break;

                    case SurveyQuestionKind.Choice:
                        answers.Add(new SurveyAnswer(question.Id, null, ChoicesOf(question.Id), null));
                        break;

                    default:
                        // The text is trimmed after clipping, so the sent text can be shorter than
                        // the cap.
                        answers.Add(new SurveyAnswer(question.Id, null, null, TextOf(question.Id).Trim()));
                        break;
                }
            }
            return answers;
        }

        SurveyQuestion Find(string questionId)
        {
            // With duplicate ids the first question wins; an unknown id throws.
            return _survey.Questions.FirstOrDefault(candidate => candidate.Id == questionId)
                ?? throw new ArgumentException("The survey has no such question.", nameof(questionId));
        }

        static string Clip(string text)
        {
            // Null becomes an empty string, so setting null clears the text.
            text = text ?? "";
            return text.Substring(0, Math.Min(text.Length, MaxTextLength));
        }
    }
}
