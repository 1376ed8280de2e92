using System;

namespace SelraNia.Common.Logging
{
	/// <summary>One recorded use of a feature.</summary>
	[Serializable]
	public struct FeatureInfo
	{
		/// <summary>
		/// A struct, so assigning or passing it copies every field. Changing a copy leaves the
		/// original as it was.
		/// </summary>
		public FeatureCode Code;
		public long PrincipalID;
		public long ClientVersionID;
		public long ServerVersionID;
		public DateTime UsageDate;
		public string Details;
		public string Data;
	}
}
