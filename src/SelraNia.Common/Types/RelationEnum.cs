namespace SelraNia.Common.Types
{
	/// <summary>How a field relates to a template (FieldsRelation.Usage, as an int): Response fields are the recipients' answers.</summary>
	public enum RelationEnum
	{
		Regular = 0,
		Response,
	}
}
