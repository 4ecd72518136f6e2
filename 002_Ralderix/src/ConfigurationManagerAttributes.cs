using System;
using BepInEx.Configuration;

namespace Ralderix
{
	/// <summary>
	/// The plug-in's own copy of the display hints that the configuration manager reads from a
	/// setting's tags. A null field leaves that hint at the manager's default.
	/// </summary>
	internal sealed class ConfigurationManagerAttributes
	{
		/// <summary>Rows with a higher Order are listed first within their section.</summary>
		public int? Order;

		/// <summary>Draws the row in place of the manager's own editor for the setting.</summary>
		public Action<ConfigEntryBase> CustomDrawer;
	}
}
