using System;

namespace SelraNia.Common.DataSets
{
	/// <summary>A lookup (list) field with the IDs of its lookup values, as FieldCommands.GetFieldLookupRelations reads them.</summary>
	[Serializable]
	public class FieldLookupRelation
	{
		public FieldLookupRelation(long fieldID, EntityIDDataSet lookupIDs)
		{
			FieldID = fieldID;
			LookupIDs = lookupIDs ?? new EntityIDDataSet();
		}

		public long FieldID { get; set; }
		public EntityIDDataSet LookupIDs { get; set; }
	}
}
