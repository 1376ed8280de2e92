using System;

namespace SelraNia.Common.Types
{
	/// <summary>A task's option, notification and privacy flags as the client sends them.</summary>
	[Serializable]
	public class TaskOptionsData
	{
		public int Options { get; set; }
		public int Notification { get; set; }
		public int Privacy { get; set; }
	}
}
