namespace SelraNia.Common.Types
{
	public enum PriorityEnum
	{
		Low = 0,
		Normal = 1,
		High = 2,
	}
}
