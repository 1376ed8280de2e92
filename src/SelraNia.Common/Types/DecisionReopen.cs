using System;

namespace SelraNia.Common.Types
{
	/// <summary>How a decision is reopened.</summary>
	[Serializable]
	public class DecisionReopen
	{
		/// <summary>
		/// Both start null, and nothing here requires either one or keeps the two in step.
		/// </summary>
		public string Comment { get; set; }
		public string RichComment { get; set; }
	}
}
