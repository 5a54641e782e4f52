/*
 * Test fixture shared by the agent tests. Create lays out a fresh temporary store and writes an
 * app.config whose appSettings point the agent at it. Setting, Save and Item then build and
 * persist the records that Integrate reads, and Reload reads the outcome back. Each setting makes
 * the agent load ScriptedModule and RecordingHandler from this test assembly by name. Those
 * classes talk to the tests through static fields, which Create resets, so tests must not run in
 * parallel. Encrypt produces passwords in the format the agent decrypts with the configured key.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using ExternalIntegration.InterfaceIntegrationResult.v1;
using ExternalIntegration.InterfaceModule;
using Fenlalio.CommonLibrary.Entities.Communications;
using Stubs;
using Xunit;
using IntegrationStateEnum = Fenlalio.CommonLibrary.Entities.Communications.IntegrationStateEnum;
using PlatformExternalItem = Fenlalio.CommonLibrary.Entities.Communications.PlatformExternalItem;
using Stored = NextWay.Entities.Marketplace.ExternalIntegration;

// The app settings and the store are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExternalIntegration.IntegratorAgent.Tests
{
    /// <summary>
    /// Lays out an empty store in a new folder and points the app settings at it.
    /// </summary>
    public static class TestStore
    {
        /// <summary>
        /// Hex form of the key that Create writes as CryptoKey and that Encrypt decodes, so both
        /// sides use the same bytes.
        /// </summary>
        public const string CryptoKey = "00112233445566778899aabbccddeeff00112233445566778899aabbccddeeff";

        /// <summary>
        /// The process id in the name keeps concurrently running test processes from overwriting
        /// each other's config; every Create rewrites this file.
        /// </summary>
        private static readonly string ConfigFile = Path.Combine(Path.GetTempPath(), $"integrator-agent-tests-{Environment.ProcessId}.config");

        /// <summary>
        /// Only the file name is kept; Setting writes it as both the module path and the handler
        /// path.
        /// </summary>
        private static readonly string TestAssembly = Path.GetFileName(typeof(TestStore).Assembly.Location);

        /// <summary>
        /// Set by Create and null before the first call; the store and the handler output both live
        /// here.
        /// </summary>
        public static string Folder { get; private set; }

        /// <summary>
        /// A new store; the settings given replace the defaults.
        /// </summary>
        public static void Create(params (string Key, string Value)[] settings)
        {
            // Each call gets a new unique folder, so no stored records carry over from an earlier
            // test.
            Folder = Directory.CreateTempSubdirectory("integrator-agent-").FullName;
            var values = new Dictionary<string, string>
            {
                ["StorePath"] = Folder,
                ["ResultHandlerFolder"] = Folder,
                ["CryptoKey"] = CryptoKey,
                ["RetryTimePeriodSeconds"] = "1000",
                ["CompanyCode"] = "C1",
                ["MarketPlaceName"] = "Marketplace"
            };
            // Given settings replace defaults with the same key or add new keys; if a key repeats,
            // the last value wins.
            foreach (var (key, value) in settings)
            {
                values[key] = value;
            }
            // Writes the standard configuration/appSettings/add key/value layout that
            // ConfigurationManager reads.
            new XElement("configuration", new XElement("appSettings", values.Select(v => new XElement("add", new XAttribute("key", v.Key), new XAttribute("value", v.Value))))).Save(ConfigFile);
            // APP_CONFIG_FILE points this process's configuration at the generated file.
            // RefreshSection drops the cached appSettings so the new values take effect without a
            // restart.
            AppContext.SetData("APP_CONFIG_FILE", ConfigFile);
            ConfigurationManager.RefreshSection("appSettings");

            // These statics outlive a test; Behaviour and LastSettings are not reset and keep
            // their last values.
            ScriptedModule.Calls = 0;
            RecordingHandler.Results.Clear();
            RecordingHandler.Throw = false;
            TestValidators.Calls.Clear();
        }

        /// <summary>
        /// A stored setting, not yet saved, that runs ScriptedModule and RecordingHandler.
        /// </summary>
        public static Stored.ExternalIntegrationSettings Setting(long id, string operation = "PUBLISH", Stored.IntegrationTypeEnum type = Stored.IntegrationTypeEnum.PLACE)
        {
            // Company C1 and catalog Cat 1 match Create's CompanyCode and Item's defaults, so
            // items without a setting id can still find this setting.
            return new Stored.ExternalIntegrationSettings
            {
                Id = id,
                CompanyCode = "C1",
                Name = type.ToString(),
                OperationUniqueName = operation,
                Type = type,
                CatalogName = "Cat",
                CatalogVersion = 1,
                IntegrationModulePath = TestAssembly,
                IntegrationModuleName = typeof(ScriptedModule).FullName,
                InterfaceIntegrationResultPath = TestAssembly,
                InterfaceIntegrationResultName = typeof(RecordingHandler).FullName
            };
        }

        public static void Save(Stored.ExternalIntegrationSettings setting)
        {
            // The setting is stored under its own Id, which items reference through
            // ExternalIntegrationSetting.
            FileStore.Save(setting, setting.Id);
        }

        /// <summary>
        /// A queued item of catalog Cat 1, persisted.
        /// </summary>
        public static PlatformExternalItem Item(long? setting, string integrationName = "PLACE", int retryCounter = 0)
        {
            // A null setting id leaves the agent to find the setting from the item's company,
            // catalog and operation.
            var item = new PlatformExternalItem
            {
                IntegrationName = integrationName,
                OperationUniqueName = "PUBLISH",
                CatalogName = "Cat",
                CatalogVersion = 1,
                CompanyCode = "C1",
                InternalData = "<notice />",
                State = IntegrationStateEnum.Created,
                RetryCounter = retryCounter,
                ExternalIntegrationSetting = setting
            };
            // Persisting gives the item the Id that tests pass to Integrate and Reload.
            item.Persist();
            return item;
        }

        public static PlatformExternalItem Reload(long id)
        {
            return PlatformExternalItemGenerated.Repository.GetById(id);
        }

        /// <summary>
        /// Encrypts as the README's openssl command does: Base64 of the IV, then the AES-256-CBC text.
        /// </summary>
        public static string Encrypt(string text)
        {
            // Aes.Create picks a random IV, so the same text encrypts differently each call.
            // EncryptCbc pads with PKCS7, so "s3cret" (6 bytes) becomes one 16-byte block; 16 IV
            // bytes plus 16 give 32 bytes, which is 44 Base64 characters.
            using (var aes = Aes.Create())
            {
                aes.Key = Convert.FromHexString(CryptoKey);
                return Convert.ToBase64String(aes.IV.Concat(aes.EncryptCbc(Encoding.UTF8.GetBytes(text), aes.IV)).ToArray());
            }
        }
    }

    /// <summary>
    /// A module that returns what the test gives it.
    /// </summary>
    public class ScriptedModule : IModule
    {
        /// <summary>
        /// Must be set before the agent runs: Execute invokes it directly, so a null delegate
        /// throws NullReferenceException. Create does not clear it.
        /// </summary>
        public static Func<ExternalIntegration.InterfaceModule.PlatformExternalItem, ExternalIntegrationSettings, IModuleIntegrationResult> Behaviour;

        /// <summary>
        /// Reset to 0 by Create, so it counts module runs within one test.
        /// </summary>
        public static int Calls;

        public static ExternalIntegrationSettings LastSettings;

        public IModuleIntegrationResult Execute(ExternalIntegration.InterfaceModule.PlatformExternalItem item, ExternalIntegrationSettings settings)
        {
            Calls++;
            // The settings are kept before the script runs, so they are recorded even if Behaviour
            // throws.
            LastSettings = settings;
            return Behaviour(item, settings);
        }
    }

    /// <summary>
    /// A result handler that keeps what it is handed, or throws when asked to.
    /// </summary>
    public class RecordingHandler : IIntegrationResultHandler
    {
        /// <summary>
        /// A static list shared with the tests and cleared by Create; it holds results in the order
        /// they were handed over.
        /// </summary>
        public static readonly List<IIntegrationResultHandlerIntegrationResult> Results = new List<IIntegrationResultHandlerIntegrationResult>();

        public static bool Throw;

        /// <summary>
        /// The initial data is ignored; only HandleResult is observed.
        /// </summary>
        public void SetInitialData(string userCode, string companyCode, string from, string internalData)
        {
        }

        public void HandleResult(IIntegrationResultHandlerIntegrationResult result)
        {
            if (Throw)
            {
                // Tests look for this message text in the item's stored ErrorMessage.
                throw new InvalidOperationException("handler down");
            }
            Results.Add(result);
        }
    }

    public static class TestValidators
    {
        /// <summary>
        /// Validator names are kept in call order and cleared by Create.
        /// </summary>
        public static readonly List<string> Calls = new List<string>();
    }

    public class PassingValidator : IModuleValidator
    {
        public IModuleValidatorResult Execute(string internalData, string operation, ExternalIntegrationSettings settings)
        {
            TestValidators.Calls.Add("Passing");
            return new ValidatorResult { Success = true };
        }
    }

    public class FailingValidator : IModuleValidator
    {
        public IModuleValidatorResult Execute(string internalData, string operation, ExternalIntegrationSettings settings)
        {
            TestValidators.Calls.Add("Failing");
            // Always rejects with the missing-or-wrong-parameters code and the text "rejected".
            return new ValidatorResult { Success = false, ErrorMessagesConnect = new ErrorResult(ExternalIntegrationErrorCodes.WRONG_PARAMETERS_TYPE_OR_MISSING, "rejected") };
        }
    }
}
