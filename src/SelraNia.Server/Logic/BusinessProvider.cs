/*
 * Defines the event argument types passed around document operations: adding and removing users in
 * a role, setting document and user properties, notifications, linking a child document to a
 * parent, moving documents between folders and publishing. Each type named Before… derives from
 * CancellableEventArgs and carries only ids and requested values, while each type named After…
 * derives from EventArgs and carries Doc entities, except the folder move, which reports a string.
 * All values are set once in the constructor and read back through getter-only properties, so a
 * handler cannot reassign them.
 */
using System;
using System.Web;
using SelraNia.Common;
using SelraNia.Common.Entities;
using SelraNia.Common.Types;

using System.Net.Mail;
using SelraNia.Server.Web;
using SelraNia.Shared.Resources;

namespace SelraNia.Server.Logic
{
	#region Event Arguments Classes

	/// <summary>
	/// Payload for a cancellable step before users are added to a document; it holds the target
	/// document id, the user ids and the role they receive.
	/// </summary>
	public class BeforeAddUsersEventArgs : CancellableEventArgs
	{
		private long docID;
		/// <summary>
		/// The constructor keeps the caller's array reference, so element changes made by the
		/// caller or a handler show through Users.
		/// </summary>
		private long[] users;
		private DocRightsEnum role;

		public BeforeAddUsersEventArgs(long docID, long[] users, DocRightsEnum role)
		{
			this.docID = docID;
			this.users = users;
			this.role = role;
		}

		/// <summary>
		/// Users returns that same array, so a handler can change its elements even though the
		/// property itself has no setter.
		/// </summary>
		public long[] Users { get { return this.users; } }
		public long DocID { get { return this.docID; } }
		public DocRightsEnum Role { get { return this.role; } }
	}

	/// <summary>
	/// Carries the Doc entity after users were added; it holds no ids or role, so a handler that
	/// needs them must read them from the entity.
	/// </summary>
	public class AfterAddUsersEventArgs : EventArgs
	{
		private Doc doc;

		public AfterAddUsersEventArgs(Doc doc)
		{
			this.doc = doc;
		}

		public Doc DocEntity { get { return this.doc; } }
	}

	/// <summary>
	/// Same shape as the add-users payload, with docID, user ids and role, but raised before users
	/// are removed.
	/// </summary>
	public class BeforeRemoveUsersEventArgs : CancellableEventArgs
	{
		private long docID;
		private long[] users;
		private DocRightsEnum role;

		public BeforeRemoveUsersEventArgs(long docID, long[] users, DocRightsEnum role)
		{
			this.docID = docID;
			this.users = users;
			this.role = role;
		}

		public long[] Users { get { return this.users; } }
		public long DocID { get { return this.docID; } }
		public DocRightsEnum Role { get { return this.role; } }
	}

	public class AfterRemoveUsersEventArgs : EventArgs
	{
		private Doc doc;

		public AfterRemoveUsersEventArgs(Doc doc)
		{
			this.doc = doc;
		}

		public Doc DocEntity { get { return this.doc; } }
	}

	/// <summary>
	/// Carries a whole SettingsCollection to apply to one document, in contrast with the single
	/// section, key and value pair of the next type.
	/// </summary>
	public class BeforeSetDocPropertiesEventArgs : CancellableEventArgs
	{
		private long docID;
		private SettingsCollection properties;

		public BeforeSetDocPropertiesEventArgs(long docID, SettingsCollection properties)
		{
			this.docID = docID;
			this.properties = properties;
		}

		public SettingsCollection Properties { get { return this.properties; } }
		public long DocID { get { return this.docID; } }
	}

	public class AfterSetDocPropertiesEventArgs : EventArgs
	{
		private Doc doc;

		public AfterSetDocPropertiesEventArgs(Doc doc)
		{
			this.doc = doc;
		}

		public Doc DocEntity { get { return this.doc; } }
	}

	/// <summary>
	/// Identifies one document property by section and key, with the new value as a string.
	/// </summary>
	public class BeforeSetDocPropertyEventArgs : CancellableEventArgs
	{
		private long docID;
		private string propertiesSection;
		private string propertiesKey;
		private string propertiesValue;

