namespace SelraNia.Common.Entities
{
	/// <summary>A lookup value with the ID of its parent value (dependent lists).</summary>
	public class LookupWithParentID
	{
		public LookupWithParentID()
		{
		}

		public LookupWithParentID(long id, string value, long parentID)
		{
			ID = id;
			Value = value;
			ParentID = parentID;
		}

		public long ID { get; set; }
		public string Value { get; set; }
		public long ParentID { get; set; }
	}
}
