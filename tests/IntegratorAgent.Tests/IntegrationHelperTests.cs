/*
 * Tests how stored integration records are mapped onto the module-side model. One test runs the
 * whole agent and inspects the settings the scripted module was handed, while the others call
 * IntegrationHelper's static mappers directly without a store. Enum values are expected to map by
 * name and fall back to a fixed default when no match exists. Type-name parsing is expected to be
 * case-sensitive. Authentication is expected to map only when its id is set, and null or empty
 * passwords are expected to stay null instead of being decrypted.
 */
using ExternalIntegration.InterfaceIntegrationResult.v1;
using ExternalIntegration.InterfaceModule;
using Xunit;
using Stored = NextWay.Entities.Marketplace.ExternalIntegration;
using StoredState = Fenlalio.CommonLibrary.Entities.Communications.IntegrationStateEnum;

namespace ExternalIntegration.IntegratorAgent.Tests
{
    /// <summary>
    /// IntegrationHelper: the stored records mapped onto the module model.
    /// </summary>
    public class IntegrationHelperTests
    {
        [Fact]
        public void ModuleSeesTheStoredPasswordsDecrypted()
        {
            // Create writes the same CryptoKey that Encrypt uses, so the agent can decrypt the
            // passwords stored below.
            TestStore.Create();
            var setting = TestStore.Setting(1);
            setting.FastRetryCounter = 3;
            setting.AuthenticationSettingsId = 7;
            // Both passwords are stored encrypted; the assertions show the module receives them as
            // plaintext in the Decrypted properties.
            setting.AuthenticationSettings = new Stored.ExternalIntegrationAuthentication { Id = 7, UserName = "user", Password = TestStore.Encrypt("s3cret"), CertificatePassword = TestStore.Encrypt("cert-pass") };
            TestStore.Save(setting);
            ScriptedModule.Behaviour = (i, s) => new IntegrationResult { Success = true };

            // Integrate resolves setting 1 for the item and calls ScriptedModule, which keeps the
            // mapped settings in LastSettings.
            new IntegratorAgent().Integrate(TestStore.Item(1).Id);

            var seen = ScriptedModule.LastSettings;
            Assert.Equal(IntegrationTypeEnum.PLACE, seen.Type);
            Assert.Equal(3, seen.FastRetryCounter);
            Assert.Equal("user", seen.AuthenticationSettings.UserName);
            Assert.Equal("s3cret", seen.AuthenticationSettings.PasswordDecrypted);
            Assert.Equal("cert-pass", seen.AuthenticationSettings.CertificatePasswordDecrypted);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("")]
        public void EmptyPasswordsAreNotDecrypted(string password)
        {
            // No store is needed here, because the mapper is called directly on an unsaved record.
            var authentication = IntegrationHelper.GetExternalIntegrationAuthentication(new Stored.ExternalIntegrationAuthentication { Password = password, CertificatePassword = password });

            Assert.Null(authentication.PasswordDecrypted);
            Assert.Null(authentication.CertificatePasswordDecrypted);
        }

        [Fact]
        public void AuthenticationIsMappedOnlyWhenItsIdIsSet()
        {
            var setting = TestStore.Setting(1);
            // AuthenticationSettingsId is left unset, so the mapper returns no authentication even
            // though the object is present; the id decides, not the navigation property.
            setting.AuthenticationSettings = new Stored.ExternalIntegrationAuthentication { UserName = "user" };

            Assert.Null(IntegrationHelper.GetExternalIntegrationSettings(setting).AuthenticationSettings);
        }

        [Theory]
        [InlineData(StoredState.Rejected, IntegrationStateEnum.Rejected)]
        [InlineData(StoredState.Finished, IntegrationStateEnum.Enqueued)]
        public void StatesMapByNameElseToEnqueued(StoredState stored, IntegrationStateEnum expected)
        {
            // Finished has no module state of the same name, so it is expected to fall back to
            // Enqueued.
            Assert.Equal(expected, IntegrationHelper.GetIntegrationState(stored));
        }

        [Theory]
        [InlineData(Stored.IntegrationTypeEnum.JOUE, IntegrationTypeEnum.JOUE)]
        [InlineData(Stored.IntegrationTypeEnum.HTTP, IntegrationTypeEnum.CONNECT)]
        public void TypesMapByNameElseToConnect(Stored.IntegrationTypeEnum stored, IntegrationTypeEnum expected)
        {
            // HTTP has no module counterpart and is expected to map to CONNECT.
            Assert.Equal(expected, IntegrationHelper.GetIntegrationType(stored));
        }

        [Theory]
        [InlineData("TSYSTEMS", Stored.IntegrationTypeEnum.TSYSTEMS)]
        [InlineData("tsystems", Stored.IntegrationTypeEnum.CONNECT)]
        [InlineData(null, Stored.IntegrationTypeEnum.CONNECT)]
        public void TypeNamesMatchExactlyElseConnect(string name, Stored.IntegrationTypeEnum expected)
        {
            // Matching is exact: the lower-case spelling and null both fall back to CONNECT.
            Assert.Equal(expected, IntegrationHelper.GetIntegrationType(name));
        }
    }
}
