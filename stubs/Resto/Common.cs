// Stand-in for the host SDK's Resto.Common (company setup), Resto.Common.Licensing (licence, server fingerprints) and Resto.UI.Common (document editor).
using System;
using Resto.Data;
using Resto.Framework.Data;
using Resto.Stubs;

namespace Resto.Common
{
    /// <summary>The company the back office has open, read live from the back-office data.</summary>
    public sealed class CompanySetup
    {
        private CompanySetup()
        {
        }

        /// <summary>Null when no company is open.</summary>
        public static CorporationEntity NullableCorporation => BackOfficeData.Locked(state => state.Company);

        public static bool IsChain => BackOfficeData.Locked(state => state.Company?.IsChain ?? false);

        public static CompanySetup INSTANCE { get; } = new CompanySetup();

        /// <summary>The open company's own department, or null.</summary>
        public DepartmentEntity Department => BackOfficeData.Locked(state =>
            state.Company == null ? null : state.FindEntity<DepartmentEntity>(state.Company.DepartmentId));
    }

    public class CorporationEntity
    {
        internal CorporationEntity(Guid id, string name, string crmId, bool isChain, Guid departmentId)
        {
            Id = id;
            NameLocal = name;
            CrmId = crmId;
            IsChain = isChain;
            DepartmentId = departmentId;
        }

        public Guid Id { get; }
        public string NameLocal { get; }
        public string CrmId { get; }
        internal bool IsChain { get; }
        internal Guid DepartmentId { get; }

        public override string ToString() => NameLocal;
    }
}

namespace Resto.Common.Licensing
{
    public static class LicenseServiceInstance
    {
        public static ILicenseService Instance { get; } = new LicenseService();
    }

    public interface ILicenseService
    {
        LicenseInfo GetLicense();
    }

    internal sealed class LicenseService : ILicenseService
    {
        public LicenseInfo GetLicense() => BackOfficeData.Locked(state => state.License);
    }

    /// <summary>The back office's own installed licence: whose installation it is, nothing more.</summary>
    public class LicenseInfo
    {
        internal LicenseInfo(long? crmOrganizationId, string companyName)
        {
            CrmOrganizationId = crmOrganizationId;
            CompanyName = companyName;
        }

        public long? CrmOrganizationId { get; }
        public string CompanyName { get; }
    }

    public sealed class ServerFingerPrintsContainer
    {
        public static ServerFingerPrintsContainer Instance { get; } = new ServerFingerPrintsContainer();

        private ServerFingerPrintsContainer()
        {
        }

        public ServerFingerPrintsInfo ServerFingerPrintsInfo =>
            BackOfficeData.Locked(state => new ServerFingerPrintsInfo(state.ServerCrmId));
    }

    public class ServerFingerPrintsInfo
    {
        internal ServerFingerPrintsInfo(string crmId)
        {
            CrmId = crmId;
        }

        public string CrmId { get; }
    }
}

namespace Resto.UI.Common
{
    /// <summary>The host's document editor: opening a document is recorded in <see cref="BackOfficeData.OpenedInvoiceIds"/>.</summary>
    public sealed class StoreCommonInstance
    {
        public static StoreCommonInstance INSTANCE { get; } = new StoreCommonInstance();

        private StoreCommonInstance()
        {
        }

        public void OpenIncomingInvoice(Guid documentId)
        {
            BackOfficeData.Locked(state =>
            {
                if (!state.Documents.ContainsKey(documentId))
                    throw new RestoServiceException("Incoming invoice " + documentId + " does not exist.");
                state.OpenedInvoiceIds.Add(documentId);
                return documentId;
            });
        }
    }
}
