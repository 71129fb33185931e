using System;

namespace RenroRel
{
	/// <summary>
	/// Reads the program's settings by name from the same store that Properties.Settings writes.
	/// Some values are stored as byte or uint and read as int, so each one is converted.
	/// </summary>
	public static class GlobalSettings
	{
		public static int GetIntSetting( string sName )
		{
			return Convert.ToInt32( Properties.Settings.Default[sName] );
		}

		public static bool GetBoolSetting( string sName )
		{
			return Convert.ToBoolean( Properties.Settings.Default[sName] );
		}

		public static double GetDoubleSetting( string sName )
		{
			return Convert.ToDouble( Properties.Settings.Default[sName] );
		}

		public static uint GetUIntSetting( string sName )
		{
			return Convert.ToUInt32( Properties.Settings.Default[sName] );
		}
	}
}
