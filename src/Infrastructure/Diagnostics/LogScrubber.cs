/*
 * Masks sensitive text by running a fixed, ordered list of regular-expression replacements over
 * it. The rules cover prefixed tokens, bearer and basic credentials, keyword=value secrets, email
 * addresses, the folder name under C:\Users, and long hex runs. Each rule works on the previous
 * rule's output, so a value already masked by an earlier rule is not matched again by a later one.
 */
using System;
using System.Text.RegularExpressions;

namespace InvoiceAI.Infrastructure.Diagnostics
{
    public static class LogScrubber
    {
        /// <summary>
        /// ECMAScript mode gives \b, \s and the classes their ASCII-only meaning.
        /// </summary>
        private const RegexOptions Ascii = RegexOptions.ECMAScript;
        private const RegexOptions AsciiIgnoreCase = RegexOptions.IgnoreCase | RegexOptions.ECMAScript;

        private static readonly Rule[] Rules =
        {
            new Rule(new Regex(@"\biv(?:org|ac|pt)_[0-9A-Za-z]{8,}", Ascii), "[token]"),
            new Rule(new Regex(@"\b(bearer|basic)\s+[A-Za-z0-9._~+/=-]{8,}", AsciiIgnoreCase), "${1} [secret]"),
            new Rule(new Regex(@"\b(password|passwd|pwd|secret|token|api[_-]?key|authorization|access[_-]?token|activation[_-]?code)\b([""']?\s*[:=]\s*[""']?)[^\s""',;&]+", AsciiIgnoreCase), "${1}${2}[secret]"),
            new Rule(new Regex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}", Ascii), "[email]"),
            new Rule(new Regex(@"([A-Z]:\\Users\\)[^\\\s""']+", AsciiIgnoreCase), "${1}<user>"),
            new Rule(new Regex(@"\b[0-9a-fA-F]{32,}\b", Ascii), "[hex]")
        };

        public static string Scrub(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                // A null input becomes an empty string, and an empty input is returned as it is.
                return text ?? "";
            }

            foreach (var rule in Rules)
            {
                text = rule.Pattern.Replace(text, rule.Replacement);
            }

            return text;
        }

        private sealed class Rule
        {
            public Rule(Regex pattern, string replacement)
            {
                Pattern = pattern;
                Replacement = replacement;
            }

            public Regex Pattern { get; }

            public string Replacement { get; }
        }
    }
}