		public BeforeSetDocPropertyEventArgs(long docID, string propertiesSection, string propertiesKey, string propertiesValue)
		{
			this.docID = docID;
			this.propertiesSection = propertiesSection;
			this.propertiesKey = propertiesKey;
			this.propertiesValue = propertiesValue;
		}

		public string PropertiesSection { get { return this.propertiesSection; } }
		public string PropertiesKey { get { return this.propertiesKey; } }
		public string PropertiesValue { get { return this.propertiesValue; } }
		public long DocID { get { return this.docID; } }
	}

	public class AfterSetDocPropertyEventArgs : EventArgs
	{
		private Doc doc;

		public AfterSetDocPropertyEventArgs(Doc doc)
		{
			this.doc = doc;
		}

		public Doc DocEntity { get { return this.doc; } }
	}

	/// <summary>
	/// Adds PrincipalID to the document-properties shape, so the collection applies to one
	/// principal's settings within that document.
	/// </summary>
	public class BeforeSetUserPropertiesEventArgs : CancellableEventArgs
	{
		private long docID;
		private long principalID;
		private SettingsCollection properties;

		public BeforeSetUserPropertiesEventArgs(long docID, long principalID, SettingsCollection properties)
		{
			this.docID = docID;
			this.principalID = principalID;
			this.properties = properties;
		}

		public SettingsCollection Properties { get { return this.properties; } }
		public long DocID { get { return this.docID; } }
		public long PrincipalID { get { return this.principalID; } }
	}

	public class AfterSetUserPropertiesEventArgs : EventArgs
	{
		private Doc doc;

		public AfterSetUserPropertiesEventArgs(Doc doc)
		{
			this.doc = doc;
		}

		public Doc DocEntity { get { return this.doc; } }
	}

	/// <summary>
	/// Identifies one setting of one principal in one document by docID, principalID, section and
	/// key.
	/// </summary>
	public class BeforeSetUserPropertyEventArgs : CancellableEventArgs
	{
		private long docID;
		private long principalID;
		private string propertiesSection;
		private string propertiesKey;
		private string propertiesValue;

		public BeforeSetUserPropertyEventArgs(long docID, long principalID, string propertiesSection, string propertiesKey, string propertiesValue)
		{
			this.docID = docID;
			this.principalID = principalID;
			this.propertiesSection = propertiesSection;
			this.propertiesKey = propertiesKey;
			this.propertiesValue = propertiesValue;
		}

		public string PropertiesSection { get { return this.propertiesSection; } }
		public string PropertiesKey { get { return this.propertiesKey; } }
		public string PropertiesValue { get { return this.propertiesValue; } }
		public long DocID { get { return this.docID; } }
		public long PrincipalID { get { return this.principalID; } }
	}

	public class AfterSetUserPropertyEventArgs : EventArgs
	{
		private Doc doc;

		public AfterSetUserPropertyEventArgs(Doc doc)
		{
			this.doc = doc;
		}

		public Doc DocEntity { get { return this.doc; } }
	}

	/// <summary>
	/// The only payload here that implements ICloneable; it names a document, an activity, an
	/// action type and mail options.
	/// </summary>
	public class NotificationEventArgs : CancellableEventArgs, ICloneable
	{
		private long docID;
		private long activityID;
		private NotificationActionType actionType;
		private SendMailEnum mailOptions;

		public NotificationEventArgs(long docID, long activityID, NotificationActionType actionType, SendMailEnum mailOptions)
		{
			this.docID = docID;
			this.activityID = activityID;
			this.actionType = actionType;
			this.mailOptions = mailOptions;
		}

		public long ActivityID { get { return activityID; } }
		public long DocID { get { return docID; } }
		public NotificationActionType ActionType { get { return this.actionType; } }
		public SendMailEnum MailOptions { get { return mailOptions; } }

		/// <summary>
		/// Builds a new instance from the four fields, so the copy's properties read the same as
		/// the original's. Only these four values go to the constructor, so state kept in the
		/// CancellableEventArgs base of the original is not handed to the copy by this call.
		/// </summary>
		public object Clone()
		{
			return new NotificationEventArgs(this.docID, this.activityID, this.actionType, this.mailOptions);
		}
	}

