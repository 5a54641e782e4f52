// Stand-in for the marketplace's stored integration settings
// (NextWay.Entities.Marketplace.ExternalIntegration) and their repository queries, kept in the file
// store of FileStore.cs. A query returns the first row that matches every field given, or null.
using System.Collections.Generic;
using System.Linq;
using Fenlalio.CommonLibrary.Entities.Common;
using Stubs;

namespace NextWay.Entities.Marketplace.ExternalIntegration
{
    /// <summary>
    /// The module types, and HTTP for the synchronous integration.
    /// </summary>
    public enum IntegrationTypeEnum
    {
        TSYSTEMS,
        CONNECT,
        INCM,
        BASE,
        ARES,
        SIIF,
        PLACE,
        XVERGABE,
        JOUE,
        OPENDATA,
        HTTP
    }

    public class ExternalIntegrationSettings
    {
        public long Id { get; set; }

        public string CompanyCode { get; set; }

        public string Name { get; set; }

        public string OperationUniqueName { get; set; }

        public IntegrationTypeEnum Type { get; set; }

        public string EndpointURL { get; set; }

        public string CallbackEndpointURL { get; set; }

        public string IntegrationModulePath { get; set; }

        public string IntegrationModuleName { get; set; }

        public string InterfaceModelsPath { get; set; }

        public string InterfaceModelsName { get; set; }

        public string InterfaceIntegrationResultPath { get; set; }

        public string InterfaceIntegrationResultName { get; set; }

        public string IntegrationData { get; set; }

        public string CatalogName { get; set; }

        public int? CatalogVersion { get; set; }

        public int? FastRetryCounter { get; set; }

        public int? FastRetryDelay { get; set; }

        public int? SlowRetryCounter { get; set; }

        public int? SlowRetryDelay { get; set; }

        /// <summary>
        /// The OperationUniqueName of the setting, of the same catalog and type, that an item moves
        /// to once delivered.
        /// </summary>
        public string NextStateSetting { get; set; }

        public long? AuthenticationSettingsId { get; set; }

        public ExternalIntegrationAuthentication AuthenticationSettings { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public List<ExternalIntegrationSettingsOrdering> SettingsOrdering { get; set; } = new List<ExternalIntegrationSettingsOrdering>();
    }

    /// <summary>
    /// Credentials of an integration; both passwords are stored encrypted.
    /// </summary>
    public class ExternalIntegrationAuthentication
    {
        public long Id { get; set; }

        public long IntegrationID { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public string CertificatePath { get; set; }

        public string CertificatePassword { get; set; }
    }

    /// <summary>
    /// A validator of a setting, at its place in the order.
    /// </summary>
    public class ExternalIntegrationSettingsOrdering
    {
        public int Order { get; set; }

        public ExternalIntegrationSettingsValidator ExternalIntegrationSettingsValidator { get; set; }
    }

    public class ExternalIntegrationSettingsValidator
    {
        public BaseStateEnum ActivationState { get; set; }

        public string IntegrationModulePath { get; set; }

        public string IntegrationModuleName { get; set; }
    }

    public class ExternalIntegrationSettingsGetByRequestUniqueIdentifierAndIntegrationQueryParameters
    {
        public IntegrationTypeEnum IntegrationType { get; set; }

        public string OperationUniqueName { get; set; }

        public string CatalogName { get; set; }

        public int CatalogVersion { get; set; }

        public string CompanyCode { get; set; }
    }

    public class ExternalIntegrationSettingsGetByCatalogAndIntegrationQueryParameters
    {
        public string CatalogName { get; set; }

        public string CatalogVersion { get; set; }

        public IntegrationTypeEnum IntegrationType { get; set; }

        public string OperationUniqueName { get; set; }
    }

    public class ExternalIntegrationSettingsGetByTypeAndCompanyCodeQueryParameters
    {
        public string Name { get; set; }

        public IntegrationTypeEnum IntegrationType { get; set; }

        public string OperationUniqueName { get; set; }

        public string CompanyCode { get; set; }
    }

    public static class ExternalIntegrationSettingsGenerated
    {
        public static class Repository
        {
            public static ExternalIntegrationSettings GetById(long id)
            {
                return FileStore.Load<ExternalIntegrationSettings>(id);
            }

            public static ExternalIntegrationSettings ExternalIntegrationSettingsGetByRequestUniqueIdentifierAndIntegration(ExternalIntegrationSettingsGetByRequestUniqueIdentifierAndIntegrationQueryParameters parameters)
            {
                return FileStore.All<ExternalIntegrationSettings>().FirstOrDefault(s => s.Type == parameters.IntegrationType && s.OperationUniqueName == parameters.OperationUniqueName && s.CatalogName == parameters.CatalogName && s.CatalogVersion == parameters.CatalogVersion && s.CompanyCode == parameters.CompanyCode);
            }

            public static ExternalIntegrationSettings ExternalIntegrationSettingsGetByCatalogAndIntegration(ExternalIntegrationSettingsGetByCatalogAndIntegrationQueryParameters parameters)
            {
                return FileStore.All<ExternalIntegrationSettings>().FirstOrDefault(s => s.CatalogName == parameters.CatalogName && s.CatalogVersion.ToString() == parameters.CatalogVersion && s.Type == parameters.IntegrationType && s.OperationUniqueName == parameters.OperationUniqueName);
            }

            public static ExternalIntegrationSettings ExternalIntegrationSettingsGetByTypeAndCompanyCode(ExternalIntegrationSettingsGetByTypeAndCompanyCodeQueryParameters parameters)
            {
                return FileStore.All<ExternalIntegrationSettings>().FirstOrDefault(s => s.Name == parameters.Name && s.Type == parameters.IntegrationType && s.OperationUniqueName == parameters.OperationUniqueName && s.CompanyCode == parameters.CompanyCode);
            }
        }
    }
}
