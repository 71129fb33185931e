using Microsoft.Win32;

namespace Utility.ModifyRegistry
{
	/// <summary>
	/// Writes named values under a base registry key that the caller opens.
	/// </summary>
	public class ModifyRegistry
	{
		public RegistryKey BaseRegistryKey = Registry.CurrentUser;

		public bool Write( string sKeyName, object oValue )
		{
			BaseRegistryKey.SetValue( sKeyName, oValue );
			return true;
		}
	}
}
