/*
 * An id and name pair; the two-argument constructor sets only ID and Name, so FormID and
 * TemplateProcessType stay 0 until set.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class IDNameItem
	{
		public IDNameItem()
		{
		}

		public IDNameItem(long id, string name)
		{
			ID = id;
			Name = name;
		}

		public long FormID { get; set; }
		public long ID { get; set; }
		public string Name { get; set; }
		public int TemplateProcessType { get; set; }
	}
}
