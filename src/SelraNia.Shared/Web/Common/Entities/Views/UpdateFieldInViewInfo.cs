/*
 * Sets one field, by ID, to a text value for the listed document IDs in a view.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Views
{
	public class UpdateFieldInViewInfo
	{
		public List<long> DocIDs { get; set; }
		public long FieldId { get; set; }
		public string FieldValue { get; set; }
		public long ViewId { get; set; }
	}
}
