/*
 * Serializable delete options: plain and rich comments, and whether to cancel the status or
 * recycle.
 */
using System;

namespace SelraNia.Common.Types
{
	/// <summary>How a decision is deleted (DecisionLogic.DeleteDecision).</summary>
	[Serializable]
	public class DecisionDelete
	{
		public string Comment { get; set; }
		public string RichComment { get; set; }
		public bool ChangeStatusToCancel { get; set; }
		public bool MoveToRecycle { get; set; }
	}
}
