/*
 * Drives one external-integration item through a module call and records the outcome on the item.
 * The numeric Integrate loads a stored item and finds its settings. It then either replays a
 * result saved in ContextData or runs the module named by the settings, maps the result's Data
 * keys onto the item, picks the next state and retry date, persists, and hands the result to a
 * configured result handler. The string Integrate builds and persists a new HTTP item, runs
 * Validate's ordered validators and then the module, and reports to the handler whenever settings
 * exist. Both paths write into the shared resultForHandler object, so one agent instance carries
 * results from one call into the next.
 */
using ExternalIntegration.ExternalIntegratorHelper.GeneralUse;
using ExternalIntegration.InterfaceIntegrationResult.v1;
using ExternalIntegration.InterfaceModule;
using NextWay.Entities.Marketplace.ExternalIntegration;
using AlneDex.Services.Community.Contracts.Administration;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml;
using Fenlalio.CommonLibrary.BusinessTransactions;
using Fenlalio.CommonLibrary.Common;
using Fenlalio.CommonLibrary.Entities.Communications;
using Fenlalio.CommonLibrary.Exceptions;
using Fenlalio.CommonLibrary.Helpers;
using Fenlalio.CommonLibrary.SOA;
using ExceptionExtensions = System.ExceptionExtensions;
using ExternalIntegrationSettings = NextWay.Entities.Marketplace.ExternalIntegration.ExternalIntegrationSettings;
using PlatformExternalItem = Fenlalio.CommonLibrary.Entities.Communications.PlatformExternalItem;
using IntegrationStateEnum = Fenlalio.CommonLibrary.Entities.Communications.IntegrationStateEnum;
using IntegrationTypeEnum = NextWay.Entities.Marketplace.ExternalIntegration.IntegrationTypeEnum;

namespace ExternalIntegration.IntegratorAgent
{
    /// <summary>
    /// Holds one resultForHandler that both Integrate overloads and Validate fill in. Nothing here
    /// resets it between calls, so fields written by one run are still present in the next run on
    /// the same instance.
    /// </summary>
    public class IntegratorAgent
    {
        #region Constructor

        public IntegratorAgent()
        {
            // Integration and Validation are created up front so Validate can set
            // Validation.Success, and the string Integrate can read Integration, before any
            // validator or module has run.
            resultForHandler = new HandlerIntegrationResult();
            resultForHandler.Integration = new IntegrationResult();
            resultForHandler.Validation = new ValidatorResult();
        }

        #endregion

        #region Private

        /// <summary>
        /// Backing store for resultForHandler; the public setter can replace it or set it to null.
        /// </summary>
        private IIntegrationResultHandlerIntegrationResult _resultForHandler;

        #endregion

        #region Properties

