namespace SelraNia.Server.Logic
{
	/// <summary>A principal's right on a document as ABDocRights.AccessRight holds it (the grid's doc users).</summary>
	public static class DocAccessRight
	{
		public const int From = DBCommon.ExtractFrom;
		public const int To = DBCommon.ExtractTo;
		public const int CC = DBCommon.ExtractCc;
	}
}
