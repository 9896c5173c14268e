using System;
using System.Security.Cryptography;
using System.Text;

namespace WelvaLix.MessageMediationActivityLibrary
{
	/// <summary>Decrypts secrets that the configuration holds protected by the Data Protection API.</summary>
	public static class Cryptor
	{
		/// <summary>The text of a base64 secret protected for the machine, or else for the current user</summary>
		public static string Decrypt(string encrypted, bool machineScope)
		{
			var scope = machineScope ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser;
			return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(encrypted), null, scope));
		}
	}
}
