namespace SelraNia.Common.Types
{
	/// <summary>A principal's part in an item (its rights row, as an int), as DocRightsEnum has them: PAR_TO the recipients, PAR_CC the viewers.</summary>
	public enum AccessRightsEnums
	{
		PAR_TO = (int)DocRightsEnum.TO,
		PAR_CC = (int)DocRightsEnum.CC,
	}
}
