/*
 * Static helpers for a Windows Forms client: XML, binary and data-contract serialization, Deflate
 * compression, rewriting WCF client endpoints in the executable's config file, an HTTP phone
 * lookup, phone-number formatting, and running delegates on a control's thread. Most methods stand
 * alone, but MaskPhoneNumber builds on RemoveNonDigitValues and ProcessStringWithLimitedLength.
 * Data247 relies on RemovePhoneFormatting and SettingsEditor, and WriteWCFConfigSetting falls back
 * to CreateNewEndpoint. The XML and data-contract readers return a default-constructed instance
 * instead of throwing, so a failed read looks like an empty object.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Odbc;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Xml.Linq;

namespace Common {
	public static class Methods {
		/// <summary>
		/// The serializer is built from the runtime type, so a derived object keeps its own
		/// members; a null argument throws at GetType.
		/// </summary>
		public static string SerializeObjectToXML(object objectToSerialize) {
			XmlSerializer xmlSerializer = new XmlSerializer(objectToSerialize.GetType());
			using (StringWriter textWriter = new StringWriter()) {
				xmlSerializer.Serialize(textWriter, objectToSerialize);
				return textWriter.ToString();
			}
		}

		public static T DeserializeXMLToObject<T>(string xml) {
			try {
				XmlSerializer xmlSerializer = new XmlSerializer(typeof (T));
				using (StringReader textReader = new StringReader(xml)) {
					return (T) xmlSerializer.Deserialize(textReader);
				}
			}
			catch {
				// Any failure, including malformed XML, is swallowed and replaced by a
				// parameterless-constructed T; a T without such a constructor makes this fallback
				// throw.
				return (T) Activator.CreateInstance(typeof (T));
			}
		}

		public static byte[] Compress(byte[] data) {
			using (MemoryStream outputStream = new MemoryStream()) {
				using (DeflateStream zip = new DeflateStream(outputStream, CompressionMode.Compress)) {
					zip.Write(data, 0, data.Length);
				}
				// The DeflateStream must be disposed before ToArray so its final block is flushed
				// into outputStream; reading inside the inner using would give truncated data.
				return outputStream.ToArray();
			}
		}

		public static byte[] Decompress(byte[] data) {
			using (MemoryStream outputStream = new MemoryStream()) {
				using (MemoryStream inputStream = new MemoryStream(data)) {
					using (DeflateStream zip = new DeflateStream(inputStream, CompressionMode.Decompress)) {
						// The compressed input's length is used as the copy buffer size.
						zip.CopyTo(outputStream, (int) zip.BaseStream.Length);
					}
				}
				return outputStream.ToArray();
			}
		}

		/// <summary>
		/// Null in gives null out; otherwise BinaryFormatter needs every object in the graph to be
		/// serializable.
		/// </summary>
		public static byte[] SerializeObjectToByteArray(object objectToSerialize) {
			byte[] serializedObject;
			if (objectToSerialize != null) {
				using (MemoryStream stream = new MemoryStream()) {
					BinaryFormatter formatter = new BinaryFormatter();
					formatter.Serialize(stream, objectToSerialize);
					serializedObject = stream.ToArray();
				}
			}
			else {
				return null;
			}
			return serializedObject;
		}

		public static object DeserializeByteArrayToObject(byte[] serializedObject) {
			object deserializedObject;
			if (serializedObject != null) {
				using (MemoryStream stream = new MemoryStream(serializedObject)) {
					BinaryFormatter formatter = new BinaryFormatter();
					deserializedObject = formatter.Deserialize(stream);
				}
			}
			else {
				return null;
			}
			return deserializedObject;
		}

		/// <summary>
		/// The runtime type is the contract, so DeserializeDataContractByteArrayToObject must be
		/// given that same type to read the bytes back.
		/// </summary>
		public static byte[] SerializeDataContractObjectToByteArray(object objectToSerialize) {
			byte[] serializedObject;
			if (objectToSerialize != null) {
				Type contractType = objectToSerialize.GetType();
				using (MemoryStream stream = new MemoryStream()) {
					DataContractSerializer formatter = new DataContractSerializer(contractType);
					formatter.WriteObject(stream, objectToSerialize);
					serializedObject = stream.ToArray();
				}
			}
			else {
				return null;
			}
			return serializedObject;
		}

		public static object DeserializeDataContractByteArrayToObject(Type type, byte[] serializedObject) {
			if (serializedObject != null) {
				using (MemoryStream stream = new MemoryStream(serializedObject)) {
					try {
						DataContractSerializer formatter = new DataContractSerializer(type);

						return formatter.ReadObject(stream);
					}
					catch (Exception) {
						// On any read failure a fresh instance of type is returned, so type needs
						// a public parameterless constructor; null bytes give null instead.
						return Activator.CreateInstance(type);
					}
				}
			}
			return null;
		}

		public static void WriteWCFConfigSetting(string serviceName, string serverName, int port) {
			bool serviceNameFound = false;
			Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
			ChannelEndpointElementCollection endpointElements = ServiceModelSectionGroup.GetSectionGroup(config).Client.Endpoints;

			// All the netTCP services in the config file MUST have a configuration symbol called NetTCPBinding_Ixxxxxx
			// where xxxx is the service name you're trying to connect to
			// EX. NetTCPBinding_ILogin which connects to an ILogin service
			Uri serverURI = new Uri(string.Format("net.tcp://{0}:{1}/{2}/", serverName, port, serviceName.Replace("NetTcpBinding_I", "")));
			// Every endpoint with exactly this name is updated, and the flag only records whether
			// any matched.
			foreach (ChannelEndpointElement endpointElement in endpointElements) {
				if (serviceName == endpointElement.Name) {
					endpointElement.Address = serverURI;
					serviceNameFound = true;
				}
			}
			if (!serviceNameFound) {
				CreateNewEndpoint(endpointElements, serviceName, serverURI.OriginalString);
			}
			// The true argument forces a save even when nothing is flagged as changed; cached
			// sections are not refreshed here.
			config.Save(ConfigurationSaveMode.Modified, true);
		}

		private static void CreateNewEndpoint(ChannelEndpointElementCollection endpointElements, string serviceName, string serviceURI) {

			// "NetTcpBinding_ILogin" becomes bareName "ILogin", namespaceName "LoginProxy" and
			// contract "LoginProxy.ILogin".
			string bareName = serviceName.Replace("NetTcpBinding_", " ").Trim();
			string namespaceName = string.Format("{0}Proxy", (bareName.StartsWith("I") ? bareName.Substring(1) : bareName).Trim());

			// This is pointing to a new service that is not yet configured to the system, so let's create a new service
			ChannelEndpointElement newEndPoint = new ChannelEndpointElement();
			newEndPoint.Address = new Uri(serviceURI);
			newEndPoint.Name = serviceName;
			// The endpoint names a binding configuration, so a netTcpBinding with this name must
			// exist in the config.
			newEndPoint.BindingConfiguration = "NetTcpBinding_StreamBinding";
			newEndPoint.Binding = "netTcpBinding";
			newEndPoint.Contract = string.Format("{0}.{1}", namespaceName, bareName);
			endpointElements.Add(newEndPoint);
		}

		/// <summary>
		/// The service address comes from app settings, created with the default on first read; the
		/// text of the first sms_address element anywhere in the reply is returned, else an empty
		/// string. Network and XML errors propagate.
		/// </summary>
		public static string Data247(string phoneNumber) {
			string phone = RemovePhoneFormatting(phoneNumber);
			using (HttpWebResponse response = (HttpWebResponse) WebRequest.Create(string.Format("{0}?user={1}&pass={2}&api=T"
				, new SettingsEditor().ReadSetting(Constants.ElementData247Address, "https://api.data24-7.com/v/2.0"), "<data247-user>", "<data247-password>")
				+ string.Format("&p1={0}", Uri.EscapeDataString(phone)))
				.GetResponse()) {
				using (Stream s = response.GetResponseStream()) {
					XElement xmlResult = XDocument.Load(s).Descendants().FirstOrDefault(n => n.Name == "sms_address");
					if (xmlResult != null) {
						return xmlResult.Value;
					}
				}
			}

			return string.Empty;
		}

		/// <summary>
		/// Only parentheses and dashes go; spaces, dots and a plus sign stay.
		/// </summary>
		public static string RemovePhoneFormatting(string phoneNumber) {
			return phoneNumber.Replace("(", string.Empty).Replace(")", string.Empty).Replace("-", string.Empty);
		}

		#region Phone Number Masking And Extension Functions
		public static string RemoveNonDigitValues(string original) {
			StringBuilder retVal = new StringBuilder();

			foreach (char c in original) {
				// char.IsDigit also accepts non-ASCII decimal digits.
				if (char.IsDigit(c)) {
					retVal.Append(c);
				}
			}

			return retVal.ToString();
		}

		public static string MaskPhoneNumber(string phoneNumber) {
			if (string.IsNullOrEmpty(phoneNumber))
				return string.Empty;
			phoneNumber = RemoveNonDigitValues(phoneNumber);
			if (phoneNumber.Length <= 0)
				return phoneNumber;

			// A leading 1 is dropped before counting, so 15551234567 becomes 5551234567 and
			// formats as (555)123-4567.
			if (phoneNumber.Substring(0, 1) == "1") {
				phoneNumber = phoneNumber.Remove(0, 1);
			}

			if (phoneNumber.Length == 10) {
				return string.Format("({0}){1}-{2}", phoneNumber.Substring(0, 3), phoneNumber.Substring(3, 3), phoneNumber.Substring(6));
			}
			// Fewer than ten digits come back bare, without a mask.
			if (phoneNumber.Length < 10) {
				return phoneNumber;
			}
			// Digits past ten become an extension, e.g. 555123456789 gives (555)123-4567x89; the
			// mask takes 14 characters, so the 20-character cut keeps at most six extension
			// digits.
			return ProcessStringWithLimitedLength(string.Format("({0}){1}-{2}x{3}", phoneNumber.Substring(0, 3), phoneNumber.Substring(3, 3), phoneNumber.Substring(6, 4), phoneNumber.Substring(10)), 20);
		}

		public static string ProcessStringWithLimitedLength(string stringToBeProcessed, int length) {
			if (string.IsNullOrEmpty(stringToBeProcessed) || (stringToBeProcessed.Length <= length))
				return stringToBeProcessed;
			return stringToBeProcessed.Substring(0, length);
		}
		#endregion Phone Number Masking And Extension Functions
		public static void InvokeMethod(Delegate methodToInvoke, Control controlToInvoke) {
			// Does nothing when the control is null, has no handle yet, or Constants.AllowInvoke
			// is off.
			if (controlToInvoke == null || !Constants.AllowInvoke || !controlToInvoke.IsHandleCreated) return;
			// From another thread the delegate is posted asynchronously; on the UI thread Invoke
			// runs it synchronously.
			if (controlToInvoke.InvokeRequired)
				controlToInvoke.BeginInvoke(methodToInvoke);
			else
				controlToInvoke.Invoke(methodToInvoke);
		}
	}
}
