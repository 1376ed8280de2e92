namespace SelraNia.Common.Types
{
	/// <summary>The DocFlags values under the name older code uses for them.</summary>
	public static class DocFlagsEnum
	{
		public const DocFlags AllowCC = DocFlags.AllowCC;
		public const DocFlags AllowUpdateCcRecipients = DocFlags.AllowUpdateCcRecipients;
		public const DocFlags AllowUpdateParent = DocFlags.AllowUpdateParent;
	}
}
