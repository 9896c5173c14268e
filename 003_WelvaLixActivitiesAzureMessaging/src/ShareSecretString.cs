using System;
using WelvaLix.MessageMediationActivityLibrary;

namespace WelvaLix.Activities.Azure.Messaging
{
	/// <summary>Represent to a named value pair derived from ServiceBus namespace defined in appSetting.</summary>
	/// <remarks>The IssuerName and IssuerSecret will passed into <see cref="Microsoft.ServiceBus.TokenProvider.CreateSharedSecretTokenProvider(string, string)"/></remarks>
	public class ShareSecretString
	{
		private string issuerName;
		private string issuerSecret;

		/// <summary>The identical ServiceBus namespace part in endpoint link and namespace manager connection</summary>
		public string IssuerName { get => issuerName; set => issuerName = value; }

		/// <summary>The key corresponding to the AccountName</summary>
		public string IssuerSecret { get => issuerSecret; set => issuerSecret = value; }

		/// <summary>The generic key name of the issuer settings.</summary>
		public static string ShareSecretName = "WelvaLix.ServiceBus.Issuer";

		/// <summary>Constructor fully initialized with parameters</summary>
		/// <param name="issuerName">Issuer name</param>
		/// <param name="issuerSecret">Issuer secret</param>
		public ShareSecretString(string issuerName, string issuerSecret)
		{
			IssuerName = issuerName;
			IssuerSecret = issuerSecret;
		}

		/// <summary>Constructor from a connection string or the key of a configuration setting holding it</summary>
		/// <param name="connectionString">AccountName=&lt;service bus namespace>; AccountKey=&lt;namespace key></param>
		public ShareSecretString(string connectionString)
		{
			// RoleEnvironment can throw outside a cloud role host, so any failure counts as "not
			// available".
			var isAvailable = false;
			try { isAvailable = Microsoft.WindowsAzure.ServiceRuntime.RoleEnvironment.IsAvailable; }
			catch { }

			// A value that holds '=' after its first character is taken as a literal connection
			// string. Otherwise it is a key, read from role settings when the role host is present
			// and from appSettings when it is not.
			var connection = connectionString.IndexOf('=') > 0 ? connectionString : (isAvailable ? Microsoft.WindowsAzure.ServiceRuntime.RoleEnvironment.GetConfigurationSettingValue(connectionString) : System.Configuration.ConfigurationManager.AppSettings.Get(connectionString));
			if (string.IsNullOrEmpty(connection))
				throw new Exception(string.Format("Missing appSettings key={0} in the configuration file", connectionString));

			// ToDictionary and RequiredItem are extension methods; both keys must be present or
			// construction fails with the given message.
			var values = connection.ToDictionary();

			IssuerName = values.RequiredItem("AccountName", "Missing AccountName in the configuration {0}", connectionString);
			IssuerSecret = values.RequiredItem("AccountKey", "Missing AccountKey in the configuration {0}", connectionString);
		}

		/// <summary>Format as a connection string</summary>
		public override string ToString()
		{
			// This is the same format the string constructor parses back.
			return string.Format("AccountName={0}; AccountKey={1}", IssuerName, IssuerSecret);
		}
	}
}
