using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.ServiceModel.Security;
using System.Security.Cryptography.X509Certificates;

namespace Common {
	/// <summary>
	/// Every member except WriteCertificationData reopens the exe configuration from disk. _locker
	/// is per instance, so it only serializes calls made through the same SettingsEditor.
	/// </summary>
	public class SettingsEditor {
		private Configuration _config;
		private object _locker;

		public SettingsEditor() {
			_locker = new object();
		}

		/// <summary>
		/// This should only have to be done once.
		/// Before doing this, need to connect to whatever physical path for a configuration.
		/// There is no going back; this creates a new object scene for possibly a new physical resource file
		/// for the configuration data.
		/// </summary>
		public void ResetSettingsEditor() {
			lock (_locker) {
				_config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
			}
		}

		public void WriteConnectionString(string name, string connection) {
			lock (_locker) {
				//get the connection string section
				Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

				// Adds the entry when it is missing and otherwise overwrites it, so repeated calls
				// never duplicate a name.
				if (config.ConnectionStrings.ConnectionStrings[name] == null) {
					config.ConnectionStrings.ConnectionStrings.Add(new ConnectionStringSettings(name, connection));
				}
				else {
					config.ConnectionStrings.ConnectionStrings[name].ConnectionString = connection;
				}

				//save, but don't write section encrypted
				config.Save(ConfigurationSaveMode.Modified);
				// Refreshing the section makes later ConfigurationManager reads see the saved
				// value instead of the cached one.
				ConfigurationManager.RefreshSection(config.ConnectionStrings.SectionInformation.Name);
			}
		}

		/// <summary>
		/// Creates required connection string components to interface with Entity Framework based databases.
		/// </summary>
		public string GenerateEntityConnection(string entityName, string newSqlString) {
			var entityStr = ReadConnectionString(entityName);
			// The stored entry must be an Entity Framework connection string. Only its provider
			// part is replaced, and the metadata is kept.
			var build = new System.Data.EntityClient.EntityConnectionStringBuilder(entityStr);
			build.ProviderConnectionString = newSqlString;
			return build.ToString();
		}

		/// <summary>
		/// Creates a connection string for the local instance of SQLServer. (SQLEXPRESS Specific)
		/// </summary>
		public string GenerateSqlConnection(string connectionName, string computerName, string instanceName, string port, bool usePassword) {
			var readSql = ReadConnectionString(connectionName);
			var build = new SqlConnectionStringBuilder(readSql);
			// For "PC1", "SQLEXPRESS" and "1433", DataSource is "PC1\SQLEXPRESS,1433". An empty
			// port leaves "PC1\SQLEXPRESS".
			build.DataSource = $"{computerName}\\{instanceName}{(!string.IsNullOrEmpty(port) ? $",{port}" : string.Empty)}";
			// Integrated security is used exactly when no password is wanted, and then UserID and
			// Password are cleared.
			build.IntegratedSecurity = !usePassword;
			build.InitialCatalog = "IMS";
			build.UserID = (usePassword ? "sa" : string.Empty);
			build.Password = (usePassword ? "<sql-password>" : string.Empty);
			return build.ToString();
		}

		public string ReadConnectionString(string name) {
			lock (_locker) {
				// A missing name makes the indexer return null, so this throws
				// NullReferenceException.
				return
				ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None)
					.ConnectionStrings.ConnectionStrings[name].ConnectionString;
			}
		}

		public string ReadSetting(string name, string defaultValue = "") {
			lock (_locker) {
				Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
				// A missing setting is created with the default and saved, so a read can write the
				// config file. The nested lock in CreateSetting is fine because Monitor is
				// reentrant on the same thread.
				if (config.AppSettings.Settings[name] == null) {
					CreateSetting(name, defaultValue);
					return defaultValue;
				}
				return config.AppSettings.Settings[name].Value;
			}
		}

		private void CreateSetting(string name, string defaultValue) {
			lock (_locker) {
				Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
				config.AppSettings.Settings.Add(name, defaultValue);

				//save, but don't write encrpted
				config.Save(ConfigurationSaveMode.Full);
				ConfigurationManager.RefreshSection(config.AppSettings.SectionInformation.Name);
			}
		}

