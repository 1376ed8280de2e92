using System.Collections.Generic;

namespace SelraNia.Common.Entities
{
	/// <summary>The fields of a template, in their sort order.</summary>
	public class TemplateFieldsCollection : List<TemplateField>
	{
	}
}
