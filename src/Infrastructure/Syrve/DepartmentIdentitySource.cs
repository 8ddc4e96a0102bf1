using System.Linq;
using Resto.Common;
using Resto.Common.Licensing;
using Resto.Data;
using Resto.Framework.Data;

namespace InvoiceAI.Infrastructure.Syrve
{
    // CRM id and company name from the installed license.
    internal sealed class LicenseIdentitySource : ISyrveIdentitySource
    {
        public void Contribute(SyrveIdentityBuilder builder)
        {
            // With no license service or license, nothing is added and the other sources still
            // contribute.
            var license = LicenseServiceInstance.Instance?.GetLicense();
            if (license is null)
                return;

            // A null organization id reaches AddCrmId as null, so the builder sees an absent id,
            // not the text "null".
            builder.AddCrmId(license.CrmOrganizationId?.ToString(), CrmIdSource.License);
            builder.SetLicenseCompany(license.CompanyName);
        }
    }

    // CRM id from the server fingerprints, when they are present.
    internal sealed class ServerFingerprintIdentitySource : ISyrveIdentitySource
    {
        public void Contribute(SyrveIdentityBuilder builder)
        {
            builder.AddCrmId(
                ServerFingerPrintsContainer.Instance?.ServerFingerPrintsInfo?.CrmId,
                CrmIdSource.ServerFingerprint);
        }
    }

    // CRM id, id and local name of the current corporation.
    internal sealed class CorporationIdentitySource : ISyrveIdentitySource
    {
        public void Contribute(SyrveIdentityBuilder builder)
        {
            var corporation = CompanySetup.NullableCorporation;
            if (corporation is null)
                return;

            builder.AddCrmId(corporation.CrmId, CrmIdSource.Corporation);
            builder.SetCompany(corporation.Id.ToString(), corporation.NameLocal);
        }
    }

    // CRM ids of every department that is not deleted.
    internal sealed class DepartmentIdentitySource : ISyrveIdentitySource
    {
        public void Contribute(SyrveIdentityBuilder builder)
        {
            // ToList takes a snapshot first, so the builder is fed from a fixed list of
            // departments.
            foreach (var department in EntityManager.INSTANCE.GetAllNotDeleted<DepartmentEntity>().ToList())
                builder.AddCrmId(department.CrmId, CrmIdSource.Department);
        }
    }

    // Reads the Syrve identity from the BackOffice assemblies of the Manager process
    // that loads this adapter.
    internal static class SdkSyrveIdentityReader
    {
        /// <summary>
        /// Each source adds its CRM id tagged with where it came from, so the builder can tell the
        /// sources apart.
        /// </summary>
        public static ISyrveIdentityReader Create() =>
            new SyrveIdentityReader(new ISyrveIdentitySource[]
            {
                new LicenseIdentitySource(),
                new ServerFingerprintIdentitySource(),
                new CorporationIdentitySource(),
                new DepartmentIdentitySource()
            });
    }
}
