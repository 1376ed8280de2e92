namespace SelraNia.Common.Types
{
	/// <summary>The kind of a template rule (Rule.RuleID, as an int): ChangeField sets a field.</summary>
	public enum RuleEnum
	{
		None = 0,
		ChangeField,
	}
}
