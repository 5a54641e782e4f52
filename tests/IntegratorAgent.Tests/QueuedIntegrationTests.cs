/*
 * Drives IntegratorAgent.Integrate on persisted queued items and checks the stored outcome. Each
 * test builds a fresh store with TestStore.Create, saves a setting, and scripts the result through
 * ScriptedModule.Behaviour. It then reloads the item to check its state, counters, copied data and
 * what RecordingHandler received. One test instead runs Program.Main against a stubs assembly that
 * delivers into a folder and writes a handler file. The static plugin state is reset only by
 * Create, so each test calls Create before anything else.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ExternalIntegration.InterfaceIntegrationResult.v1;
using Fenlalio.CommonLibrary.Entities.Communications;
using Xunit;

namespace ExternalIntegration.IntegratorAgent.Tests
{
    /// <summary>
    /// Integrate(long): processing a queued item.
    /// </summary>
    public class QueuedIntegrationTests
    {
        /// <summary>
        /// Integrate takes only an id, so the item is read back from the store to see what the
        /// agent persisted; the passed instance is not reread.
        /// </summary>
        private static PlatformExternalItem Run(PlatformExternalItem item)
        {
            new IntegratorAgent().Integrate(item.Id);
            return TestStore.Reload(item.Id);
        }

        [Fact]
        public void ProgramDeliversOneItemAndSchedulesTheRetryOfAnother()
        {
            TestStore.Create();
            var setting = TestStore.Setting(1);
            // The outbox folder does not exist yet, so the first run below fails delivery and the
            // second run succeeds once the folder is created.
            setting.EndpointURL = Path.Combine(TestStore.Folder, "outbox");
            setting.IntegrationModulePath = setting.InterfaceIntegrationResultPath = "Stubs.dll";
            setting.IntegrationModuleName = "Stubs.Plugins.FolderDeliveryModule";
            setting.InterfaceIntegrationResultName = "Stubs.Plugins.FolderResultHandler";
            setting.FastRetryCounter = 2;
            setting.FastRetryDelay = 60;
            TestStore.Save(setting);
            var delivered = TestStore.Item(1);
            var failing = TestStore.Item(null);

            // This item names no setting, so the agent looks setting 1 up. Delivery into the
            // missing outbox then fails, which leaves a retry scheduled.
            Program.Main(new[] { failing.Id.ToString() });
            Directory.CreateDirectory(setting.EndpointURL);
            Program.Main(new[] { delivered.Id.ToString() });

            var stored = TestStore.Reload(delivered.Id);
            Assert.Equal(IntegrationStateEnum.Finished, stored.State);
            // The delivery module names its file from the item id and operation, and the handler
            // writes the id, state and identifier to a text file in the store folder.
            Assert.Equal($"{delivered.Id}-PUBLISH.xml", stored.ExternalIdentifier);
            Assert.Equal($"{delivered.Id} Enqueued {stored.ExternalIdentifier}", File.ReadAllText(Path.Combine(TestStore.Folder, $"{delivered.Id}.txt")));
            stored = TestStore.Reload(failing.Id);
            Assert.Equal(IntegrationStateEnum.WaitingRetry, stored.State);
            // One failure, counted against FastRetryCounter 2, leaves the item waiting for a retry
            // with the counter raised from 0 to 1.
            Assert.Equal(1, stored.RetryCounter);
            Assert.Contains("outbox", stored.ErrorMessage);
        }

        [Fact]
        public void SuccessCopiesTheListedDataAndWaitsForTheCallback()
        {
            TestStore.Create();
            var setting = TestStore.Setting(1);
            setting.CallbackEndpointURL = "callback";
            TestStore.Save(setting);
            var item = TestStore.Item(1);
            // This earlier error message is expected to be cleared by a successful run.
            item.ErrorMessage = "earlier failure";
            // An item that names its setting needs no catalog version.
            item.CatalogVersion = null;
            item.Persist();
            ScriptedModule.Behaviour = (i, s) => new IntegrationResult
            {
                Success = true,
                Data = new Dictionary<string, object> { { "ExternalIdentifier", "E1" }, { "Message", "queued" }, { "VisibleinManager", true }, { "Unlisted", "x" } }
            };

            var stored = Run(item);

            // The setting has a CallbackEndpointURL, so success ends in WaitingCallback instead of
            // Finished.
            Assert.Equal(IntegrationStateEnum.WaitingCallback, stored.State);
            Assert.Equal("E1", stored.ExternalIdentifier);
            Assert.Equal("queued", stored.Message);
            Assert.True(stored.VisibleInManager);
            Assert.Null(stored.ErrorMessage);
            // The handler receives the item after the result data has been copied onto it.
            Assert.Equal("E1", Assert.Single(RecordingHandler.Results).Item.ExternalIdentifier);
        }

        /// <summary>
        /// Worked rows: counter 0 is under FastRetryCounter 2, so the delay is FastRetryDelay 10 s.
        /// Counter 3 is past the fast retries, so the delay is SlowRetryDelay 2 s. With no slow
        /// delay, it falls back to RetryTimePeriodSeconds 1000 from Create's defaults.
        /// </summary>
        [Theory]
        [InlineData(2, 0, 10)]
        [InlineData(2, 3, 2)]
        [InlineData(null, 3, 1000)]
        public void FailureSchedulesTheRetryByTheCounters(int? slowRetryDelay, int retryCounter, int expectedDelay)
        {
            TestStore.Create();
            var setting = TestStore.Setting(1);
            setting.FastRetryCounter = 2;
            setting.FastRetryDelay = 10;
            setting.SlowRetryCounter = 6;
            setting.SlowRetryDelay = slowRetryDelay;
            TestStore.Save(setting);
            ScriptedModule.Behaviour = (i, s) => new IntegrationResult { Success = false, ErrorMessage = "timeout" };
            // The retry date must lie between this start time plus the delay and the end time plus
            // the delay. ToUniversalTime lets a local stored date compare with these UTC bounds.
            var before = DateTime.UtcNow;

            var stored = Run(TestStore.Item(1, retryCounter: retryCounter));

            Assert.Equal(IntegrationStateEnum.WaitingRetry, stored.State);
            Assert.Equal(retryCounter + 1, stored.RetryCounter);
            Assert.InRange(stored.RetryDate.Value.ToUniversalTime(), before.AddSeconds(expectedDelay), DateTime.UtcNow.AddSeconds(expectedDelay));
            // A scheduled retry does not hand the result to the handler.
            Assert.Empty(RecordingHandler.Results);
        }

        /// <summary>
        /// Rows in order: an ERROR: prefix fails at once at counter 3. With fast 2 and slow 4, a
        /// timeout at counter 3 returns to Created, but at counter 5 it fails. A received Response
        /// returns the item to Created even at counter 0. A JOUE item fails on its first error.
        /// </summary>
        [Theory]
        [InlineData("PLACE", 3, "ERROR: refused", false, IntegrationStateEnum.Failed)]
        [InlineData("PLACE", 3, "timeout", false, IntegrationStateEnum.Created)]
        [InlineData("PLACE", 5, "timeout", false, IntegrationStateEnum.Failed)]
        [InlineData("PLACE", 0, "timeout", true, IntegrationStateEnum.Created)]
        [InlineData("JOUE", 0, "timeout", false, IntegrationStateEnum.Failed)]
        public void FailureEndsRetryingAtTheLimitsOnAResponseOrForJoue(string integrationName, int retryCounter, string error, bool responseReceived, IntegrationStateEnum expected)
        {
            TestStore.Create();
            var setting = TestStore.Setting(1);
            setting.FastRetryCounter = 2;
            setting.FastRetryDelay = 10;
            setting.SlowRetryCounter = 4;
            setting.SlowRetryDelay = 20;
            TestStore.Save(setting);
            ScriptedModule.Behaviour = (i, s) => new IntegrationResult
            {
                Success = false,
                ErrorMessage = error,
                Data = responseReceived ? new Dictionary<string, object> { { "Response", "REFUSED" } } : null
            };

            var stored = Run(TestStore.Item(1, integrationName, retryCounter));

            Assert.Equal(expected, stored.State);
            // The module's error text is stored unchanged in every row.
            Assert.Equal(error, stored.ErrorMessage);
            // Only the Failed outcome passes the result to the handler.
            Assert.Equal(expected == IntegrationStateEnum.Failed ? 1 : 0, RecordingHandler.Results.Count);
        }

        /// <summary>
        /// Setting 1 names FOLLOW_UP as its next state, and setting 2 is that operation. The item
        /// moves to setting 2 when an identifier other than GEN_PREVIEW comes back and IsRecurrent
        /// is absent, null or true. It stays on setting 1 otherwise. JOUE items move only when
        /// ExternalIntegrationJOUE is "true".
        /// </summary>
        [Theory]
        [InlineData("PLACE", "E1", null, "false", 2L)]
        [InlineData("PLACE", "E1", true, "false", 2L)]
        [InlineData("PLACE", "E1", false, "false", 1L)]
        [InlineData("PLACE", "E1", "no key", "false", 2L)]
        [InlineData("PLACE", "GEN_PREVIEW", null, "false", 1L)]
        [InlineData("PLACE", null, null, "false", 1L)]
        [InlineData("JOUE", "E1", null, "false", 1L)]
        [InlineData("JOUE", "E1", null, "true", 2L)]
        public void DeliveryMovesTheItemToTheNextStateSetting(string integrationName, string externalIdentifier, object isRecurrent, string joueEnabled, long expectedSetting)
        {
            // The tuple overrides or adds one app setting next to Create's defaults.
            TestStore.Create(("ExternalIntegrationJOUE", joueEnabled));
            var setting = TestStore.Setting(1);
            setting.NextStateSetting = "FOLLOW_UP";
            TestStore.Save(setting);
            TestStore.Save(TestStore.Setting(2, "FOLLOW_UP"));
            var data = new Dictionary<string, object>();
            // The "no key" row leaves IsRecurrent out of the data entirely, which is distinct from
            // storing a null value under the key.
            if (!Equals(isRecurrent, "no key"))
            {
                data["IsRecurrent"] = isRecurrent;
            }
            if (externalIdentifier != null)
            {
                data["ExternalIdentifier"] = externalIdentifier;
            }
            ScriptedModule.Behaviour = (i, s) => new IntegrationResult { Success = true, Data = data };

            var stored = Run(TestStore.Item(1, integrationName));

            Assert.Equal(IntegrationStateEnum.Finished, stored.State);
            Assert.Equal(expectedSetting, stored.ExternalIntegrationSetting);
        }

        [Fact]
        public void IgnoredItemGoesBackToCreatedAndNothingElse()
        {
            TestStore.Create();
            TestStore.Save(TestStore.Setting(1));
            // Ignoring puts the item back to Created, keeps RetryCounter 2, drops the returned
            // error message and skips the handler.
            ScriptedModule.Behaviour = (i, s) => new IntegrationResult { IgnoreIntegration = true, ErrorMessage = "ignored" };

            var stored = Run(TestStore.Item(1, retryCounter: 2));

            Assert.Equal(IntegrationStateEnum.Created, stored.State);
            Assert.Equal(2, stored.RetryCounter);
            Assert.Null(stored.ErrorMessage);
            Assert.Empty(RecordingHandler.Results);
        }

        [Fact]
        public void MissingSettingsFailTheItemWithTheLookupParameters()
        {
            TestStore.Create();
            // With no setting id and the item data matching no saved setting, the lookup fails
            // before the module is called. The message names the internal id, integration name and
            // operation.
            var item = TestStore.Item(null);
            item.InternalIdentifier = "N-1";
            item.Persist();

            var stored = Run(item);

            Assert.Equal(0, ScriptedModule.Calls);
            Assert.Equal(IntegrationStateEnum.Created, stored.State);
            Assert.Equal("Unable to find settings for the following parameters: RequestUniqueIdentifier = N-1, IntegrationType = PLACE and OperationUniqueName = PUBLISH.", stored.ErrorMessage);
        }

        [Fact]
        public void HandlerFailureKeepsTheResultAndTheNextRunReplaysIt()
        {
            TestStore.Create();
            TestStore.Save(TestStore.Setting(1));
            // The module asks to move the item to setting 2. That move is applied only when the
            // handler succeeds.
            ScriptedModule.Behaviour = (i, s) => new IntegrationResult { Success = true, Data = new Dictionary<string, object> { { "ExternalIdentifier", "E1" }, { "ExternalIntegrationSetting", 2L } } };
            RecordingHandler.Throw = true;
            var item = TestStore.Item(1);

            var stored = Run(item);

            Assert.Equal(IntegrationStateEnum.Created, stored.State);
            // A handler failure counts as one retry and keeps setting 1. The module result is
            // serialized as key/value XML into ContextData.
            Assert.Equal(1, stored.RetryCounter);
            Assert.Equal(1L, stored.ExternalIntegrationSetting);
            Assert.Contains("handler down", stored.ErrorMessage);
            Assert.Contains("<Item><Key>ExternalIdentifier</Key><Value>E1</Value></Item>", stored.ContextData);

            RecordingHandler.Throw = false;
            // The second run does not call Create, so Calls still counts the first run. A Calls
            // value of 1 shows the result was replayed from ContextData without running the module
            // again.
            stored = Run(item);

            Assert.Equal(1, ScriptedModule.Calls);
            Assert.Equal(IntegrationStateEnum.Finished, stored.State);
            Assert.Equal(2L, stored.ExternalIntegrationSetting);
            Assert.Equal("E1", Assert.Single(RecordingHandler.Results).Item.ExternalIdentifier);
        }

        [Fact]
        public void ReplayReadsBackMarkupAndANullIsRecurrent()
        {
            TestStore.Create();
            var setting = TestStore.Setting(1);
            setting.NextStateSetting = "FOLLOW_UP";
            TestStore.Save(setting);
            TestStore.Save(TestStore.Setting(2, "FOLLOW_UP"));
            // Markup characters and a null IsRecurrent must survive the XML round trip through
            // ContextData; the null still allows the move to FOLLOW_UP.
            ScriptedModule.Behaviour = (i, s) => new IntegrationResult { Success = true, Data = new Dictionary<string, object> { { "ExternalIdentifier", "<E1> & 2" }, { "IsRecurrent", null } } };
            RecordingHandler.Throw = true;
            var item = TestStore.Item(1);
            Run(item);
            RecordingHandler.Throw = false;

            var stored = Run(item);

            Assert.Equal(IntegrationStateEnum.Finished, stored.State);
            Assert.Equal("<E1> & 2", stored.ExternalIdentifier);
            Assert.Equal(2L, stored.ExternalIntegrationSetting);
        }

        [Fact]
        public void FailedItemSendsTheSystemNotification()
        {
            TestStore.Create(("SystemNotificationEnabled", "true"));
            TestStore.Save(TestStore.Setting(1));
            ScriptedModule.Behaviour = (i, s) => new IntegrationResult { Success = false, ErrorMessage = "ERROR: refused" };
            var output = new StringWriter();
            // The notification is read from Console.Out. The finally block restores the writer so
            // a failing run cannot leave later tests writing into this buffer.
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                // Counter 5 with an ERROR: prefix makes the item Failed, which triggers the
                // notification.
                Run(TestStore.Item(1, retryCounter: 5));
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.Contains("System notification: [Alnedex - Warning] - A PlatformExternalItem is in failed state! <b>Error Message:</b><br><br>ERROR: refused", output.ToString());
        }
    }
}
