/*
 * Serializable freeze options: comments, CompleteParamFlags for subtasks or parents, and whether
 * to recycle.
 */
using System;

namespace SelraNia.Common.Types
{
	/// <summary>How a decision is frozen.</summary>
	[Serializable]
	public class DecisionFreeze
	{
		public string Comment { get; set; }
		public string RichComment { get; set; }
		public CompleteParamFlags CompleteParam { get; set; }
		public bool MoveToRecycle { get; set; }
	}
}
