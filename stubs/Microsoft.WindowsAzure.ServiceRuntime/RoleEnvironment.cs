// Stand-in for the Azure role host's Microsoft.WindowsAzure.ServiceRuntime.dll. The project never
// runs inside an Azure role here, so no role environment is available, as outside a role.
using System;

namespace Microsoft.WindowsAzure.ServiceRuntime
{
	public sealed class RoleEnvironment
	{
		public static bool IsAvailable { get { return false; } }

		public static string GetConfigurationSettingValue(string configurationSettingName)
		{
			throw new InvalidOperationException("role discovery data is unavailable");
		}
	}
}
