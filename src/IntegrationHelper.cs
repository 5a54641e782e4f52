/*
 * Converts records from the common library and from the marketplace entity namespace into the
 * interface module's own types, which the integrator agent works with. Each converter creates a
 * new target object and copies fields one at a time. Enum values are translated name by name in
 * switch statements rather than by numeric cast. GetPlatformExternalItem uses GetIntegrationState,
 * and GetExternalIntegrationSettings uses GetIntegrationType and
 * GetExternalIntegrationAuthentication, which decrypts stored secrets through CryptoHelper. The
 * methods keep no state, so they can be called in any order.
 */
using ExternalIntegration.InterfaceModule;
using System;
using System.Security.Cryptography.X509Certificates;
using Fenlalio.CommonLibrary.Helpers;

namespace ExternalIntegration.IntegratorAgent
{
    /// <summary>
    /// Every member is static and the class has no fields, so callers use it without creating an
    /// instance.
    /// </summary>
    public class IntegrationHelper
    {

        /// <summary>
        /// The source item must not be null, because every field is read from it directly. Only
        /// State goes through a converter; the other fields are assigned as they are.
        /// </summary>
        public static PlatformExternalItem GetPlatformExternalItem(Fenlalio.CommonLibrary.Entities.Communications.PlatformExternalItem item)
        {
            // RetryCounter is the one field cast explicitly to int, so its source value must
            // convert to int. State is translated by GetIntegrationState, so an unlisted state
            // arrives as Enqueued.
            return new PlatformExternalItem()
            {
                Id = item.Id,
                CompanyCode = item.CompanyCode,
                IntegrationName = item.IntegrationName,
                InternalData = item.InternalData,
                ContextData = item.ContextData,
                InternalIdentifier = item.InternalIdentifier,
                OperationUniqueName = item.OperationUniqueName,
                UserCode = item.UserCode,
                To = item.To,
                From = item.From,
                Message = item.Message,
                Response = item.Response,
                ResponseDate = item.ResponseDate,
                RetryCounter = (int)item.RetryCounter,
                RetryDate = item.RetryDate,
                SentDate = item.SentDate,
                State = GetIntegrationState(item.State),
                ErrorMessage = item.ErrorMessage,
                ExternalIdentifier = item.ExternalIdentifier,
                PPI = item.PPI,
                IntegrationRequestDate = item.IntegrationRequestDate
            };
        }

        /// <summary>
        /// Builds interface-module settings from the marketplace settings entity. Plain fields are
        /// copied straight across. Each optional numeric field is copied only when it has a value;
        /// otherwise the target keeps whatever value the ExternalIntegrationSettings constructor
        /// gives it.
        /// </summary>
        public static ExternalIntegrationSettings GetExternalIntegrationSettings(NextWay.Entities.Marketplace.ExternalIntegration.ExternalIntegrationSettings settings)
        {
            ExternalIntegrationSettings integrationSettings = new ExternalIntegrationSettings();

            integrationSettings.CompanyCode = settings.CompanyCode;
            integrationSettings.EndpointURL = settings.EndpointURL;
            integrationSettings.CallbackEndpointURL = settings.CallbackEndpointURL;
            integrationSettings.IntegrationModulePath = settings.IntegrationModulePath;
            integrationSettings.IntegrationModuleName = settings.IntegrationModuleName;
            integrationSettings.InterfaceModelsPath = settings.InterfaceModelsPath;
            integrationSettings.InterfaceModelsName = settings.InterfaceModelsName;
            integrationSettings.InterfaceIntegrationResultPath = settings.InterfaceIntegrationResultPath;
            integrationSettings.InterfaceIntegrationResultName = settings.InterfaceIntegrationResultName;
            integrationSettings.Name = settings.Name;
            integrationSettings.OperationUniqueName = settings.OperationUniqueName;
            // The enum overload of GetIntegrationType is used here, so a type it does not list
            // becomes CONNECT.
            integrationSettings.Type = GetIntegrationType(settings.Type);
            integrationSettings.CatalogName = settings.CatalogName;
            integrationSettings.IntegrationData = settings.IntegrationData;

            // The cast to int comes only after a value is known to be present. A missing
            // CatalogVersion therefore leaves the target's default instead of failing the
            // conversion.
            if(settings.CatalogVersion != null)
            {
                integrationSettings.CatalogVersion = (int)settings.CatalogVersion;
            }

            // The fast and slow retry counters and delays follow the same pattern one by one. One
            // missing setting does not block the others. For example, FastRetryCounter = 3 with a
            // null FastRetryDelay copies 3 and leaves the target delay at its default.
            if (settings.FastRetryCounter != null)
            {
                integrationSettings.FastRetryCounter = (int)settings.FastRetryCounter;
            }

            if (settings.FastRetryDelay != null)
            {
                integrationSettings.FastRetryDelay = (int)settings.FastRetryDelay;
            }

            if (settings.SlowRetryCounter != null)
            {
                integrationSettings.SlowRetryCounter = (int)settings.SlowRetryCounter;
            }

            if (settings.SlowRetryDelay != null)
            {
                integrationSettings.SlowRetryDelay = (int)settings.SlowRetryDelay;
            }

            // The check is on AuthenticationSettingsId, not on the AuthenticationSettings object.
            // A caller that supplies an id must also supply the loaded AuthenticationSettings,
            // because the converter reads its members without a null check.
            if (settings.AuthenticationSettingsId != null)
            {
                integrationSettings.AuthenticationSettings = GetExternalIntegrationAuthentication(settings.AuthenticationSettings);
            }

            // UserName and Password are copied as stored, with no decryption. Only the
            // authentication object below receives decrypted secrets.
            integrationSettings.UserName = settings.UserName;
            integrationSettings.Password = settings.Password;

            return integrationSettings;
        }


