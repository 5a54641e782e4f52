using System.Collections.Generic;

namespace ExternalIntegration.InterfaceModule
{
    /// <summary>
    /// A plug-in that delivers an item to an external system.
    /// </summary>
    public interface IModule
    {
        IModuleIntegrationResult Execute(PlatformExternalItem item, ExternalIntegrationSettings settings);
    }

    /// <summary>
    /// A plug-in that checks the data of a synchronous integration before it is sent.
    /// </summary>
    public interface IModuleValidator
    {
        IModuleValidatorResult Execute(string internalData, string operation, ExternalIntegrationSettings settings);
    }

    /// <summary>
    /// A plug-in that receives the outcome of an integration.
    /// </summary>
    public interface IIntegrationResultHandler
    {
        void SetInitialData(string userCode, string companyCode, string from, string internalData);

        void HandleResult(IIntegrationResultHandlerIntegrationResult result);
    }

    /// <summary>
    /// What a module returns. Data holds the values copied onto the stored item.
    /// </summary>
    public interface IModuleIntegrationResult
    {
        Dictionary<string, object> Data { get; set; }

        bool Success { get; set; }

        string ErrorMessage { get; set; }

        bool IgnoreIntegration { get; set; }

        ErrorResult ErrorMessagesConnect { get; set; }

        string StackTrace { get; set; }

        object ResponseConnect { get; set; }
    }

    /// <summary>
    /// What a validator returns.
    /// </summary>
    public interface IModuleValidatorResult
    {
        bool Success { get; set; }

        ErrorResult ErrorMessagesConnect { get; set; }
    }

    /// <summary>
    /// What a result handler receives: the module and validation results with the item and settings.
    /// </summary>
    public interface IIntegrationResultHandlerIntegrationResult
    {
        IModuleIntegrationResult Integration { get; set; }

        IModuleValidatorResult Validation { get; set; }

        bool Success { get; set; }

        ErrorResult ErrorMessagesConnect { get; set; }

        string StackTrace { get; set; }

        PlatformExternalItem Item { get; set; }

        ExternalIntegrationSettings Settings { get; set; }
    }
}