		public void WriteSetting(string name, string value) {
			lock (_locker) {
				Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
				if (config.AppSettings.Settings[name] == null) {
					config.AppSettings.Settings.Add(new KeyValueConfigurationElement(name, value));
				}
				else {
					config.AppSettings.Settings[name].Value = value;
				}
				//save, but don't write section encrypted
				config.Save(ConfigurationSaveMode.Modified);
				ConfigurationManager.RefreshSection(config.AppSettings.SectionInformation.Name);
			}
		}

		/// <summary>
		/// Modifies the service wcf address on the fly.
		/// </summary>
		public void WriteWCFServiceConfigSetting(string serviceName, string address) {
			lock (_locker) {
				Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
				foreach (ServiceElement service in ServiceModelSectionGroup.GetSectionGroup(config).Services.Services) {
					if (service.Name == serviceName) {
						// Only the first endpoint and the first base address change, so a matching
						// service needs at least one of each.
						service.Endpoints[0].Address = new Uri(address);
						service.Host.BaseAddresses[0].BaseAddress = address;
					}
				}
				config.Save(ConfigurationSaveMode.Modified, true);
				ConfigurationManager.RefreshSection(ServiceModelSectionGroup.GetSectionGroup(config).Services.SectionInformation.SectionName);
			}
		}

		/// <summary>
		/// No generic method can grab the source of a connectionstring; must be done not a sertain object.
		/// </summary>
		public static string ReturnSqlDataSource(string connectionString) {
			SqlConnectionStringBuilder connectionBuilder = new SqlConnectionStringBuilder(connectionString);
			return connectionBuilder.DataSource;
		}

		public void WriteCertificationData(List<string> serviceNames) {
			// _config stays null until ResetSettingsEditor has run, so that call must come first.
			ServiceModelSectionGroup section = ServiceModelSectionGroup.GetSectionGroup(_config);
			// then pull the BehaviorsSection
			ServiceBehaviorElementCollection behaviors = section.Behaviors.ServiceBehaviors;
			// add a new behavior if one doesnt already exist with the specified name
			if (!behaviors.ContainsKey("HostedCertBehavior")) {
				ServiceBehaviorElement newBehavior = new ServiceBehaviorElement();
				newBehavior.Name = "HostedCertBehavior";
				//configure to return exception info to the client
				newBehavior.Add(new ServiceDebugElement() {
					IncludeExceptionDetailInFaults = true
				});

				newBehavior.Add(new DataContractSerializerElement() {
					MaxItemsInObjectGraph = int.MaxValue-1
				});
				//configure the credentials for all services in this config
				ServiceCredentialsElement credentials = new ServiceCredentialsElement();
				credentials.ServiceCertificate.StoreLocation = StoreLocation.LocalMachine;
				credentials.ServiceCertificate.StoreName = StoreName.My;
				credentials.ServiceCertificate.X509FindType = X509FindType.FindByIssuerName;
				credentials.ServiceCertificate.FindValue = "RootCAIMS";
				credentials.ClientCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.PeerTrust;
				newBehavior.Add(credentials);
				//save the new behavior to the behaviors section
				behaviors.Add(newBehavior);

				foreach (ServiceElement serviceEle in section.Services.Services) {
					if (serviceNames.Contains(serviceEle.Name)) {
						serviceEle.BehaviorConfiguration = "HostedCertBehavior";
						// Each listed service needs at least one endpoint with an identity
						// element, or this line throws.
						serviceEle.Endpoints[0].Identity.Dns.Value = "imsServerCert";
					}
				}

				//make sure the tcpbindings are using transport level encryption
				foreach (NetTcpBindingElement elem in section.Bindings.NetTcpBinding.Bindings) {
					elem.Security.Mode = SecurityMode.Transport;
					elem.Security.Transport.ClientCredentialType = TcpClientCredentialType.Certificate;
				}

				//save all the changes back to the config file
				_config.Save(ConfigurationSaveMode.Modified, true);
			}
		}
	}
}