        /// <summary>
        /// Maps an authentication record and decrypts its two secrets through
        /// CryptoHelper.DecryptFenlalioData. The id, integration id, user name and certificate path
        /// are copied unchanged. The result carries only decrypted values in PasswordDecrypted and
        /// CertificatePasswordDecrypted.
        /// </summary>
        public static ExternalIntegrationAuthentication GetExternalIntegrationAuthentication(NextWay.Entities.Marketplace.ExternalIntegration.ExternalIntegrationAuthentication settingsAuthentication)
        {

            ExternalIntegrationAuthentication authentication = new ExternalIntegrationAuthentication();

            authentication.Id = settingsAuthentication.Id;
            authentication.IntegrationID = settingsAuthentication.IntegrationID;
            authentication.UserName = settingsAuthentication.UserName;
            // Decryption runs only for a non-null, non-empty value, so the decryptor never
            // receives empty input. With no stored password, PasswordDecrypted keeps its default.
            if(settingsAuthentication.Password != null && settingsAuthentication.Password.Length > 0)
            {
                authentication.PasswordDecrypted = CryptoHelper.DecryptFenlalioData(settingsAuthentication.Password);
            }
            authentication.CertificatePath = settingsAuthentication.CertificatePath;
            // The certificate password gets the same null-or-empty guard, so a certificate can be
            // configured without a password.
            if (settingsAuthentication.CertificatePassword != null && settingsAuthentication.CertificatePassword.Length > 0)
            {
                authentication.CertificatePasswordDecrypted = CryptoHelper.DecryptFenlalioData(settingsAuthentication.CertificatePassword);
            }

            return authentication;

        }

        /// <summary>
        /// Translates the common-library state into the interface enum by matching names. Enqueued
        /// is the starting value, so any state the switch does not list, such as an undefined
        /// numeric value cast to the enum, comes back as Enqueued instead of throwing.
        /// </summary>
        public static IntegrationStateEnum GetIntegrationState(Fenlalio.CommonLibrary.Entities.Communications.IntegrationStateEnum integrationState)
        {
            IntegrationStateEnum returnValue = IntegrationStateEnum.Enqueued;

            switch (integrationState)
            {
                case Fenlalio.CommonLibrary.Entities.Communications.IntegrationStateEnum.Enqueued:
                    returnValue = IntegrationStateEnum.Enqueued;
                    break;
                case Fenlalio.CommonLibrary.Entities.Communications.IntegrationStateEnum.InProgress:
                    returnValue = IntegrationStateEnum.InProgress;
                    break;
                case Fenlalio.CommonLibrary.Entities.Communications.IntegrationStateEnum.Delivered:
                    returnValue = IntegrationStateEnum.Delivered;
                    break;
                case Fenlalio.CommonLibrary.Entities.Communications.IntegrationStateEnum.Canceled:
                    returnValue = IntegrationStateEnum.Canceled;
                    break;
                case Fenlalio.CommonLibrary.Entities.Communications.IntegrationStateEnum.Rejected:
                    returnValue = IntegrationStateEnum.Rejected;
                    break;
                case Fenlalio.CommonLibrary.Entities.Communications.IntegrationStateEnum.Stopped:
                    returnValue = IntegrationStateEnum.Stopped;
                    break;
                default:
                    break;
            }

            return returnValue;
        }


