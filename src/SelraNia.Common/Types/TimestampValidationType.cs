namespace SelraNia.Common.Types
{
	/// <summary>Setting SelraNia.Server/TimestampValidation: whether updates are checked against the time stamp read (0 = none).</summary>
	public enum TimestampValidationType
	{
		None = 0,
		Strict = 1
	}
}
