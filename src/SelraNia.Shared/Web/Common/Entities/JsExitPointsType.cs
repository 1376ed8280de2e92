/*
 * Names a group of scripts and keeps their names and paths in two lists that the constructor
 * starts empty.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class JsExitPointsType
	{
		public JsExitPointsType()
		{
			ScriptsNames = new List<string>();
			ScriptsPaths = new List<string>();
		}

		public string Name { get; set; }
		public List<string> ScriptsNames { get; set; }
		public List<string> ScriptsPaths { get; set; }
	}
}
