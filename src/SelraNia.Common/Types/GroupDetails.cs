using System;

namespace SelraNia.Common.Types
{
	/// <summary>Changes to a group, handed to the group's update events.</summary>
	[Serializable]
	public class GroupDetails
	{
	}
}
