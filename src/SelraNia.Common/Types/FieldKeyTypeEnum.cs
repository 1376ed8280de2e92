namespace SelraNia.Common.Types
{
	/// <summary>Whether a field is a key of its template (IsKey, as a number): above NotKey it is one.</summary>
	public enum FieldKeyTypeEnum
	{
		NotKey = 0,
		Key = 1,
	}
}
