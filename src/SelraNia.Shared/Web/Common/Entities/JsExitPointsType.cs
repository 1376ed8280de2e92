using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class JsExitPointsType
	{
		public string Name { get; set; }
		public List<object> ScriptsNames { get; set; }
		public List<object> ScriptsPaths { get; set; }
	}
}
