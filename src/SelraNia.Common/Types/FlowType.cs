namespace SelraNia.Common.Types
{
	/// <summary>How the sub items of an item progress.</summary>
	public enum FlowType
	{
		None = 0,
		Regular,
		Linear,
		Sequential,
		NonLinear,
		LinearlyDepended,
		ParentDepended,
		BackOffice,
		NoProgress,
		Unspecify
	}
}
