using InvoiceAI.Localization;

namespace InvoiceAI.Infrastructure.Syrve
{
    /// <summary>
    /// The one sentence that names the organisation a plugin instance acts for, so every window says it
    /// in the same words.
    /// </summary>
    internal static class SyrveVenueSummary
    {
        public static string Describe(SyrveIdentity identity)
        {
            // Nothing known about the organisation.
            if (identity == null || (!identity.HasCrmId && identity.DisplayName.Length == 0))
            {
                return Strings.Get("Settings_SyrveVenueUnknown");
            }
            // Only a display name is known, so it is shown without ids.
            if (!identity.HasCrmId)
            {
                return Strings.Format("Settings_SyrveVenueNoCrm", identity.DisplayName);
            }

            // The ids are always shown; the display name is added when there is one.
            var crm = string.Join(", ", identity.CrmIds);
            var venue = identity.DisplayName.Length > 0
                ? Strings.Format("Activation_VenueNamed", identity.DisplayName, crm)
                : Strings.Format("Activation_VenueById", crm);
            // The venue phrase is then wrapped in the settings sentence.
            return Strings.Format("Settings_SyrveVenue", venue);
        }
    }
}
