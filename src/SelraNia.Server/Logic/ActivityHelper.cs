using System;
using System.Collections.Generic;
using SelraNia.Common.Entities;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Templates;

namespace SelraNia.Server.Logic
{
	/// <summary>Helpers for showing the grid's activities (their "key=value|…" parameters, Activity.FillParams).</summary>
	public static class ActivityHelper
	{
		/// <summary>The principals and documents the activities' parameters name by id, whose names FillParams needs.</summary>
		public static void GetAdditionalDataIDsForRenderingActivitiesParams(IEnumerable<Activity> activities, out HashSet<long> principalIDs, out HashSet<long> docIDs)
		{
			principalIDs = new HashSet<long>();
			docIDs = new HashSet<long>();
			if (activities == null)
			{
				return;
			}
			foreach (Activity activity in activities)
			{
				principalIDs.UnionWith(activity.GetParamsPrincipalIDs());
				docIDs.UnionWith(activity.GetParamsDocIDs());
			}
		}

		/// <summary>
		/// The parameters of a "field values changed" activity as key → value (fld_fld_{id} the field's name,
		/// from_fld_{id} and to_fld_{id} its old and new value), in the order Params holds them.
		/// </summary>
		public static Dictionary<string, string> RenderSystemValuesChangedGetDic(Activity activity, TemplatesFields templatesFields, Item item, PrincipalItem principal)
		{
			var result = new Dictionary<string, string>();
			string parameters = activity == null ? null : activity.Params;
			if (string.IsNullOrEmpty(parameters))
			{
				return result;
			}
			foreach (string pair in parameters.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
			{
				int eq = pair.IndexOf('=');
				string key = eq < 0 ? pair : pair.Substring(0, eq);
				string value = eq < 0 ? string.Empty : pair.Substring(eq + 1);
				if (key.Length > 0)
				{
					result[key] = value;
				}
			}
			return result;
		}
	}
}
