/*
 * These are the concrete version 1 classes behind the three result interfaces, property bags with
 * no logic. Plug-ins build them as results, and the handler result carries a module result and a
 * validator result side by side. The sample plug-ins create IntegrationResult and ValidatorResult
 * directly.
 */
using System.Collections.Generic;
using ExternalIntegration.InterfaceModule;

namespace ExternalIntegration.InterfaceIntegrationResult.v1
{
    /// <summary>
    /// Version 1 of the module result.
    /// </summary>
    public class IntegrationResult : IModuleIntegrationResult
    {
        /// <summary>
        /// Data stays null unless a module sets it; FolderDeliveryModule fills it with keys named
        /// after item properties and also a null value (IsRecurrent).
        /// </summary>
        public Dictionary<string, object> Data { get; set; }

        public bool Success { get; set; }

        public string ErrorMessage { get; set; }

        public bool IgnoreIntegration { get; set; }

        public ErrorResult ErrorMessagesConnect { get; set; }

        public string StackTrace { get; set; }

        public object ResponseConnect { get; set; }
    }

    /// <summary>
    /// Version 1 of the validator result.
    /// </summary>
    public class ValidatorResult : IModuleValidatorResult
    {
        public bool Success { get; set; }

        /// <summary>
        /// The sample XmlWellFormedValidator leaves this null on success and sets
        /// WRONG_PARAMETERS_TYPE_OR_MISSING with the parser's message on failure.
        /// </summary>
        public ErrorResult ErrorMessagesConnect { get; set; }
    }

    /// <summary>
    /// Version 1 of the result that a result handler receives.
    /// </summary>
    public class HandlerIntegrationResult : IIntegrationResultHandlerIntegrationResult
    {
        public IModuleIntegrationResult Integration { get; set; }

        public IModuleValidatorResult Validation { get; set; }

        public bool Success { get; set; }

        public ErrorResult ErrorMessagesConnect { get; set; }

        public string StackTrace { get; set; }

        public PlatformExternalItem Item { get; set; }

        public ExternalIntegrationSettings Settings { get; set; }
    }
}
