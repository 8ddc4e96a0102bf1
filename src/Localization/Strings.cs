/*
 * Looks up localized strings in the embedded resources, falling back to the key itself when no
 * translation exists, and formats them with the matching culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Resources;

namespace InvoiceAI.Localization
{
    public static class Strings
    {
        private static readonly ResourceManager Manager = new ResourceManager("InvoiceAI.Localization.Strings", typeof(Strings).Assembly);
        private static readonly CultureInfo[] SupportedCultures =
        {
            CultureInfo.InvariantCulture,
            new CultureInfo("ru"),
            new CultureInfo("en")
        };
        private const string MenuArrow = "▾";

        public static string Get(string key)
        {
            return Get(key, CultureInfo.CurrentUICulture);
        }

        public static string Caption(string key)
        {
            // Removes every menu arrow character, not just a trailing one, then trims the
            // surrounding spaces.
            return Get(key).Replace(MenuArrow, "").Trim();
        }

        public static IReadOnlyList<string> InEveryLanguage(string key)
        {
            var wording = new List<string>();
            foreach (var culture in SupportedCultures)
            {
                var translated = Get(key, culture);
                // Duplicates are dropped by exact string equality, so if the invariant and English
                // texts match, the result has two entries, not three.
                if (!wording.Contains(translated))
                    wording.Add(translated);
            }
            return wording;
        }

        public static string Get(string key, CultureInfo culture)
        {
            return Manager.GetString(key, culture) ?? key;
        }

        public static string Format(string key, params object[] args)
        {
            return Format(CultureInfo.CurrentUICulture, key, args);
        }

        public static string Format(CultureInfo culture, string key, params object[] args)
        {
            // The culture picks both the translation and the number and date formatting of the
            // arguments.
            return string.Format(culture, Get(key, culture), args);
        }
    }
}