        /// <summary>
        /// Maps the marketplace integration type to the interface-module enum. CONNECT is the
        /// fallback for any value without a case. For example, OPENDATA maps to OPENDATA, while an
        /// undefined numeric value maps to CONNECT.
        /// </summary>
        public static IntegrationTypeEnum GetIntegrationType(NextWay.Entities.Marketplace.ExternalIntegration.IntegrationTypeEnum integrationType)
        {

            IntegrationTypeEnum returnValue = IntegrationTypeEnum.CONNECT;
            
            switch (integrationType)
            {
                case NextWay.Entities.Marketplace.ExternalIntegration.IntegrationTypeEnum.TSYSTEMS:
                    returnValue = IntegrationTypeEnum.TSYSTEMS;
                    break;
                case NextWay.Entities.Marketplace.ExternalIntegration.IntegrationTypeEnum.CONNECT:
                    returnValue = IntegrationTypeEnum.CONNECT;
                    break;
                case NextWay.Entities.Marketplace.ExternalIntegration.IntegrationTypeEnum.INCM:
                    returnValue = IntegrationTypeEnum.INCM;
                    break;
                case NextWay.Entities.Marketplace.ExternalIntegration.IntegrationTypeEnum.BASE:
                    returnValue = IntegrationTypeEnum.BASE;
                    break;
                case NextWay.Entities.Marketplace.ExternalIntegration.IntegrationTypeEnum.ARES:
                    returnValue = IntegrationTypeEnum.ARES;
                    break;
                case NextWay.Entities.Marketplace.ExternalIntegration.IntegrationTypeEnum.SIIF:
                    returnValue = IntegrationTypeEnum.SIIF;
                    break;
                case NextWay.Entities.Marketplace.ExternalIntegration.IntegrationTypeEnum.PLACE:
                    returnValue = IntegrationTypeEnum.PLACE;
                    break;
                case NextWay.Entities.Marketplace.ExternalIntegration.IntegrationTypeEnum.XVERGABE:
                    returnValue = IntegrationTypeEnum.XVERGABE;
                    break;
                case NextWay.Entities.Marketplace.ExternalIntegration.IntegrationTypeEnum.JOUE:
                    returnValue = IntegrationTypeEnum.JOUE;
                    break;
                case NextWay.Entities.Marketplace.ExternalIntegration.IntegrationTypeEnum.OPENDATA:
                    returnValue = IntegrationTypeEnum.OPENDATA;
                    break;
                default:
                    break;
            }


            return returnValue;
        }


        /// <summary>
        /// Parses an integration name into the marketplace enum. Matching is exact and
        /// case-sensitive: "XVERGABE" gives XVERGABE, but "Xvergabe", an empty string or null all
        /// fall to the default and give CONNECT. Passing this result to the enum overload above
        /// turns a name into the interface-module type.
        /// </summary>
        public static NextWay.Entities.Marketplace.ExternalIntegration.IntegrationTypeEnum GetIntegrationType(string integrationName)
        {

            NextWay.Entities.Marketplace.ExternalIntegration.IntegrationTypeEnum returnValue = NextWay.Entities.Marketplace.ExternalIntegration.IntegrationTypeEnum.CONNECT;

            // A switch on a null string takes the default branch rather than throwing, so a
            // missing name still yields CONNECT.
            switch (integrationName)
            {
                case "TSYSTEMS":
                    returnValue = NextWay.Entities.Marketplace.ExternalIntegration.IntegrationTypeEnum.TSYSTEMS;
                    break;
                case "CONNECT":
                    returnValue = NextWay.Entities.Marketplace.ExternalIntegration.IntegrationTypeEnum.CONNECT;
                    break;
                case "INCM":
                    returnValue = NextWay.Entities.Marketplace.ExternalIntegration.IntegrationTypeEnum.INCM;
                    break;
                case "BASE":
                    returnValue = NextWay.Entities.Marketplace.ExternalIntegration.IntegrationTypeEnum.BASE;
                    break;
                case "ARES":
                    returnValue = NextWay.Entities.Marketplace.ExternalIntegration.IntegrationTypeEnum.ARES;
                    break;
                case "SIIF":
                    returnValue = NextWay.Entities.Marketplace.ExternalIntegration.IntegrationTypeEnum.SIIF;
                    break;
                case "PLACE":
                    returnValue = NextWay.Entities.Marketplace.ExternalIntegration.IntegrationTypeEnum.PLACE;
                    break;
                case "XVERGABE":
                    returnValue = NextWay.Entities.Marketplace.ExternalIntegration.IntegrationTypeEnum.XVERGABE;
                    break;
                case "JOUE":
                    returnValue = NextWay.Entities.Marketplace.ExternalIntegration.IntegrationTypeEnum.JOUE;
                    break;
                case "OPENDATA":
                    returnValue = NextWay.Entities.Marketplace.ExternalIntegration.IntegrationTypeEnum.OPENDATA;
                    break;
                default:
                    break;
            }


            return returnValue;
        }

    }
}
