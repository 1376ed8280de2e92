namespace SelraNia.Common.Types
{
	/// <summary>A principal's right on a template (TemplateRight.AccessRight, as an int): Access lets them use it.</summary>
	public enum TemplateRightTypeEnum
	{
		None = 0,
		Access = 1,
	}
}
