/*
 * Groups dispatcher buttons, item queues, dispatcher settings and a list of views in one object.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class UserDispatcherSettings
	{
		public List<DispatcherButton> DispatcherButtons { get; set; }
		public List<DispatcherItemsQueue> DispatcherItemsQueues { get; set; }
		public DispatcherSettings DispatcherSettings { get; set; }
		public List<Views.ViewItem> Views { get; set; }
	}
}
