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
