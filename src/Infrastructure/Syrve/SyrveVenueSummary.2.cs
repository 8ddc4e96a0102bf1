using InvoiceAI.Localization;

namespace InvoiceAI.Infrastructure.Syrve
{
    /// <summary>
    /// One line describing the venue this terminal serves in Syrve: the name
    /// the accountant recognises and the CRM ids, when they are known.
    /// </summary>
    internal static class SyrveVenueSummary
    {
        public static string Describe(SyrveIdentity? identity)
        {
            // With no CRM id and an empty name there is nothing to show the accountant, so the
            // generic unknown text is used.
            if (identity == null || (!identity.HasCrmId && identity.DisplayName.Length == 0))
            {
                return Strings.Get("Settings_SyrveVenueUnknown");
            }

            if (!identity.HasCrmId)
            {
                return Strings.Format("Settings_SyrveVenueNoCrm", identity.DisplayName);
            }

            // Several CRM ids are joined as "a, b" inside one notice.
            var ids = string.Join(", ", identity.CrmIds);
            var code = identity.DisplayName.Length > 0
                ? Strings.Format("Activation_VenueNamed", identity.DisplayName, ids)
                : Strings.Format("Activation_VenueById", ids);
            return Strings.Format("Settings_SyrveVenue", code);
        }
    }
}
