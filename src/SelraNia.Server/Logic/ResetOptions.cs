using System;

namespace SelraNia.Server.Logic
{
	/// <summary>What AdminLogic.ResetSystem resets; the values combine.</summary>
	[Flags]
	public enum ResetOptions
	{
		None = 0,
		ResetLicense = 1,
		ResetSettings = 2,
		ResetCaches = 4
	}
}
