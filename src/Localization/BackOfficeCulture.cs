/*
 * Applies the localizer's culture to the current thread, and as the default for threads created
 * later, for both formatting and UI text; a null culture changes nothing.
 */
using System.Globalization;
using System.Threading;
using Resto.Framework.Localization;

namespace InvoiceAI.Localization
{
    public static class BackOfficeCulture
    {
        public static void Apply()
        {
            var culture = Localizer.Culture;
            if (culture == null)
                return;

            Thread.CurrentThread.CurrentUICulture = culture;
            Thread.CurrentThread.CurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            CultureInfo.DefaultThreadCurrentCulture = culture;
        }
    }
}
