using System.Collections.Generic;

namespace SelraNia.Common.Entities
{
	/// <summary>The custom field values of an item.</summary>
	public class DocCustomFieldCollection : List<DocCustomField>
	{
		public DocCustomField Find(long fieldID, long principalID)
		{
			return Find(cf => cf.FieldID == fieldID && cf.PrincipalID == principalID);
		}
	}
}
