/*
 * A dispatcher button: its text, color, index and id, and its action both as a string and as an
 * ActionData object.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class DispatcherButton
	{
		public string ActionData { get; set; }
		public ActionData ActionItem { get; set; }
		public string ButtonIndex { get; set; }
		public string ButtonText { get; set; }
		public string Color { get; set; }
		public int DispatcherButtonID { get; set; }
	}
}
