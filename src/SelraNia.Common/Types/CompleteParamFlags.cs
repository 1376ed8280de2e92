using System;

namespace SelraNia.Common.Types
{
	/// <summary>What else completing (or freezing) an item does (TaskComplete.CompleteParam, DecisionFreeze.CompleteParam).</summary>
	[Flags]
	public enum CompleteParamFlags
	{
		None = 0,
		HaveMyCompleteSubTasks = 1,
		CancelFromParent = 2,
		SubTasks = 4,
		Parents = 8
	}
}
