namespace SelraNia.Common.Types
{
	/// <summary>The CompleteParamFlags values under the name decision code uses for them.</summary>
	public static class DecisionCompleteParamEnum
	{
		public const CompleteParamFlags SubTasks = CompleteParamFlags.SubTasks;
		public const CompleteParamFlags Parents = CompleteParamFlags.Parents;
	}
}
