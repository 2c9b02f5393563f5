/*
 * Checks that ChannelFactory loads SettingsEditor from the name "Common.SettingsEditor", returns
 * null for a name it cannot load, and throws FileNotFoundException for ThinService when that
 * service's DLL is absent.
 */
using System.IO;
using Xunit;

namespace Common.Tests
{
    public class ChannelFactoryTests
    {
        [Fact]
        public void CreateClassInstanceLoadsAClassByItsDllName()
        {
            Assert.IsType<SettingsEditor>(ChannelFactory.CreateClassInstance("Common.SettingsEditor"));
            Assert.Null(ChannelFactory.CreateClassInstance("Missing.Service"));
        }

        [Fact]
        public void CreateServiceInstanceFailsWithoutTheServiceDlls()
        {
            Assert.Throws<FileNotFoundException>(() => ChannelFactory.CreateServiceInstance(Constants.ServiceNames.ThinService));
        }
    }
}
