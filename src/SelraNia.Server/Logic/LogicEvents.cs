using System;
using System.Text;
using System.Runtime.Serialization;
using SelraNia.Common.Entities;
using SelraNia.Common.Types;

namespace SelraNia.Server.Logic
{
	/// <summary>
	/// Does nothing specific. Contains the userid who initiated this event, accountid who performed the operation,
	/// entityid of the entity on which operation was performed and LogicEventType that indicates which operation
	/// has been performed.
	/// </summary>
	[Serializable]
	public class LogicEventArgs : EventArgs, ISerializable 
	{
		/// <summary>
		/// These key strings are the serialized form, so renaming one breaks reading data written
		/// under the old name. Values are looked up by name, so the order of the AddValue and Get
		/// calls need not match.
		/// </summary>
		private const string SER_USER_ID = "UserID";
		private const string SER_ACCOUNT_ID = "AccountID";
		private const string SER_ENTITY_ID = "EntityID";
		private const string SER_EVENT_TYPE = "EventType";
		
		public LogicEventArgs(long userID, long accountID, 
			long entityID, LogicEventType eventType)
		{
			this.userID = userID;
			this.accountID = accountID;
			this.entityID = entityID;
			this.eventType = eventType;
		}

		public long UserID
		{
			get { return userID; }
		}

		public long AccountID
		{
			get { return accountID; }
		}

		public long EntityID
		{
			get { return entityID; }
		}

		public LogicEventType EventType
		{
			get { return eventType; }
		}

		#region ISerializable Members

		/// <summary>
		/// Deserialize from given SerializationInfo.
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		protected LogicEventArgs(SerializationInfo info, StreamingContext context)
		{
			accountID = info.GetInt64(SER_ACCOUNT_ID);
			userID = info.GetInt64(SER_USER_ID);
			entityID = info.GetInt64(SER_ENTITY_ID);
			// The event type is stored as an int. Enum.ToObject does not check the number, so a
			// value with no matching member is kept as it is rather than rejected.
			eventType = (LogicEventType) Enum.ToObject(typeof(LogicEventType), 
				info.GetInt32(SER_EVENT_TYPE));
		}
		
