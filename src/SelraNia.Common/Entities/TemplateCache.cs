/*
 * Static access to Template entities. Each method hands its ID, ID array or EntityIDDataSet, with
 * the refresh flag, to the one shared Wrapper, whose factory wraps each TemplateDataSet in a new
 * Template.
 */
using System.Collections.Generic;
using SelraNia.Common.DataSets;

namespace SelraNia.Common.Entities
{
	/// <summary>The Template entities, read through the entity reader and cached.</summary>
	public static class TemplateCache
	{
		public static readonly EntityCacheWrapper<TemplateDataSet, Template> Wrapper = new EntityCacheWrapper<TemplateDataSet, Template>(typeof(TemplateCache), d => new Template(d));

		public static Template GetTemplate(long id, bool refresh = false)
		{
			return Wrapper.Get(id, refresh);
		}

		public static List<Template> GetTemplates(long[] ids, bool refresh = false)
		{
			return Wrapper.Get(ids, refresh);
		}

		public static List<Template> GetTemplates(EntityIDDataSet ids, bool refresh = false)
		{
			return Wrapper.Get(ids, refresh);
		}
	}
}
