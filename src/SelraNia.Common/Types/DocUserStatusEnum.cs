namespace SelraNia.Common.Types
{
	/// <summary>A participant's status on a decision (DocPrincipal.UserStatus), under the decision's own names: Pro, in favour, is the approved status.</summary>
	public static class DocUserStatusEnum
	{
		public const StatusEnum Pro = StatusEnum.Approved;
	}
}