		/// <summary>
		/// Serializes this object.
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		[System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, SerializationFormatter=true)]
		public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue(SER_ACCOUNT_ID, accountID);
			info.AddValue(SER_USER_ID, userID);
			info.AddValue(SER_ENTITY_ID, entityID);
			// Written as an int to match the GetInt32 read in the deserializing constructor, so a
			// change here must be made there too.
			info.AddValue(SER_EVENT_TYPE, (int)eventType);
		}
		
		#endregion

		private readonly long userID;
		private readonly long accountID;
		private readonly long entityID;
		private readonly LogicEventType eventType;
	}
	/// <summary>
	/// Can do more. Alow event handlers to cancel this operation
	/// </summary>	
	[Serializable]
	public class LogicCancelEventArgs : LogicEventArgs
	{
		/// <summary>
		/// Default constructor
		/// </summary>
		/// <param name="userID">user who started the operation</param>
		/// <param name="accountID">account on which operation was started</param>
		/// <param name="entityID">entity id</param>
		/// <param name="eventType">event type</param>
		public LogicCancelEventArgs(long userID, long accountID, 
			long entityID, LogicEventType eventType) : 
			base(userID, accountID, entityID, eventType)
		{
		}

		/// <summary>
		/// Deserialize from given SerializationInfo.
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		protected LogicCancelEventArgs(SerializationInfo info, StreamingContext context) : 
			base(info, context)
		{
		}

		#region properties

		/// <summary>
		/// Handlers set this to true to ask for the operation to be stopped, and it starts false.
		/// GetObjectData does not write it, so a deserialized instance always has Cancel false.
		/// </summary>
		public bool Cancel
		{
			get { return cancel; }
			set { cancel = value; }
		}

		#endregion

		private bool cancel = false;
	}
	/// <summary>
	/// Contains an entity
	/// </summary>
	[Serializable]
	public class EntityEventArgs : LogicEventArgs
	{
		private readonly Entity m_entity;
		/// <summary>
		/// Keys for the entity payload. They are added on top of the base keys in the same
		/// SerializationInfo, so they must not reuse a base key name.
		/// </summary>
		private const string SER_ENTITIES_TYPE = "EntityType";
		private const string SER_DS_TYPE = "DSType";
		private const string SER_XML = "XML";
		/// <summary>
		/// entity.EntityID is read while the base constructor is called, so a null entity throws
		/// NullReferenceException before m_entity is set.
		/// </summary>
		public EntityEventArgs(long userID, long accountID, 
			Entity entity, LogicEventType eventType) : base(userID, accountID, 
			entity.EntityID, eventType)
		{
			m_entity = entity;
		}

		/// <summary>
		/// Deserialize from given SerializationInfo.
		/// </summary>
		/// <param name="info">info used for deserialization</param>
		/// <param name="context">serialization context used for deserialization</param>
		protected EntityEventArgs(SerializationInfo info, StreamingContext context) : 
			base(info, context)
		{
			// Rebuilding needs a public parameterless constructor on the DataSet type and a public
			// entity constructor taking exactly that DataSet type. If either is missing,
			// GetConstructor returns null and the following Invoke throws NullReferenceException.
			Type entityType = (Type)info.GetValue(SER_ENTITIES_TYPE, typeof(Type));
			Type dsType = (Type)info.GetValue(SER_DS_TYPE, typeof(Type));
			
			System.Data.DataSet ds = (System.Data.DataSet)dsType.GetConstructor(new Type[] {}).
				Invoke(null);
            // GetXml writes data without a schema, so the rows are read into a DataSet of the
            // original concrete type, whose own schema shapes them.
            ds.ReadXml(new System.IO.StringReader(info.GetString(SER_XML)));
			this.m_entity = (Entity)entityType.GetConstructor(new Type[] { dsType }).Invoke(new object[] { ds });
		}

		/// <summary>
		/// Serializes this object.
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			// The entity is stored as three parts: its concrete type, its DataSet type and the
			// DataSet content as XML. The deserializing constructor needs all three to rebuild it.
			System.Data.DataSet ds = m_entity.Data;
			info.AddValue(SER_ENTITIES_TYPE, m_entity.GetType());
			info.AddValue(SER_DS_TYPE, ds.GetType());
			info.AddValue(SER_XML, ds.GetXml());
		}

		public Entity Entity
		{
			get { return m_entity; }
		}
	}

	/// <summary>
	/// For Event Merge methods.
	/// </summary>
	[Serializable]
	public class DistributionEventArgs : EventArgs, ISerializable
	{
		/// <summary>
		/// Leaves every property at its default: ids and timestamp 0, and PrincipalsToSend and
		/// ExtendedProperties null.
		/// </summary>
		public DistributionEventArgs()
		{ }

		/// <summary>
		/// PrincipalsToSend keeps the caller's array, not a copy. EventTimestamp and
		/// ExtendedProperties are not set here, so they stay 0 and null.
		/// </summary>
		public DistributionEventArgs(long principalID, long entityID,
			DistributionEntityTypeEnum entityType, DistributionEventTypeEnum eventType,
			StatusEnum previousStatus, DistributionModeEnum mode,
			long[] principalsToSend, long createBy)
		{
			this.PrincipalID = principalID;
			this.EntityID = entityID;
			this.EntityType = entityType;
			this.EventType = eventType;
			this.PreviousStatus = previousStatus;
			this.Mode = mode;
			this.PrincipalsToSend = principalsToSend;
			this.CreateBy = createBy;
		}

		/// <summary>
		/// These key names are the serialized form, separate from the LogicEventArgs keys, and
		/// renaming one breaks reading older data.
		/// </summary>
		private const string SER_ENTITYID = "entityID";
		private const string SER_PRINCIPALID = "principalID";
		private const string SER_EVENT_TYPE = "eventType";
		private const string SER_PREVIOUS_STATUS = "previousStatus";
		private const string SER_MODE = "mode";
		private const string SER_PRINCIPALS = "principals";
		private const string SER_ENTITY_TYPE = "entityType";
		private const string SER_EXTENDED_PROPERTIES = "extendedProperties";
		private const string SER_EVENT_TIMESTAMP = "eventTimestamp";

		#region ISerializable Members

		/// <summary>
		/// Deserialize from given SerializationInfo.
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		protected DistributionEventArgs(SerializationInfo info, StreamingContext context)
		{
			PrincipalID = info.GetInt64(SER_PRINCIPALID);
			EntityID = info.GetInt64(SER_ENTITYID);
			EntityType = (DistributionEntityTypeEnum)info.GetInt32(SER_ENTITY_TYPE);
			EventType = (DistributionEventTypeEnum)info.GetInt32(SER_EVENT_TYPE);
			PreviousStatus = (StatusEnum)info.GetInt32(SER_PREVIOUS_STATUS);
			Mode = (DistributionModeEnum)info.GetInt32(SER_MODE);
			// A null array or null ExtendedProperties written by GetObjectData comes back as null.
			PrincipalsToSend = (long[])info.GetValue(SER_PRINCIPALS, typeof(long[]));
			ExtendedProperties = info.GetString(SER_EXTENDED_PROPERTIES);
			EventTimestamp = info.GetInt64(SER_EVENT_TIMESTAMP);
		}

		/// <summary>
		/// Serializes this object.
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		[System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, SerializationFormatter = true)]
		public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue(SER_PRINCIPALID, PrincipalID);
			info.AddValue(SER_ENTITYID, EntityID);
			info.AddValue(SER_ENTITY_TYPE, (int)EntityType);
			info.AddValue(SER_EVENT_TYPE, (int)EventType);
			info.AddValue(SER_PREVIOUS_STATUS, (int)PreviousStatus);
			info.AddValue(SER_MODE, (int)Mode);
			info.AddValue(SER_PRINCIPALS, PrincipalsToSend);
			info.AddValue(SER_EXTENDED_PROPERTIES, ExtendedProperties);
			info.AddValue(SER_EVENT_TIMESTAMP, EventTimestamp);
		}

		#endregion

		public long PrincipalID { get; set; }

		public long CreateBy { get; set; }

		/// <summary>
		/// Entity ID. Can be activity id, which is used by Assignment Handlers
		/// to determine Assignment id.
		/// </summary>
		public long EntityID { get; set; }

		public DistributionEventTypeEnum EventType { get; set; }

		public StatusEnum PreviousStatus { get; set; }

		public DistributionEntityTypeEnum EntityType { get; set; }

		public DistributionModeEnum Mode { get; set; }

		public long[] PrincipalsToSend { get; set; }

		public int CustomFieldToSend { get; set; }

		/// <summary>
		/// Extended Properties can hold CCD information for mailing.
		/// </summary>
		public string ExtendedProperties { get; set; }

		/// <summary>
		/// Event timestamp in milliseconds.
		/// </summary>
		public long EventTimestamp { get; set; }

		/// <summary>
		/// Copy this instance.
		/// </summary>
		/// <param name="extendedPropertiesAlso"></param>
		/// <returns></returns>
		public DistributionEventArgs Copy(bool extendedPropertiesAlso)
		{
			// The copy shares the PrincipalsToSend array with this instance, so changing an
			// element in one shows in the other. The timestamp is always copied.
			// ExtendedProperties stays null unless extendedPropertiesAlso is true.
			DistributionEventArgs copy = new DistributionEventArgs(PrincipalID, EntityID,
					EntityType, EventType, PreviousStatus, Mode, PrincipalsToSend, CreateBy);
			copy.EventTimestamp = EventTimestamp;

			if (extendedPropertiesAlso)
				copy.ExtendedProperties = ExtendedProperties;

			return copy;
		}
	}

	#region Events used by Activities, Assignments and Dependencies

	/// <summary>
	/// EventArgs for BeforeUpdateActivity Event raised by ActivityLogicMember.
	/// </summary>
	public class BeforeUpdateActivityEventArgs : CancellableEventArgs
	{
		private long activityID;
		private string description;
		private string richDescription;

		public BeforeUpdateActivityEventArgs(long activityID, string description, string richDescription)
		{
			this.activityID = activityID;
			this.description = description;
			this.richDescription = richDescription;
		}

		#region public properties

		public long ActivityID
		{
			get { return activityID; }
		}
		public string Description
		{
			get { return description; }
		}

		#endregion		
	}

	/// <summary>
	/// EventArgs for AfterUpdateActivity Event raised by ActivityLogicMember.
	/// </summary>
	public class AfterUpdateActivityEventArgs : EventArgs
	{
		private Activity activity;

		public AfterUpdateActivityEventArgs(Activity activity)
		{
			this.activity = activity;
		}
	}



	#endregion
}
