using System.Globalization;
using System.Resources;

namespace InvoiceAI.Localization
{
    /// <summary>
    /// Kod icindeki kullaniciya gorunen metinler icin tek merkez.
    /// Anahtar kaynaklarda bulunamazsa, hic olmazsa gozlenebilsin diye ceviri yerine kendisi yazilir.
    /// </summary>
    public static class Strings
    {
        public static string Get(string key)
        {
            return Get(key, CultureInfo.CurrentUICulture);
        }

        public static string Get(string key, CultureInfo culture)
        {
            // A missing key returns the key itself, so untranslated texts show up on screen
            // instead of as blanks.
            return Manager.GetString(key, culture) ?? key;
        }

        public static string Format(string key, params object[] args)
        {
            return Format(CultureInfo.CurrentUICulture, key, args);
        }

        public static string Format(CultureInfo culture, string key, params object[] args)
        {
            // The same culture is used both to pick the text and to format the arguments, so
            // numbers such as the similarity score follow that language.
            return string.Format(culture, Get(key, culture), args);
        }
        private static readonly ResourceManager Manager =
            new ResourceManager("InvoiceAI.Localization.Strings", typeof(Strings).Assembly);
    }
}
