namespace SelraNia.Common.Types
{
	/// <summary>The sections of the licence file (LicenseEnumsHelper.SectionToString gives their names).</summary>
	public enum LicenseSectionsEnum
	{
		General,
		Users,
		Modules,
		Period
	}
}
