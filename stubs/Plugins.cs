// Sample plug-ins that a setting can name, standing in for the real modules, validators and result
// handlers, which are outside code.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Xml;
using ExternalIntegration.InterfaceIntegrationResult.v1;
using ExternalIntegration.InterfaceModule;

namespace Stubs.Plugins
{
    /// <summary>
    /// Delivers the item's InternalData as a file into the folder that EndpointURL names; throws
    /// when that folder is missing.
    /// </summary>
    public class FolderDeliveryModule : IModule
    {
        public IModuleIntegrationResult Execute(PlatformExternalItem item, ExternalIntegrationSettings settings)
        {
            var fileName = $"{item.Id}-{item.OperationUniqueName}.xml";
            File.WriteAllText(Path.Combine(settings.EndpointURL, fileName), item.InternalData);

            return new IntegrationResult
            {
                Success = true,
                Data = new Dictionary<string, object> { { "ExternalIdentifier", fileName }, { "SentDate", DateTime.UtcNow }, { "IsRecurrent", null } },
                ResponseConnect = fileName
            };
        }
    }

    /// <summary>
    /// Accepts well-formed XML only.
    /// </summary>
    public class XmlWellFormedValidator : IModuleValidator
    {
        public IModuleValidatorResult Execute(string internalData, string operation, ExternalIntegrationSettings settings)
        {
            try
            {
                new XmlDocument().LoadXml(internalData);
                return new ValidatorResult { Success = true };
            }
            catch (XmlException ex)
            {
                return new ValidatorResult { Success = false, ErrorMessagesConnect = new ErrorResult(ExternalIntegrationErrorCodes.WRONG_PARAMETERS_TYPE_OR_MISSING, ex.Message) };
            }
        }
    }

    /// <summary>
    /// Records the outcome as a file named by the item id in the folder of the app setting
    /// ResultHandlerFolder; throws when that folder is missing.
    /// </summary>
    public class FolderResultHandler : IIntegrationResultHandler
    {
        public void SetInitialData(string userCode, string companyCode, string from, string internalData)
        {
        }

        public void HandleResult(IIntegrationResultHandlerIntegrationResult result)
        {
            var item = result.Item;
            File.WriteAllText(Path.Combine(ConfigurationManager.AppSettings["ResultHandlerFolder"], $"{item.Id}.txt"), $"{item.Id} {item.State} {item.ExternalIdentifier}");
        }
    }
}
