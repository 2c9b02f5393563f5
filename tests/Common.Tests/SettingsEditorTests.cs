/*
 * xUnit tests that run SettingsEditor against the test host's own executable configuration file,
 * covering app settings, connection strings and WCF service model sections. Each test writes
 * through the editor and then reads the result back, either through the editor or through
 * ServiceModel(). The connection string test writes the previous value back at the end.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using Xunit;

namespace Common.Tests
{
    public class SettingsEditorTests
    {
        /// <summary>
        /// Opens the executable configuration again on each call, so assertions read the section
        /// group as it was saved.
        /// </summary>
        private static ServiceModelSectionGroup ServiceModel()
        {
            return ServiceModelSectionGroup.GetSectionGroup(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None));
        }

        [Fact]
        public void ReadSettingCreatesItsDefaultAndWriteSettingChangesIt()
        {
            var editor = new SettingsEditor();
            Assert.Equal("first", editor.ReadSetting("TestSetting", "first"));
            // The new default "second" is ignored because the first read already stored "first".
            Assert.Equal("first", editor.ReadSetting("TestSetting", "second"));
            editor.WriteSetting("TestSetting", "third");
            Assert.Equal("third", editor.ReadSetting("TestSetting", "second"));
        }

        [Fact]
        public void ConnectionStringsAreBuiltWrittenAndRead()
        {
            var editor = new SettingsEditor();
            var sql = editor.GenerateSqlConnection(Constants.ElementSqlConnection, "PC1", "SQLEXPRESS", "1433", true);
            // The machine name, then the instance after a backslash, then the port after a comma:
            // PC1, SQLEXPRESS and 1433 give PC1\SQLEXPRESS,1433.
            Assert.Equal(@"PC1\SQLEXPRESS,1433", SettingsEditor.ReturnSqlDataSource(sql));
            Assert.Contains("Initial Catalog=IMS", sql);
            Assert.Contains("User ID=sa", sql);

            // With an empty port the comma part is dropped, and false switches the string to
            // integrated security instead of the sa login.
            var integrated = editor.GenerateSqlConnection(Constants.ElementSqlConnection, "PC1", "SQLEXPRESS", "", false);
            Assert.Equal(@"PC1\SQLEXPRESS", SettingsEditor.ReturnSqlDataSource(integrated));
            Assert.Contains("Integrated Security=True", integrated);

            // The entity string wraps the SQL string, so the same data source appears inside it.
            var entity = editor.GenerateEntityConnection(Constants.ElementImsEntities, sql);
            Assert.Contains("metadata=res://*/IMS.csdl", entity);
            Assert.Contains(@"PC1\SQLEXPRESS,1433", entity);

            // Keeps the current value so it can be written back once the round trip is checked.
            var original = editor.ReadConnectionString(Constants.ElementSqlConnection);
            editor.WriteConnectionString(Constants.ElementSqlConnection, sql);
            Assert.Equal(sql, editor.ReadConnectionString(Constants.ElementSqlConnection));
            editor.WriteConnectionString(Constants.ElementSqlConnection, original);
        }

        [Fact]
        public void WriteWCFServiceConfigSettingMovesTheHostedService()
        {
            // One address becomes both the first endpoint address and the host's first base
            // address.
            new SettingsEditor().WriteWCFServiceConfigSetting(Constants.ThinDataServiceName, "net.tcp://server3:9100/ThinDataService");

            var service = ServiceModel().Services.Services[Constants.ThinDataServiceName];
            Assert.Equal("net.tcp://server3:9100/ThinDataService", service.Endpoints[0].Address.ToString());
            Assert.Equal("net.tcp://server3:9100/ThinDataService", service.Host.BaseAddresses[0].BaseAddress);
        }

        [Fact]
        public void WriteCertificationDataAddsTheBehaviourAndTransportSecurity()
        {
            var editor = new SettingsEditor();
            editor.ResetSettingsEditor();
            editor.WriteCertificationData(new List<string> { "DataServices.NotConfigured" });

            var serviceModel = ServiceModel();
            Assert.True(serviceModel.Behaviors.ServiceBehaviors.ContainsKey("HostedCertBehavior"));
            // Single() throws unless the reset left exactly one netTcp binding.
            var binding = serviceModel.Bindings.NetTcpBinding.Bindings.Cast<NetTcpBindingElement>().Single();
            Assert.Equal(SecurityMode.Transport, binding.Security.Mode);
            Assert.Equal(TcpClientCredentialType.Certificate, binding.Security.Transport.ClientCredentialType);
        }
    }
}
