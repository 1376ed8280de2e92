using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace SelraNia.Common.Logging
{
	/// <summary>An update was made from an older copy of an entity than the stored one (its time stamp changed meanwhile).</summary>
	[Serializable]
	public class OptimisiticLockingException : LogicException
	{
		public OptimisiticLockingException(long entityID, int timestamp, int updateTimestamp, int detailsTimestamp,
			long createdBy, string createdByName, long modifiedBy, string modifiedByName)
			: base(string.Format(CultureInfo.InvariantCulture,
				"Entity {0} was changed by {1} after it was read (time stamp {2}, update from {3}).",
				entityID, modifiedByName ?? createdByName ?? modifiedBy.ToString(CultureInfo.InvariantCulture), timestamp, updateTimestamp),
				ServerErrorCodes.DataIntegrityException)
		{
			EntityID = entityID;
			Timestamp = timestamp;
			UpdateTimestamp = updateTimestamp;
			DetailsTimestamp = detailsTimestamp;
			CreatedBy = createdBy;
			CreatedByName = createdByName;
			ModifiedBy = modifiedBy;
			ModifiedByName = modifiedByName;
		}

		protected OptimisiticLockingException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			// The keys must match the ones GetObjectData writes. Renaming one on a single side
			// breaks deserialization.
			EntityID = info.GetInt64("EntityID");
			Timestamp = info.GetInt32("Timestamp");
			UpdateTimestamp = info.GetInt32("UpdateTimestamp");
			DetailsTimestamp = info.GetInt32("DetailsTimestamp");
			CreatedBy = info.GetInt64("CreatedBy");
			CreatedByName = info.GetString("CreatedByName");
			ModifiedBy = info.GetInt64("ModifiedBy");
			ModifiedByName = info.GetString("ModifiedByName");
		}

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			// The base data is written first so the message and error code survive the round trip.
			base.GetObjectData(info, context);
			info.AddValue("EntityID", EntityID);
			info.AddValue("Timestamp", Timestamp);
			info.AddValue("UpdateTimestamp", UpdateTimestamp);
			info.AddValue("DetailsTimestamp", DetailsTimestamp);
			info.AddValue("CreatedBy", CreatedBy);
			info.AddValue("CreatedByName", CreatedByName);
			info.AddValue("ModifiedBy", ModifiedBy);
			info.AddValue("ModifiedByName", ModifiedByName);
		}

		public long EntityID { get; private set; }
		public int Timestamp { get; private set; }
		public int UpdateTimestamp { get; private set; }
		public int DetailsTimestamp { get; private set; }
		public long CreatedBy { get; private set; }
		public string CreatedByName { get; private set; }
		public long ModifiedBy { get; private set; }
		public string ModifiedByName { get; private set; }
	}
}
