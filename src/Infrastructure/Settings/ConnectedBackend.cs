namespace InvoiceAI.Infrastructure.Settings
{
    // The connection a send to the backend has to go through, or null when there is
    // none usable. Everything that calls the backend - importing, reconciling,
    // reports, problem reports - answers to the same rule: a session that holds the
    // stored credential over a mismatched or unread company id stays disconnected,
    // so a stored identity is never paired with some other setting's key.
    internal static class ConnectedBackend
    {
        public static InvoiceSettings SettingsFor(string company)
        {
            var settings = InvoiceSettings.Load(company);
            // A missing id or key means there was never a connection, so the company checks below
            // are not needed.
            if (string.IsNullOrWhiteSpace(settings.OrganizationId)
                || string.IsNullOrWhiteSpace(settings.OrganizationApiKey))
            {
                return null;
            }

            // Load(company) has already switched to that company's cached entry, or cleared the
            // credentials, so these checks see the state after the switch.
            return settings.RequiresCompanySelection(company)
                   || settings.NeedsCompanyReactivation()
                   || settings.HasCompanyMismatch(company)
                ? null
                : settings;
        }
    }
}
