namespace SelraNia.Common.Types
{
	/// <summary>The CompleteParamFlags values under the name older task code uses for them.</summary>
	public static class TaskSubParamEnum
	{
		public const CompleteParamFlags HaveMyCompleteSubTasks = CompleteParamFlags.HaveMyCompleteSubTasks;
		public const CompleteParamFlags CancelFromParent = CompleteParamFlags.CancelFromParent;
	}
}