	/// <summary>
	/// Holds only the two ids before a child is linked under a parent; the matching after-type
	/// carries both Doc entities instead.
	/// </summary>
	public class BeforeAddToParentEventArgs : CancellableEventArgs
	{

		private long parentID;
		private long childID;

		public BeforeAddToParentEventArgs(long parentID, long childID)
		{
			this.parentID = parentID;
			this.childID = childID;
		}
		public long ParentID { get { return this.parentID; } }
		public long ChildID { get { return this.childID; } }

	}

	/// <summary>
	/// Exposes both sides of the new link as Doc entities, named Parent and Child.
	/// </summary>
	public class AfterAddToParentEventArgs : EventArgs
	{
		private Doc parent;
		private Doc child;

		public AfterAddToParentEventArgs(Doc parent, Doc child)
		{
			this.parent = parent;
			this.child = child;
		}
		public Doc Parent { get { return this.parent; } }
		public Doc Child { get { return this.child; } }
	}

	public class BeforeRemoveFromParentEventArgs : CancellableEventArgs
	{

		private long parentID;
		private long childID;

		public BeforeRemoveFromParentEventArgs(long parentID, long childID)
		{
			this.parentID = parentID;
			this.childID = childID;
		}
		public long ParentID { get { return this.parentID; } }
		public long ChildID { get { return this.childID; } }

	}

	/// <summary>
	/// Counterpart of the add-to-parent payload, carrying both entities after the link is removed.
	/// </summary>
	public class AfterRemoveFromParentEventArgs : EventArgs
	{
		private Doc parent;
		private Doc child;

		public AfterRemoveFromParentEventArgs(Doc parent, Doc child)
		{
			this.parent = parent;
			this.child = child;
		}
		public Doc Parent { get { return this.parent; } }
		public Doc Child { get { return this.child; } }
	}

	/// <summary>
	/// Covers several documents in one call, moving them from currentFolderID to targetFolderID.
	/// </summary>
	public class BeforeMoveToFolderEventArgs : CancellableEventArgs
	{

		private long currentFolderID;
		private long targetFolderID;
		/// <summary>
		/// The array reference is stored as given, so handlers see the caller's array, not a copy.
		/// </summary>
		private long[] docIDs;

		public BeforeMoveToFolderEventArgs(long currentFolderID, long targetFolderID, long[] docIDs)
		{
			this.currentFolderID = currentFolderID;
			this.targetFolderID = targetFolderID;
			this.docIDs = docIDs;
		}
		public long CurrentFolderID { get { return this.currentFolderID; } }
		public long TargetFolderID { get { return this.targetFolderID; } }
		public long[] DocIDs { get { return this.docIDs; } }

	}

	/// <summary>
	/// Unlike the other After types, this one carries no Doc, only a string built by the caller;
	/// its format is not defined here.
	/// </summary>
	public class AfterMoveToFolderEventArgs : EventArgs
	{

		private string errorDocIDs;
		public AfterMoveToFolderEventArgs(string errorDocIDs)
		{
			this.errorDocIDs = errorDocIDs;
		}
		/// <summary>
		/// Returns the string exactly as passed to the constructor, null included.
		/// </summary>
		public string ErrorDocIDs { get { return this.errorDocIDs; } }
	}

	/// <summary>
	/// Holds only the id of the document about to be published.
	/// </summary>
	public class BeforePublishDocEventArgs : CancellableEventArgs
	{
		private long docID;

		public BeforePublishDocEventArgs(long docID)
		{
			this.docID = docID;
		}
		public long DocID { get { return this.docID; } }
	}

	/// <summary>
	/// Exposes the published entity as Document rather than DocEntity, unlike the other After types
	/// that carry a single Doc.
	/// </summary>
	public class AfterPublishDocEventArgs : EventArgs
	{
		private Doc document;
		public AfterPublishDocEventArgs(Doc document)
		{
			this.document = document;
		}
		public Doc Document { get { return this.document; } }
	}
	#endregion
}
