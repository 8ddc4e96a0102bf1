// Stand-in for the host SDK's Resto.Framework.Localization: the back office's UI culture.
using System.Globalization;

namespace Resto.Framework.Localization
{
    public static class Localizer
    {
        /// <summary>The back office's UI culture, or null when it sets none; the host sets it at start.</summary>
        public static CultureInfo Culture { get; set; }
    }
}
