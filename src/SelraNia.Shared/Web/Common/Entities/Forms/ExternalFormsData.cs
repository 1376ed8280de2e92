/*
 * What an external form needs to show: the form, its template, the main config, header and footer
 * attachments, and a draft item list that starts empty.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Forms
{
	public class ExternalFormsData
	{
		public ExternalFormsData()
		{
			DraftItemsList = new List<Item>();
		}

		public Views.MainConfig Config { get; set; }
		public List<Item> DraftItemsList { get; set; }
		public Attachment Footer { get; set; }
		public ExternalForm Form { get; set; }
		public Attachment Header { get; set; }
		public Templates.FullTemplate Template { get; set; }
	}
}
