namespace SelraNia.Common.Types
{
	public enum PriorityEnum
	{
		// The stored codes: a missing priority and a new item from an e-mail are 2 (DocLogic, FilesModal).
		Low = 1,
		Normal = 2,
		High = 3,
	}
}
