/*
 * One vacation day read by an import, with its description, extra info and a text slot for an
 * error.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.Admin
{
	public class VacationsImport
	{
		public string AdditionalInfo { get; set; }
		public string Error { get; set; }
		public DateTime VacationDate { get; set; }
		public string VacationDescription { get; set; }
	}
}
