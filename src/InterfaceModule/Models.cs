/*
 * Plug-ins receive these module-side copies of the stored item, settings and credentials through
 * IModule, IModuleValidator and IIntegrationResultHandler. They have no behaviour, only get/set
 * properties named after the stored classes. Some fields are narrower than in the stored classes:
 * nullable counters become int, and State and Type use this assembly's smaller enums.
 */
using System;

namespace ExternalIntegration.InterfaceModule
{
    /// <summary>
    /// An outgoing item as modules and result handlers receive it.
    /// </summary>
    public class PlatformExternalItem
    {
        public long Id { get; set; }

        public string CompanyCode { get; set; }

        public string IntegrationName { get; set; }

        public string InternalData { get; set; }

        public string ContextData { get; set; }

        public string InternalIdentifier { get; set; }

        public string OperationUniqueName { get; set; }

        public string UserCode { get; set; }

        public string To { get; set; }

        public string From { get; set; }

        public string Message { get; set; }

        public string Response { get; set; }

        public DateTime? ResponseDate { get; set; }

        /// <summary>
        /// This is a plain int, while the stored item's RetryCounter is int?, so a stored null
        /// can't be told from zero here.
        /// </summary>
        public int RetryCounter { get; set; }

        public DateTime? RetryDate { get; set; }

        public DateTime? SentDate { get; set; }

        /// <summary>
        /// Enqueued through Stopped are the first six members of the stored enum, in the same
        /// order, so their numbers 0 to 5 agree; the stored states from Created onward have no
        /// member here.
        /// </summary>
        public IntegrationStateEnum State { get; set; }

        public string ErrorMessage { get; set; }

        /// <summary>
        /// The sample FolderDeliveryModule returns the file name it wrote under a Data key with
        /// this same name, and FolderResultHandler writes this value after Id and State.
        /// </summary>
        public string ExternalIdentifier { get; set; }

        public string PPI { get; set; }

        public DateTime? IntegrationRequestDate { get; set; }
    }

    /// <summary>
    /// The integration settings that a module, validator or result handler works with.
    /// </summary>
    public class ExternalIntegrationSettings
    {
        public long Id { get; set; }

        public string CompanyCode { get; set; }

        public string Name { get; set; }

        public string OperationUniqueName { get; set; }

        /// <summary>
        /// This enum holds only the first ten stored types; the stored HTTP type, number 10, has no
        /// member here.
        /// </summary>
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

        public int CatalogVersion { get; set; }

        /// <summary>
        /// This counter and the three below are plain ints, though the stored ones are int?, so an
        /// unset value reads as 0.
        /// </summary>
        public int FastRetryCounter { get; set; }

        public int FastRetryDelay { get; set; }

        public int SlowRetryCounter { get; set; }

        public int SlowRetryDelay { get; set; }

        public ExternalIntegrationAuthentication AuthenticationSettings { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }
    }

    /// <summary>
    /// The credentials of an integration, with the passwords in plain text.
    /// </summary>
    public class ExternalIntegrationAuthentication
    {
        public long Id { get; set; }

        public long IntegrationID { get; set; }

        public string UserName { get; set; }

        public string PasswordDecrypted { get; set; }

        public string CertificatePath { get; set; }

        public string CertificatePasswordDecrypted { get; set; }
    }
}