        public IIntegrationResultHandlerIntegrationResult resultForHandler
        {
            get
            {
                // A null backing value, for example after the setter is given null, is replaced by
                // a new HandlerIntegrationResult. Unlike the constructor, this getter assigns that
                // object no Integration or Validation.
                if (_resultForHandler == null)
                {
                    _resultForHandler = new HandlerIntegrationResult();
                }
                return _resultForHandler;
            }
            set { _resultForHandler = value; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Processes one stored item by id. It resolves settings, obtains a result, updates the
        /// item's fields and state, persists, calls the result handler, persists again and may send
        /// a notification. The first save stores the outcome before the handler runs, and the
        /// second stores any changes made after a handler failure.
        /// </summary>
        public void Integrate(long processItemID)
        {
            LogHelper.Instance.Info($"Start agent to processing item id={processItemID}.");
            IModuleIntegrationResult result = null;

            PlatformExternalItem processItem = PlatformExternalItemGenerated.Repository.GetById(processItemID);

            LogHelper.Instance.Info($"Get item id={processItemID}.");

            // The integration type derived from the item's name feeds both the fallback settings
            // lookup and the error text used when no settings are found.
            var integrationType = IntegrationHelper.GetIntegrationType(processItem.IntegrationName);

            // The setting id the item had on entry is kept so that a failing result handler can
            // restore it after the success path below has moved the item to a next setting.
            var externalIntegrationSetting = processItem.ExternalIntegrationSetting;
            ExternalIntegrationSettings settings = null;

            // A setting id already stored on the item wins. Otherwise settings are searched by
            // type, operation, catalog name and version, and company code. CatalogVersion is cast
            // to int there, so that fallback lookup needs it set.
            if (processItem != null && processItem.ExternalIntegrationSetting != null)
            {
                settings = ExternalIntegrationSettingsGenerated.Repository.GetById((long)processItem.ExternalIntegrationSetting);
            }
            else
            {
                settings = ExternalIntegrationSettingsGenerated.Repository.ExternalIntegrationSettingsGetByRequestUniqueIdentifierAndIntegration(new ExternalIntegrationSettingsGetByRequestUniqueIdentifierAndIntegrationQueryParameters()
                {
                    IntegrationType = integrationType,
                    OperationUniqueName = processItem.OperationUniqueName,
                    CatalogName = processItem.CatalogName,
                    CatalogVersion = (int)processItem.CatalogVersion,
                    CompanyCode = processItem.CompanyCode
                });
            }

            LogHelper.Instance.Info($"Get settings with following data: IntegrationType = {integrationType}; OperationUniqueName = {processItem.OperationUniqueName}, CatalogName = {processItem.CatalogName}; CatalogVersion = {processItem.CatalogVersion}; CompanyCode = {processItem.CompanyCode}.");

            // Replay path: a non-null ContextData holds a result saved by the handler-failure
            // branch further down, so the module is not called again. The XML needs an
            // IntegrationResult root with a Data element of Item children and a Success element,
            // because the element indexer returns null for a missing element.
            if (processItem.ContextData != null)
            {
                var data = new Dictionary<string, object>();

                XmlDocument doc = new XmlDocument();

                doc.LoadXml(processItem.ContextData);

                XmlElement dataElement = doc["IntegrationResult"]["Data"];
                if (dataElement.ChildNodes != null)
                {
                    foreach (XmlNode xItem in dataElement.ChildNodes)
                    {
                        // Each child needs Key and Value elements, stored escaped, so their text is
                        // read. Dictionary.Add throws on a duplicate key.
                        data.Add(xItem["Key"].InnerText, xItem["Value"].InnerText);
                    }
                }

                // Success round-trips through bool.ToString, which writes True or False, text that
                // bool.Parse accepts. Replayed Data values are all strings, so the mapping below
                // reparses dates, ids and flags from that text through Convert.
                result = new IntegrationResult
                {
                    Data = data,
                    Success = bool.Parse(doc["IntegrationResult"]["Success"].InnerXml)
                };
            }
            else if (settings != null)
            {
                // Live path: the module from the settings produces the result. An
                // IgnoreIntegration result puts the item back to Created and returns at once,
                // skipping the data mapping, retry logic, handler and notification.
                try
                {
                    result = IntegrateItem(processItem, settings);
                    if (result.IgnoreIntegration)
                    {
                        processItem.State = IntegrationStateEnum.Created;
                        processItem.Persist();

                        return;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from loading or running the module becomes an unsuccessful
                    // result carrying all messages and the stack trace, so it enters the retry
                    // logic the same way a module failure does.
                    result = new IntegrationResult();
                    result.Success = false;
                    result.ErrorMessage = ex.GetAllMessagesAndStackTrace();
                }
            }
            else
            {
                // With neither replay data nor settings there is nothing to run. Null settings
                // send this failure straight to the terminal branch below, and since this message
                // has no uppercase ERROR in it, the item goes back to Created unless its counter
                // passes 5.
                result = new IntegrationResult();
                result.Success = false;
                result.ErrorMessage = string.Format("Unable to find settings for the following parameters: RequestUniqueIdentifier = {0}, IntegrationType = {1} and OperationUniqueName = {2}.", processItem.InternalIdentifier, integrationType, processItem.OperationUniqueName);
            }

            LogHelper.Instance.Info($"Processing result with sucess value of {result.Success} from module {settings?.IntegrationModuleName}.");

            bool responseReceived = false;

            // Known Data keys are copied onto item fields and unknown keys are ignored. The key
            // list is copied with ToList before the loop. A Response key also sets
            // responseReceived, which ends retrying when the result is a failure.
            if (result.Data != null)
            {
                foreach (var propertyName in result.Data.Keys.ToList())
                {
                    switch (propertyName)
                    {
                        case "ExternalIdentifier":
                            processItem.ExternalIdentifier = Convert.ToString(result.Data[propertyName]);
                            break;
                        case "Message":
                            processItem.Message = Convert.ToString(result.Data[propertyName]);
                            break;
                        case "Response":
                            processItem.Response = Convert.ToString(result.Data[propertyName]);
                            responseReceived = true;
                            break;
                        case "ResponseDate":
                            processItem.ResponseDate = Convert.ToDateTime(result.Data[propertyName]);
                            break;
                        case "SentDate":
                            processItem.SentDate = Convert.ToDateTime(result.Data[propertyName]);
                            break;
                        case "ExecutionContext":
                            // ExecutionContext replaces ContextData, so a module can store a value
                            // that the next run of this method reads through the replay path
                            // above.
                            processItem.ContextData = Convert.ToString(result.Data[propertyName]);
                            break;
                        case "ExternalIntegrationSetting":
                            processItem.ExternalIntegrationSetting = Convert.ToInt64(result.Data[propertyName]);
                            break;
                        case "VisibleinManager":
                            processItem.VisibleInManager = Convert.ToBoolean(result.Data[propertyName]);
                            break;
                    }
                }
            }

            if (result.Success)
            {
                // Chaining to a next setting needs a NextStateSetting name and an
                // ExternalIdentifier that is neither null nor GEN_PREVIEW. For items named JOUE it
                // also needs the ExternalIntegrationJOUE app setting to be exactly the lowercase
                // string true.
                if (settings != null && !string.IsNullOrEmpty(settings.NextStateSetting) && processItem.ExternalIdentifier != null && !processItem.ExternalIdentifier.Equals("GEN_PREVIEW"))
                {
                    if (processItem.IntegrationName != "JOUE" || ConfigurationManager.AppSettings["ExternalIntegrationJOUE"] == "true")
                    {
                        // The next setting is searched in the same catalog, version and type as
                        // the current one, using NextStateSetting as the operation name.
                        // CatalogVersion is passed as a string here.
                        var secondSetting = ExternalIntegrationSettingsGenerated.Repository.ExternalIntegrationSettingsGetByCatalogAndIntegration(new ExternalIntegrationSettingsGetByCatalogAndIntegrationQueryParameters()
                        {
                            CatalogName = settings.CatalogName,
                            CatalogVersion = settings.CatalogVersion.ToString(),
                            IntegrationType = settings.Type,
                            OperationUniqueName = settings.NextStateSetting
                        });

                        if (secondSetting != null)
                        {
                            if (processItem.Response != null)
                            {
                                if (processItem.Response == "RECEIVED")
                                {
                                    processItem.State = IntegrationStateEnum.Created;
                                }
                            }

                            // A missing or null IsRecurrent advances to the next setting, and so
                            // does true. False keeps the current setting.
                            var isRecurrent = result.Data?.GetValueOrDefault("IsRecurrent");
                            if (isRecurrent == null)
                            {
                                processItem.ExternalIntegrationSetting = secondSetting.Id;
                            }
                            if (isRecurrent != null && Convert.ToBoolean(isRecurrent))
                            {
                                processItem.ExternalIntegrationSetting = secondSetting.Id;
                            }
                        }
                    }
                }

                // After a success the item is Finished unless the settings name a callback
                // endpoint, in which case it waits for that callback. With null settings, possible
                // on the replay path, it is Finished.
                if (string.IsNullOrEmpty(settings?.CallbackEndpointURL))
                {
                    processItem.State = IntegrationStateEnum.Finished;
                }
                else
                {
                    processItem.State = IntegrationStateEnum.WaitingCallback;
                }
                // The error from an earlier failed attempt is cleared on success, while
                // RetryCounter keeps its value.
                processItem.ErrorMessage = null;
            }
            else
            {
                processItem.RetryCounter += 1;

                processItem.ErrorMessage = result.ErrorMessage;

                // By operator precedence this reads: no settings, or a Response was received, or
                // no fast limit, or (counter at or past the fast limit and (slow counter and slow
                // delay both null, or counter at or past the slow limit)). A null SlowRetryCounter
                // compares as false. Example with fast limit 3 and slow limit 5: counters 2 and 4
                // retry, and counter 5 stops.
                if (settings == null
                    || responseReceived
                    || settings.FastRetryCounter == null
                    || processItem.RetryCounter >= settings.FastRetryCounter
                    && (settings.SlowRetryCounter == null && settings.SlowRetryDelay == null || processItem.RetryCounter >= settings.SlowRetryCounter))
                {

                    // Terminal case: an error message containing the text ERROR, matched
                    // case-sensitively, fails the item. Any other message returns it to Created
                    // with its counter kept.
                    if (processItem.ErrorMessage != null && (processItem.ErrorMessage.Contains("ERROR") || processItem.ErrorMessage.Contains("TED_GEN_NOTICE_ERROR_COMMUNICATION")))
                    {
                        processItem.State = IntegrationStateEnum.Failed;
                    }
                    else
                    {
                        processItem.State = IntegrationStateEnum.Created;

                    }
                }
                else
                {
                    // Delays are in seconds, and RetryDate is set in UTC. The fast delay applies
                    // while the counter is under the fast limit, then the slow delay while it is
                    // under the slow limit, and otherwise the RetryTimePeriodSeconds app setting.
                    // With fast 3 and slow 5, counter 2 uses the fast delay and counter 4 the slow
                    // one.
                    if (settings.FastRetryDelay != null && processItem.RetryCounter < settings.FastRetryCounter)
                    {
                        processItem.RetryDate = DateTime.UtcNow.AddSeconds(Convert.ToDouble(settings.FastRetryDelay));
                    }
                    else if (settings.SlowRetryCounter != null && settings.SlowRetryDelay != null && processItem.RetryCounter < settings.SlowRetryCounter)
                    {
                        processItem.RetryDate = DateTime.UtcNow.AddSeconds(Convert.ToDouble(settings.SlowRetryDelay));
                    }
                    else
                    {
                        processItem.RetryDate = DateTime.UtcNow.AddSeconds(Convert.ToDouble(ConfigurationManager.AppSettings["RetryTimePeriodSeconds"]));
                    }

                    // Items named JOUE with any error text fail instead of waiting for a retry,
                    // even when the limits above would allow one.
                    if (processItem.IntegrationName == "JOUE" && !string.IsNullOrEmpty(processItem.ErrorMessage))
                    {
                        processItem.State = IntegrationStateEnum.Failed;
                    } else
                    {
                        processItem.State = IntegrationStateEnum.WaitingRetry;
                    }
                }

            }

            // This cap does not depend on the settings: once an unsuccessful run leaves the
            // counter above 5, for example at 6, the item is Failed whatever state was picked
            // above.
            if (!result.Success && processItem.RetryCounter > 5)
            {
                processItem.State = IntegrationStateEnum.Failed;
            }

            // Stores the outcome before the handler runs, so it is saved even if the handler then
            // throws. The catch below overwrites parts of it, and the second Persist stores those
            // changes.
            processItem.Persist();

            // Only successes and failed items reach the handler; items waiting for a retry or
            // returned to Created do not. The settings must also give both a result handler path
            // and a name.
            if (result.Success || processItem.State == IntegrationStateEnum.Failed)
            {
                if (settings != null && !string.IsNullOrEmpty(settings.InterfaceIntegrationResultPath) && !string.IsNullOrEmpty(settings.InterfaceIntegrationResultName))
                {
                    // The shared resultForHandler carries the module result plus converted copies
                    // of the item and settings as they stand after the updates above.
                    resultForHandler.Integration = result;
                    resultForHandler.Item = IntegrationHelper.GetPlatformExternalItem(processItem);
                    resultForHandler.Settings = IntegrationHelper.GetExternalIntegrationSettings(settings);

                    LogHelper.Instance.Info($"Create handler called {settings.InterfaceIntegrationResultName} located in {settings.InterfaceIntegrationResultPath}.");

                    // The handler type is loaded from the path and name in the settings. It is
                    // given the item's user, company, sender and internal data before HandleResult
                    // runs.
                    IIntegrationResultHandler instance = InterfaceModuleHelper.CreateInterface<IIntegrationResultHandler>(settings.InterfaceIntegrationResultPath, settings.InterfaceIntegrationResultName);

                    instance.SetInitialData(processItem.UserCode, processItem.CompanyCode, processItem.From, processItem.InternalData);

                    LogHelper.Instance.Info($"Executing handler {settings.InterfaceIntegrationResultName}.");

                    try
                    {
                        instance.HandleResult(resultForHandler);
                    }
                    catch (Exception e)
                    {

                        // A handler failure counts as another attempt in RetryCounter and returns
                        // the item to Created. It also restores the setting id captured at the
                        // start of the method, undoing any move to a next setting made above.
                        processItem.RetryCounter += 1;

                        processItem.ErrorMessage = ExceptionExtensions.GetAllMessagesAndStackTrace(e);

                        processItem.State = IntegrationStateEnum.Created;

                        processItem.ExternalIntegrationSetting = externalIntegrationSetting;

                        // The result is stored in ContextData in the same shape that the replay
                        // path at the top of this method parses. The next run then feeds this
                        // stored result to the handler without calling the module again. Only Data
                        // items and Success are read back on replay, not ErrorMessage. A null value
                        // is left out, so the replay reads it as a missing key, not as "".
                        string contextData = "<IntegrationResult><Data>";

                        if (result.Data != null)
                        {
                            foreach (var key in result.Data.Keys.Where(dataKey => result.Data[dataKey] != null))
                            {
                                contextData += "<Item><Key>" + SecurityElement.Escape(key) + "</Key><Value>" + SecurityElement.Escape(Convert.ToString(result.Data[key])) + "</Value></Item>";
                            }
                        }

                        // Keys, values and ErrorMessage go through SecurityElement.Escape so that
                        // markup characters inside them do not break LoadXml on replay.
                        contextData += "</Data><Success>" + result.Success + "</Success><ErrorMessage>" + SecurityElement.Escape(result.ErrorMessage) + "</ErrorMessage></IntegrationResult>";

                        processItem.ContextData = contextData;


                    }
                }
            }

            // Stores the changes made after a handler failure. After a handler run with no
            // exception, it saves the same state again.
            processItem.Persist();

            // A notification goes out only when SystemNotificationEnabled is present and converts
            // to true and the item ended Failed. Convert.ToBoolean accepts only true or false
            // text, ignoring case, and throws on anything else.
            if (ConfigurationManager.AppSettings["SystemNotificationEnabled"] != null  &&  Convert.ToBoolean(ConfigurationManager.AppSettings["SystemNotificationEnabled"])    && processItem.State == IntegrationStateEnum.Failed)
            {
                // The request is sent under the system application, company and user from
                // CommonSettings, with the item's error message placed unescaped in an HTML body.
                var message = new SendSystemNotificationRequestMessage(new RequestMessageInfo()
                {
                    ApplicationName = CommonSettings.ApplicationName,
                    CompanyCode = CommonSettings.SystemCompanyCode,
                    UserCode = CommonSettings.SystemUserCode
                })
                {
                    MessageSubject = "[Alnedex - Warning] - A PlatformExternalItem is in failed state!",
                    MessageBody = string.Format("<b>Error Message:</b><br><br>{0}<br><br>", processItem.ErrorMessage)
                };

                // The using block disposes the service client after the single send.
                using (var serviceClient = new AdministrationServiceClient())
                {
                    serviceClient.SendSystemNotification(message);
                }
            }

            LogHelper.Instance.Info($"Finished processing item id={processItemID}.");
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Integrates and send the information with the module
        /// </summary>
        /// <param name="processItem"></param>
        /// <param name="settings"></param>
        /// <returns></returns>
        private IModuleIntegrationResult IntegrateItem(PlatformExternalItem processItem, ExternalIntegrationSettings settings)
        {
            // The module type is loaded from the configured path and name on every call and
            // receives converted copies of the item and settings from IntegrationHelper. Its
            // result is returned unchanged. Load or run exceptions pass to the caller, and both
            // callers turn them into failure results.
            LogHelper.Instance.Info($"Create module called {settings.IntegrationModuleName} located in {settings.IntegrationModulePath}.");

            //=> Creates an interface to call the module class/method
            var instance = InterfaceModuleHelper.CreateInterface<IModule>(settings.IntegrationModulePath, settings.IntegrationModuleName);

            LogHelper.Instance.Info($"Executing module {settings.IntegrationModuleName}.");

            return instance.Execute(IntegrationHelper.GetPlatformExternalItem(processItem), IntegrationHelper.GetExternalIntegrationSettings(settings));
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Runs a one-shot HTTP integration for raw internal data and an operation name, and
        /// returns the shared resultForHandler. There is no retry here: the item ends Finished or
        /// Failed in this call. When settings exist, the handler is called even after a failure or
        /// a failed validation.
        /// </summary>
        public IIntegrationResultHandlerIntegrationResult Integrate(string internalData, string operation)
        {
            IntegrationTypeEnum integration = IntegrationTypeEnum.HTTP;
            // The item is created and persisted before settings are looked up, so even a call with
            // no matching settings leaves a stored item, which ends Failed.
            PlatformExternalItem processItem = CreatePlatformExternalItemForConnect(internalData, operation, integration);
            ExternalIntegrationSettings settings = this.GetExternalIntegrationSettings(processItem.OperationUniqueName, integration);

            if (settings != null)
            {
                try
                {
                    // When Validate returns false it has already copied the failure into Success
                    // and ErrorMessagesConnect, and the module is not run.
                    if (Validate(internalData, operation, settings, integration))
                    {
                        // Success, errors and stack trace are lifted from the module result to the
                        // top level, where the state and error logic below reads them.
                        resultForHandler.Integration = IntegrateItem(processItem, settings);
                        resultForHandler.Success = resultForHandler.Integration.Success;
                        resultForHandler.ErrorMessagesConnect = resultForHandler.Integration.ErrorMessagesConnect;
                        resultForHandler.StackTrace = resultForHandler.Integration.StackTrace;
                    }
                }
                catch (ConnectException ex)
                {
                    // A ConnectException keeps its own code, messages and additional messages.
                    resultForHandler.Success = false;
                    resultForHandler.StackTrace = ex.GetAllMessagesAndStackTrace();
                    resultForHandler.ErrorMessagesConnect = new ErrorResult(ex.Code, ex.Messages, ex.AdditionalMessages);
                }
                catch (Exception ex)
                {
                    resultForHandler.Success = false;
                    resultForHandler.StackTrace = ex.GetAllMessagesAndStackTrace();

                    ExternalIntegrationErrorCodes code;
                    // A clean exception message that names an ExternalIntegrationErrorCodes
                    // member, such as WRONG_PARAMETERS_TYPE_OR_MISSING, becomes that code alone;
                    // Enum.TryParse also accepts a numeric string. Any other message is wrapped as
                    // INTERNAL_PROCESSING_ERROR together with its text.
                    if (Enum.TryParse(ex.GetCleanMessage(), out code))
                    {
                        resultForHandler.ErrorMessagesConnect = new ErrorResult(code);
                    }
                    else
                    {
                        resultForHandler.ErrorMessagesConnect = new ErrorResult(ExternalIntegrationErrorCodes.INTERNAL_PROCESSING_ERROR, ex.GetCleanMessage());
                    }
                }
            }
            else
            {
                resultForHandler.Success = false;
                resultForHandler.ErrorMessagesConnect = new ErrorResult(ExternalIntegrationErrorCodes.WRONG_PARAMETERS_TYPE_OR_MISSING);
            }

            if (resultForHandler.Success)
            {
                processItem.State = IntegrationStateEnum.Finished;
                processItem.ResponseDate = DateTime.UtcNow;
                // On success the response is the UTF-8 XML serialization of ResponseConnect, or
                // null when the module returned none.
                processItem.Response = resultForHandler.Integration.ResponseConnect == null ? null : resultForHandler.Integration.ResponseConnect.SerializeToXml(Encoding.UTF8);
            }
            else
            {
                processItem.State = IntegrationStateEnum.Failed;
            }

            // A stack trace, when present, takes priority over the structured error message as the
            // stored ErrorMessage. With neither, ErrorMessage keeps its value from item creation.
            if (!string.IsNullOrEmpty(resultForHandler.StackTrace))
            {
                processItem.ErrorMessage = resultForHandler.StackTrace;
            }
            else if (resultForHandler.ErrorMessagesConnect != null)
            {
                processItem.ErrorMessage = resultForHandler.ErrorMessagesConnect.GetErrorMessage();
            }

            processItem.Persist();

            if (settings != null)
            {
                resultForHandler.Item = IntegrationHelper.GetPlatformExternalItem(processItem);
                resultForHandler.Settings = IntegrationHelper.GetExternalIntegrationSettings(settings);

                // The handler is called on success and on failure alike, after the item has been
                // persisted with its final state.
                IIntegrationResultHandler handler = InterfaceModuleHelper.CreateInterface<IIntegrationResultHandler>(settings.InterfaceIntegrationResultPath, settings.InterfaceIntegrationResultName);

                handler.SetInitialData(processItem.UserCode, processItem.CompanyCode, processItem.From, processItem.InternalData);

                handler.HandleResult(resultForHandler);
            }

            return resultForHandler;
        }

        /// <summary>
        /// Runs each active validator of the settings in ascending Order against the raw data and
        /// operation, and stops at the first failure. Each validator's result replaces
        /// resultForHandler.Validation, so after a full pass it holds the last validator's result.
        /// With no active validators the result stays true.
        /// </summary>
        public bool Validate(string internalData, string operation, ExternalIntegrationSettings settings, IntegrationTypeEnum integrationType)
        {
            if (settings == null)
            {
                // With no settings the top-level result is marked failed, but this branch does not
                // set Validation.Success. The return value is whatever that field already holds.
                resultForHandler.Success = false;
                resultForHandler.ErrorMessagesConnect = new ErrorResult(ExternalIntegrationErrorCodes.WRONG_PARAMETERS_TYPE_OR_MISSING, "Unable to find configuration for this entity.");
                return resultForHandler.Validation.Success;
            }
            ExternalIntegration.InterfaceModule.ExternalIntegrationSettings externalIntegrationSettings = ConvertExternalIntegrationSettings(settings);

            // Reset to true so that a value left by an earlier run on the same instance does not
            // decide the outcome when no validator runs.
            resultForHandler.Validation.Success = true;

            foreach (var moduleValidator in settings.SettingsOrdering.OrderBy(x => x.Order))
            {
                // Inactive validator entries are skipped and leave the result unchanged.
                if (moduleValidator.ExternalIntegrationSettingsValidator.ActivationState == Fenlalio.CommonLibrary.Entities.Common.BaseStateEnum.Active)
                {
                    var interfaceValidator = InterfaceModuleHelper.CreateInterface<IModuleValidator>(moduleValidator.ExternalIntegrationSettingsValidator.IntegrationModulePath, moduleValidator.ExternalIntegrationSettingsValidator.IntegrationModuleName);

                    resultForHandler.Validation = interfaceValidator.Execute(internalData, operation, externalIntegrationSettings);

                    // The first failure is copied to the top-level Success and error so the caller
                    // and the handler see it, and later validators are not run.
                    if (!resultForHandler.Validation.Success)
                    {
                        resultForHandler.Success = resultForHandler.Validation.Success;
                        resultForHandler.ErrorMessagesConnect = resultForHandler.Validation.ErrorMessagesConnect;
                        break;
                    }
                }
            }

            return resultForHandler.Validation.Success;
        }

        #endregion

        #region UserSettings

        private ExternalIntegrationSettings GetExternalIntegrationSettings(string operationUniqueName, IntegrationTypeEnum integration)
        {
            // Settings are searched by the integration's enum name, for HTTP the text HTTP,
            // together with the type, the operation and the company code of the current business
            // transaction context.
            var settings = ExternalIntegrationSettingsGenerated.Repository.ExternalIntegrationSettingsGetByTypeAndCompanyCode(new ExternalIntegrationSettingsGetByTypeAndCompanyCodeQueryParameters()
            {
                Name = Enum.GetName(typeof(IntegrationTypeEnum), integration),
                IntegrationType = integration,
                OperationUniqueName = operationUniqueName,
                CompanyCode = BusinessTransaction.CurrentContext.GetCompanyCode()
            });

            return settings;
        }

        #endregion

        #region PlatformExternalItem

        private PlatformExternalItem CreatePlatformExternalItemForConnect(string internalData, string operation, IntegrationTypeEnum integration)
        {
            // The new item starts as WaitingApproval with RetryCounter 5 and is named and
            // addressed to HTTP, sent from the marketplace name. Its InternalIdentifier is the
            // hash code of internalData as text, so internalData must not be null. Company and
            // user come from the current business transaction context.
            var processItem = new PlatformExternalItem
            {
                State = IntegrationStateEnum.WaitingApproval,
                RetryCounter = 5,
                IntegrationName = Enum.GetName(typeof(IntegrationTypeEnum), integration),
                InternalData = internalData,
                OperationUniqueName = operation,
                InternalIdentifier = internalData.GetHashCode().ToString(),
                SentDate = DateTime.UtcNow,
                From = CommonSettings.MarketPlaceName,
                To = Enum.GetName(typeof(IntegrationTypeEnum), IntegrationTypeEnum.HTTP),
                CompanyCode = BusinessTransaction.CurrentContext.GetCompanyCode(),
                UserCode = BusinessTransaction.CurrentContext.GetUserCode()
            };

            // The item is stored before validation or any module run, and the caller persists it
            // again with its outcome.
            processItem.Persist();

            return processItem;
        }

        #endregion


        #region ConvertExternalIntegrationSettings

        /// <summary>
        /// Copies stored settings into the module-interface settings type that Validate passes to
        /// each validator. Plain fields are copied directly, Type is mapped through
        /// IntegrationHelper, and Password and UserName are carried along.
        /// </summary>
        private ExternalIntegration.InterfaceModule.ExternalIntegrationSettings ConvertExternalIntegrationSettings(ExternalIntegrationSettings originalSettings)
        {
            ExternalIntegration.InterfaceModule.ExternalIntegrationSettings settings = new ExternalIntegration.InterfaceModule.ExternalIntegrationSettings();
            settings.Id = originalSettings.Id;
            settings.CompanyCode = originalSettings.CompanyCode;
            settings.EndpointURL = originalSettings.EndpointURL;
            settings.IntegrationModulePath = originalSettings.IntegrationModulePath;
            settings.IntegrationModuleName = originalSettings.IntegrationModuleName;
            settings.InterfaceModelsPath = originalSettings.InterfaceModelsPath;
            settings.InterfaceModelsName = originalSettings.InterfaceModelsName;
            settings.InterfaceIntegrationResultPath = originalSettings.InterfaceIntegrationResultPath;
            settings.InterfaceIntegrationResultName = originalSettings.InterfaceIntegrationResultName;
            settings.IntegrationData = originalSettings.IntegrationData;
            settings.Name = originalSettings.Name;
            settings.OperationUniqueName = originalSettings.OperationUniqueName;
            settings.Type = IntegrationHelper.GetIntegrationType(originalSettings.Type);
            settings.CallbackEndpointURL = originalSettings.CallbackEndpointURL;
            settings.CatalogName = originalSettings.CatalogName;

            // Nullable numbers are cast to int only when they have a value; a null leaves the
            // target's own default in place.
            if (originalSettings.CatalogVersion != null)
            {
                settings.CatalogVersion = (int)originalSettings.CatalogVersion;
            }

            if (originalSettings.FastRetryCounter != null)
            {
                settings.FastRetryCounter = (int)originalSettings.FastRetryCounter;
            }

            if (originalSettings.FastRetryDelay != null)
            {
                settings.FastRetryDelay = (int)originalSettings.FastRetryDelay;
            }

            if (originalSettings.SlowRetryCounter != null)
            {
                settings.SlowRetryCounter = (int)originalSettings.SlowRetryCounter;
            }

            if (originalSettings.SlowRetryDelay != null)
            {
                settings.SlowRetryDelay = (int)originalSettings.SlowRetryDelay;
            }

            settings.Password = originalSettings.Password;
            settings.UserName = originalSettings.UserName;


            return settings;
        }

        #endregion
    }
}
