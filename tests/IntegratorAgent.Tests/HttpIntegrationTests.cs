/*
 * These tests exercise the synchronous path. Each test rebuilds the store, saves an HTTP setting
 * for operation SUBMIT, and runs Integrate with data and an operation, either directly or through
 * Program.Main. It then reloads item 1 to check the stored state and error text. Together they
 * show that a run persists an item even when it fails, that validators run by Order, and how
 * exceptions map to error codes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ExternalIntegration.InterfaceIntegrationResult.v1;
using ExternalIntegration.InterfaceModule;
using Fenlalio.CommonLibrary.Entities.Common;
using Xunit;
using IntegrationStateEnum = Fenlalio.CommonLibrary.Entities.Communications.IntegrationStateEnum;
using Stored = NextWay.Entities.Marketplace.ExternalIntegration;

namespace ExternalIntegration.IntegratorAgent.Tests
{
    /// <summary>
    /// Integrate(string, string) and Validate: the synchronous HTTP integration.
    /// </summary>
    public class HttpIntegrationTests
    {
        /// <summary>
        /// Each tuple adds one validator, which reuses the setting's module file. Its Order value,
        /// not its position in the list, decides when it runs.
        /// </summary>
        private static Stored.ExternalIntegrationSettings SaveHttpSetting(params (int Order, BaseStateEnum State, string Validator)[] validators)
        {
            var setting = TestStore.Setting(1, "SUBMIT", Stored.IntegrationTypeEnum.HTTP);
            foreach (var (order, state, validator) in validators)
            {
                setting.SettingsOrdering.Add(new Stored.ExternalIntegrationSettingsOrdering
                {
                    Order = order,
                    ExternalIntegrationSettingsValidator = new Stored.ExternalIntegrationSettingsValidator { ActivationState = state, IntegrationModulePath = setting.IntegrationModulePath, IntegrationModuleName = validator }
                });
            }
            TestStore.Save(setting);
            return setting;
        }

        [Fact]
        public void ProgramSendsValidDataAndFinishesTheItem()
        {
            TestStore.Create();
            var setting = SaveHttpSetting((1, BaseStateEnum.Active, "Stubs.Plugins.XmlWellFormedValidator"));
            setting.EndpointURL = TestStore.Folder;
            // This points the module, the result handler and the first validator at the sample
            // plug-ins in Stubs.dll, then saves again to overwrite the defaults saved above.
            setting.IntegrationModulePath = setting.InterfaceIntegrationResultPath = setting.SettingsOrdering[0].ExternalIntegrationSettingsValidator.IntegrationModulePath = "Stubs.dll";
            setting.IntegrationModuleName = "Stubs.Plugins.FolderDeliveryModule";
            setting.InterfaceIntegrationResultName = "Stubs.Plugins.FolderResultHandler";
            TestStore.Save(setting);

            // Two arguments take the synchronous path; Main returns 0 only when result.Success is
            // true.
            Assert.Equal(0, Program.Main(new[] { "SUBMIT", "<offer />" }));

            var item = TestStore.Reload(1);
            Assert.Equal(IntegrationStateEnum.Finished, item.State);
            Assert.Equal("Marketplace", item.From);
            // 1-SUBMIT.xml is the name FolderDeliveryModule builds from item id 1 and SUBMIT, and
            // it returns that name as ResponseConnect; the <string> wrapper is how XmlSerializer
            // writes a lone string.
            Assert.Contains("<string>1-SUBMIT.xml</string>", item.Response);
            Assert.NotNull(item.ResponseDate);
            Assert.Equal("<offer />", File.ReadAllText(Path.Combine(TestStore.Folder, "1-SUBMIT.xml")));
            // FolderResultHandler writes 1.txt for item 1, so this checks that the result handler
            // ran.
            Assert.True(File.Exists(Path.Combine(TestStore.Folder, "1.txt")));
        }

        [Fact]
        public void ValidatorsRunInOrderSkipInactiveAndStopAtTheFirstFailure()
        {
            TestStore.Create();
            // The orders are 2, 0, 1 and 3. Sorted, 0 is inactive and skipped, 1 passes, 2 fails,
            // and 3 never runs, which gives exactly Passing then Failing below.
            SaveHttpSetting(
                (2, BaseStateEnum.Active, typeof(FailingValidator).FullName),
                (0, BaseStateEnum.Inactive, typeof(FailingValidator).FullName),
                (1, BaseStateEnum.Active, typeof(PassingValidator).FullName),
                (3, BaseStateEnum.Active, typeof(PassingValidator).FullName));

            var result = new IntegratorAgent().Integrate("<offer />", "SUBMIT");

            Assert.Equal(new[] { "Passing", "Failing" }, TestValidators.Calls);
            Assert.Equal(0, ScriptedModule.Calls);
            Assert.False(result.Success);
            var item = TestStore.Reload(1);
            Assert.Equal(IntegrationStateEnum.Failed, item.State);
            Assert.Equal("WRONG_PARAMETERS_TYPE_OR_MISSING: rejected", item.ErrorMessage);
            Assert.Single(RecordingHandler.Results);
        }

        /// <summary>
        /// A ConnectException keeps its code and messages. A plain message equal to a code name
        /// yields that bare code, since GetErrorMessage prints the code alone when both lists are
        /// empty. Any other message becomes INTERNAL_PROCESSING_ERROR with the message appended.
        /// </summary>
        [Theory]
        [InlineData(null, "WRONG_PARAMETERS_TYPE_OR_MISSING: price missing")]
        [InlineData("WRONG_PARAMETERS_TYPE_OR_MISSING", "WRONG_PARAMETERS_TYPE_OR_MISSING")]
        [InlineData("disk full", "INTERNAL_PROCESSING_ERROR: disk full")]
        public void ModuleExceptionsBecomeErrorCodes(string thrownMessage, string expectedError)
        {
            TestStore.Create();
            SaveHttpSetting();
            ScriptedModule.Behaviour = (i, s) => throw (thrownMessage == null
                ? new ConnectException(ExternalIntegrationErrorCodes.WRONG_PARAMETERS_TYPE_OR_MISSING, new List<string> { "price missing" })
                : new Exception(thrownMessage));

            var result = new IntegratorAgent().Integrate("<offer />", "SUBMIT");

            Assert.False(result.Success);
            Assert.Equal(expectedError, result.ErrorMessagesConnect.GetErrorMessage());
            var item = TestStore.Reload(1);
            Assert.Equal(IntegrationStateEnum.Failed, item.State);
            // The item's ErrorMessage holds the full trace text, equal to result.StackTrace and
            // naming ScriptedModule, not the short coded form.
            Assert.Equal(result.StackTrace, item.ErrorMessage);
            Assert.Contains(nameof(ScriptedModule), item.ErrorMessage);
        }

        [Fact]
        public void OperationWithoutSettingsFailsWithMissingParameters()
        {
            TestStore.Create();
            SaveHttpSetting();

            // WITHDRAW matches no saved setting. The run still persists item 1 as Failed, and no
            // module runs.
            var result = new IntegratorAgent().Integrate("<offer />", "WITHDRAW");

            Assert.False(result.Success);
            Assert.Equal(ExternalIntegrationErrorCodes.WRONG_PARAMETERS_TYPE_OR_MISSING, result.ErrorMessagesConnect.Code);
            Assert.Equal(IntegrationStateEnum.Failed, TestStore.Reload(1).State);
            Assert.Equal(0, ScriptedModule.Calls);
        }
    }
}
