using System;
using System.Configuration;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel.Configuration;
using System.Text;
using System.Windows.Forms;
using Data247;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Common.Tests
{
    public class MethodsTests
    {
        [DataContract]
        public class Contract
        {
            [DataMember]
            public string Name { get; set; }
        }

        [Fact]
        public void XmlRoundTripAndUnreadableXmlGivesANewObject()
        {
            var filter = new DashboardFilter { FilterName = Constants.FilterDays, FilterValue = "7" };
            var back = Methods.DeserializeXMLToObject<DashboardFilter>(Methods.SerializeObjectToXML(filter));
            Assert.Equal(Constants.FilterDays, back.FilterName);
            Assert.Equal("7", back.FilterValue);
            // Truncated XML does not throw; it yields a new DashboardFilter whose FilterName is
            // null.
            Assert.Null(Methods.DeserializeXMLToObject<DashboardFilter>("<DashboardFilter").FilterName);
        }

        [Fact]
        public void CompressAndDecompress()
        {
            // The input is the 16-byte phrase repeated 200 times, or 3200 bytes; the repetition is
            // what lets the compressed form come out shorter.
            var data = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("backup log line ", 200)));
            var compressed = Methods.Compress(data);
            Assert.True(compressed.Length < data.Length);
            Assert.Equal(data, Methods.Decompress(compressed));
        }

        [Fact]
        public void BinaryRoundTrip()
        {
            // FilterValue holds an int here and a string in the XML test, and the binary round
            // trip gives back the int 42.
            var filter = new DashboardFilter { FilterName = Constants.FilterCarrier, FilterValue = 42 };
            var back = (DashboardFilter) Methods.DeserializeByteArrayToObject(Methods.SerializeObjectToByteArray(filter));
            Assert.Equal(Constants.FilterCarrier, back.FilterName);
            Assert.Equal(42, back.FilterValue);
        }

        [Fact]
        public void DataContractRoundTripAndUnreadableBytesGiveANewInstance()
        {
            var bytes = Methods.SerializeDataContractObjectToByteArray(new Contract { Name = "ims" });
            Assert.Equal("ims", ((Contract) Methods.DeserializeDataContractByteArrayToObject(typeof(Contract), bytes)).Name);

            // Bytes that are not a serialized contract give a new Contract with Name null rather
            // than an exception.
            var fresh = Methods.DeserializeDataContractByteArrayToObject(typeof(Contract), Encoding.UTF8.GetBytes("not a contract"));
            Assert.Null(Assert.IsType<Contract>(fresh).Name);
        }

        /// <summary>
        /// Eleven digits starting with 1 lose the 1; seven digits come back bare. Digits beyond ten
        /// follow an x, at most six of them: 5551234567123456789 has nine extra digits and keeps
        /// 123456.
        /// </summary>
        [Theory]
        [InlineData("1 (555) 123-4567", "(555)123-4567")]
        [InlineData("555-1234", "5551234")]
        [InlineData("555123456789", "(555)123-4567x89")]
        [InlineData("5551234567123456789", "(555)123-4567x123456")]
        [InlineData("", "")]
        public void MaskPhoneNumber(string phoneNumber, string masked)
        {
            Assert.Equal(masked, Methods.MaskPhoneNumber(phoneNumber));
        }

        [Fact]
        public void PhoneFormattingIsRemoved()
        {
            Assert.Equal("5551234567", Methods.RemovePhoneFormatting("(555)123-4567"));
            // Plus sign, parentheses, space and dots are all stripped, leaving only the digits.
            Assert.Equal("5551234567", Methods.RemoveNonDigitValues("+(555) 123.4567"));
            Assert.Equal("abc", Methods.ProcessStringWithLimitedLength("abcdef", 3));
        }

        [Fact]
        public void Data247GivesTheSmsAddressOfAKnownNumberOnly()
        {
            var port = BackupMethodsTests.FreePort();
            using (new Data247Service(port))
            {
                new SettingsEditor().WriteSetting(Constants.ElementData247Address, string.Format("http://127.0.0.1:{0}/v/2.0", port));
                Assert.Equal("5551234567@txt.carrier-one.example", Methods.Data247("(555)123-4567"));
                Assert.Equal(string.Empty, Methods.Data247("(555)999-0000"));
            }
        }

        [Fact]
        public void WriteWCFConfigSettingUpdatesAnEndpointAndAddsAMissingOne()
        {
            Methods.WriteWCFConfigSetting("NetTcpBinding_ILogin", "server1", 8000);
            Methods.WriteWCFConfigSetting("NetTcpBinding_IOrders", "server2", 8001);
            Methods.WriteWCFConfigSetting("NetTcpBinding_IInvoice", "server2", 8002);

            // The config file is reopened from disk, so the assertions see what
            // WriteWCFConfigSetting saved rather than any cached section.
            var endpoints = ServiceModelSectionGroup.GetSectionGroup(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None))
                                                    .Client.Endpoints.Cast<ChannelEndpointElement>().ToDictionary(e => e.Name);
            Assert.Equal("net.tcp://server1:8000/Login/", endpoints["NetTcpBinding_ILogin"].Address.ToString());
            var added = endpoints["NetTcpBinding_IOrders"];
            Assert.Equal("net.tcp://server2:8001/Orders/", added.Address.ToString());
            Assert.Equal("OrdersProxy.IOrders", added.Contract);
            Assert.Equal("NetTcpBinding_StreamBinding", added.BindingConfiguration);
            Assert.Equal("InvoiceProxy.IInvoice", endpoints["NetTcpBinding_IInvoice"].Contract);
        }

        [Fact]
        public void InvokeMethodRunsOnlyWhenAllowedAndTheHandleExists()
        {
            var runs = 0;
            Action run = () => runs++;
            using (var control = new Control())
            {
                Constants.AllowInvoke = true;
                // The first call finds no window handle yet and runs nothing; reading
                // control.Handle on the next line creates one.
                Methods.InvokeMethod(run, control);
                Assert.NotEqual(IntPtr.Zero, control.Handle);
                Constants.AllowInvoke = false;
                // Blocked by AllowInvoke being false. Only the third call, allowed and with a
                // handle, runs, which gives the count of 1; AllowInvoke is left true afterwards.
                Methods.InvokeMethod(run, control);
                Constants.AllowInvoke = true;
                Methods.InvokeMethod(run, control);
            }
            Assert.Equal(1, runs);
        }
    }
}
