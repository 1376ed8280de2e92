/*
 * One item in a process tree: its id and level, the ids of its parent and child items, its status,
 * due date, owner and recipients, a link, and flags for whether it is accessible and selected.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Templates
{
	public class ProcessItem
	{
		public bool Accessible { get; set; }
		public List<long> Children { get; set; }
		public DateTime? DueDate { get; set; }
		public long ID { get; set; }
		public int Level { get; set; }
		public string Link { get; set; }
		public string OwnerName { get; set; }
		public List<long> Parents { get; set; }
		public string Recipients { get; set; }
		public bool Selected { get; set; }
		public Templates.ProcessItemStatus Status { get; set; }
		public string Subject { get; set; }
	}
}
