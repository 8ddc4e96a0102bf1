using System.Globalization;
using System.Threading;

namespace InvoiceAI.Localization
{
    /// <summary>
    /// Resto BackOffice diline uymak icin <c>Localizer.Culture</c>'u mevcut thread'in ve
    /// varsayilan thread'lerin <c>CurrentUICulture</c>/<c>CurrentCulture</c> degerlerine yazar.
    /// Kultur bilinmiyorsa hicbir sey degismez.
    /// </summary>
    public static class BackOfficeCulture
    {
        public static void Apply()
        {
            CultureInfo language = Resto.Framework.Localization.Localizer.Culture;
            // Leaves all cultures as they are when the back office has none.
            if (language == null) return;
            Thread.CurrentThread.CurrentUICulture = language;
            Thread.CurrentThread.CurrentCulture = language;
            // The default thread cultures reach threads created afterwards; threads already
            // running keep their own.
            CultureInfo.DefaultThreadCurrentUICulture = language;
            CultureInfo.DefaultThreadCurrentCulture = language;
        }
    }
}
