using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Security.Principal;
using System.Net.NetworkInformation;
using SelraNia.Common;
using SelraNia.Common.API;
using SelraNia.Common.Config;
using SelraNia.Common.Entities;
using SelraNia.Common.Helpers;
using SelraNia.Common.Logging;
using SelraNia.Common.StateMachines;
using SelraNia.Common.Types;
using SelraNia.Server.Calculations;
using SelraNia.Shared.Resources;
using SelraNia.Shared.Web.Common;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Resources;
using System.Globalization;
using SelraNia.Shared.JobScheduler;
using SelraNia.Server.Data;
using System.Data.Common;
using System.Linq;
using Field = SelraNia.Common.Entities.Field;

namespace SelraNia.Server.Logic
{
    /// <summary>
    /// Implements business rules related to document management.
    /// </summary>
	public partial class DocLogic : StandAloneLogic, IDocLogic
	{
	    /// <summary>
	    /// Read once per DocLogic instance from the SelraNia.Server section. True is the fallback
	    /// passed to AsBool when ProcessAllowDrillUp is not set.
	    /// </summary>
	    private readonly bool allowDrillUp = GlobalSettings.ServerSettings["SelraNia.Server"].AsBool("ProcessAllowDrillUp", true);

	    /// <summary>
	    /// Compared against the absolute nesting level in the recursive GetProcessItems, not
	    /// against the number of items returned.
	    /// </summary>
	    private const long maxItemsCount = 1000;

	    /// <summary>
	    /// Gets a list of process items based on a specified document item.
	    /// </summary>
	    /// <param name="item">The item to get process items for.</param>
	    /// <param name="direction">The direction of traversing the process item tree. 
	    /// Use -1 for children and +1 for parent items.</param>
	    /// <param name="linkType">Indicates the process item is accessed from Calendar or Search</param>
	    private List<ProcessItem> GetProcessItems(Doc item, int direction, RequestSource linkType)
	    {
	        // Kept local so the one-step offset that the top call leaves in level is discarded.
	        var level = 0;
	        return GetProcessItems(item, direction, linkType, ref level);
	    }

	    /// <summary>
	    /// Gets a list of process items based on a specified document item.
	    /// </summary>
	    /// <param name="item">The item to get process items for.</param>
	    /// <param name="direction">The direction of traversing the process item tree. 
	    /// Use -1 for children and +1 for parent items.</param>
	    /// <param name="linkType">Indicates the process item is accessed from Calendar or Search</param>
	    /// <param name="level">The current process item level.</param>
	    private List<ProcessItem> GetProcessItems(Doc item, int direction, RequestSource linkType, ref int level)
	    {
	        // Walks the tree depth first; each item is followed at once by its own descendants.
	        // Level records the distance from the starting document, negative for children and
	        // positive for parents. Going down, direct children get -1 and grandchildren -2; going
	        // up, parents get +1.
	        ExceptionHelper.ThrowIfArgumentNull(item, "item");

	        // Only ±1 is accepted because level moves by exactly direction per step; the
	        // two-argument overload only needs a non-zero sign.
	        if (direction != -1 && direction != +1)
	        {
	            throw new ArgumentOutOfRangeException("Argument should be -1 or +1.", "direction");
	        }

	        var retItems = new List<ProcessItem>();

	        // Entering a call moves level one step. The caller undoes that step after the
	        // recursive call returns, so sibling branches start from the same level.
	        level += direction;

	        // Protection against possible infinite recursion. 
	        if (Math.Abs(level) >= maxItemsCount)
	        {
	            // Once level reaches ±1000 the call logs a warning and returns an empty list, so
	            // the deepest items carry ±999. This also ends a cycle among ParentDocs or
	            // ChildDocs instead of recursing without limit.
	            string message = string.Format("Maximum allowed process items count ({0}) was reached for #{1}.",
	                maxItemsCount, item.EntityID);
	            Log.GetLog().Warn(message);
	            return retItems;
	        }

	        var childItems = GetProcessItems(item, direction);
	        foreach (Doc childItem in childItems)
	        {
	            ProcessItem processItem = CreateProcessItem(childItem, level, false, linkType);
	            retItems.Add(processItem);

	            // Fetched only to test for further items, so leaves never move level. The
	            // recursive call fetches the same list again.
	            var childProcessItems = GetProcessItems(childItem, direction);
	            if (childProcessItems.Count > 0)
	            {
	                List<ProcessItem> recursiveRetItems = GetProcessItems(childItem, direction, linkType, ref level);
	                // Restores the step taken on entry to the recursive call, including when that
	                // call stopped at the cap.
	                level -= direction;
	                retItems.AddRange(recursiveRetItems);
	            }
	        }

	        return retItems;
	    }

        

        /// <summary>
        /// Gets a list of process items for a specified document item.
        /// </summary>
        /// <param name="item">The item to get process items for.</param>
        /// <param name="direction">The direction of traversing the process item tree. 
        /// Use -1 for children and +1 for parent items.</param>
	    private List<Doc> GetProcessItems(Doc item, int direction)
        {
            // Any negative direction selects ChildDocs and any positive one ParentDocs; zero is
            // rejected.
            ExceptionHelper.ThrowIfArgumentNull(item, "item");
            ExceptionHelper.ThrowIfArgumentZero(direction, "direction");

            List<Doc> docs = null;
            var processItems = new List<Doc>();

            if (direction < 0)
            {
                docs = item.ChildDocs;
            }
            else if (direction > 0)
            {
                docs = item.ParentDocs;
            }

            // A null collection yields an empty list. The result is a new list, so adding to or
            // removing from it leaves the entity's own collection unchanged.
            if (docs != null)
            {
                foreach (Doc doc in docs)
                {
                    processItems.Add(doc);
                }
            }

            return processItems;
        }

	    private DateTime GetItemDueDate(Doc item)
        {
            ExceptionHelper.ThrowIfArgumentNull(item, "item");

            DateTime dueDate;

            // The casts rely on DocType matching the runtime type. If it does not, "as" yields
            // null and reading DueDate throws NullReferenceException.
            if (item.DocType == DocTypeEnum.Task)
            {
                dueDate = (item as SelraNia.Common.Entities.Task).DueDate;
            }
            else if (item.DocType == DocTypeEnum.Meeting)
            {
                dueDate = (item as Meeting).DueDate;
            }
            else
            {
                // Documents other than tasks and meetings get Entity.NULL_DATE.
                dueDate = Entity.NULL_DATE;
            }

            return dueDate;
        }

        private ProcessItemStatus GetProcessItemStatus(Doc item)
        {
            ExceptionHelper.ThrowIfArgumentNull(item, "item");

            var session = CommonSessionInfo.GetThreadSession();
            // Without a thread session, the status is read for account 0.
            var accountId = session == null ? 0 : session.AccountID;
            var status = item.UserStatus(accountId);

            // Folds per-user statuses into five process states. Any status not listed here counts
            // as Open.
            switch (status)
            {
                case StatusEnum.Open:
                case StatusEnum.Replied:
                    return ProcessItemStatus.Open;
                case StatusEnum.Read:
                case StatusEnum.NoSignature:
                case StatusEnum.OpenNotAnswered:
                case StatusEnum.Pending:
                    return ProcessItemStatus.InProcess;
                case StatusEnum.Accepted:
                case StatusEnum.Approved:
                case StatusEnum.Confirmed:
                    return ProcessItemStatus.Completed;
                case StatusEnum.Canceled:
                case StatusEnum.Closed:
                case StatusEnum.Declined:
                case StatusEnum.Rejected:
                case StatusEnum.Returned:
                case StatusEnum.Terminated:
                    return ProcessItemStatus.Rejected;
                case StatusEnum.ExportedToExternal:
                    return ProcessItemStatus.Closed;
                default:
                    return ProcessItemStatus.Open;
            }
        }

		private List<long> GetItemIdsList(List<Doc> items)
        {
            List<long> retIds = new List<long>();

            // A null list gives an empty list; the IDs keep the order of the items.
            if (items != null)
            {
                foreach (Doc doc in items)
                {
                    retIds.Add(doc.EntityID);
                }
            }

            return retIds;
        }

        /// <summary>
        /// Holds the two FldAttach values as ints, in this order.
        /// </summary>
        private static readonly Int32[] emailAttachments = new Int32[] {(int) FldAttach.StartAttach , (int) FldAttach.Attachment};

        /// <summary>
        /// Contains the Email options keys introduced on V6.7 in .config files.
        /// </summary>
        private class EmailOptions
	    {
            /// <summary>
            /// Runs once, on first use of any EmailOptions member, so these keys are read once per
            /// application domain and later changes to them are not seen. All three fall back to
            /// false when a key is not set.
            /// </summary>
            static EmailOptions()
            {
                SendFromRealUser = GlobalSettings.ServerSettings["SelraNia.ActionMail"].AsBool("SendFromRealUser", false);
                SendCopyToSender = GlobalSettings.ServerSettings["SelraNia.ActionMail"].AsBool("SendCopyToSender", false);
                TrackSentAttachments = GlobalSettings.ServerSettings["SelraNia.ActionMail"].AsBool("TrackSentAttachments", false);
            }

	        /// <summary>
	        /// Private setters leave the static constructor as the only place these values are
	        /// assigned.
	        /// </summary>
	        public static bool SendFromRealUser { get; private set; }

            public static bool SendCopyToSender { get; private set; }
            public static bool TrackSentAttachments { get; private set; }

	    }

        protected static readonly Version versionSupportsRequireResponse = new Version(6, 7, 0, 0);
        protected static readonly Version versionSupportsMailOptionsKeys = new Version(6, 7, 0, 0);


	    /// <summary>
        /// Supports sorting of the sibling items.
        /// </summary>
	    private static readonly Version versionSupportsSubItemsOrder = new Version(6,6 ,0, 0);


        /// <summary>
        /// Triggered before the BeforeAddToParent method is executed.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="args">BeforeAddToParentEventArgs event arguments.</param>
        public delegate void BeforeAddToParentEventHandler(object sender, BeforeAddToParentEventArgs args);

        /// <summary>
        /// Triggered after the BeforeAddToParent method is executed.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="args">AfterAddToParentEventArgs event arguments.</param>
        public delegate void AfterAddToParentEventHandler(object sender, AfterAddToParentEventArgs args);

        /// <summary>
        /// Triggered before the RemoveBeforeFromParent method is executed.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="args">BeforeRemoveFromParentEventArgs event arguments.</param>
        public delegate void BeforeRemoveFromParentEventHandler(object sender, BeforeRemoveFromParentEventArgs args);

        /// <summary>
        /// Triggered after the RemoveBeforeFromParent method is executed.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="args">AfterRemoveFromParentEventArgs event arguments.</param>
        public delegate void AfterRemoveFromParentEventHandler(object sender, AfterRemoveFromParentEventArgs args);

        /// <summary>
        /// Triggered before the AddUsers method is executed.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="args">BeforeAddUsersEventArgs event arguments.</param>
        public delegate void BeforeAddUsersEventHandler(object sender, BeforeAddUsersEventArgs args);

        /// <summary>
        /// Triggered after the AddUsers method is executed.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="args">AfterAddUsersEventArgs event arguments.</param>
        public delegate void AfterAddUsersEventHandler(object sender, AfterAddUsersEventArgs args);

        /// <summary>
        /// Triggered before the RemoveBeforeUsers method is executed.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="args">BeforeRemoveUsersEventArgs event arguments.</param>
        public delegate void BeforeRemoveUsersEventHandler(object sender, BeforeRemoveUsersEventArgs args);

        /// <summary>
        /// Triggered after the RemoveBeforeUsers method is executed.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="args">AfterRemoveUsersEventArgs event arguments.</param>
        public delegate void AfterRemoveUsersEventHandler(object sender, AfterRemoveUsersEventArgs args);

        /// <summary>
        /// Triggered before the SetDocProperties method is executed.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="args">BeforeSetDocPropertiesEventArgs event arguments.</param>
        public delegate void BeforeSetDocPropertiesEventHandler(object sender, BeforeSetDocPropertiesEventArgs args);
        
        /// <summary>
        /// Triggered after the SetDocProperties method is executed.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="args">AfterSetDocPropertiesEventArgs event arguments.</param>
        public delegate void AfterSetDocPropertiesEventHandler(object sender, AfterSetDocPropertiesEventArgs args);

        /// <summary>
        /// Triggered before the MoveToFolder method is executed.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="args">BeforeMoveToFolderEventArgs event arguments.</param>
        public delegate void BeforeMoveToFolderEventHandler(object sender, BeforeMoveToFolderEventArgs args);

        /// <summary>
        /// Triggered after the MoveToFolder method is executed.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="args">AfterMoveToFolderEventArgs event arguments.</param>
        public delegate void AfterMoveToFolderEventHandler(object sender, AfterMoveToFolderEventArgs args);

        /// <summary>
        /// Triggered before the SetUserProperties method is executed.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="args">BeforeSetUserPropertiesEventArgs event arguments.</param>
        public delegate void BeforeSetUserPropertiesEventHandler(object sender, BeforeSetUserPropertiesEventArgs args);

        /// <summary>
        /// Triggered after the SetUserProperties method is executed.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="args">AfterSetUserPropertiesEventArgs event arguments.</param>
        public delegate void AfterSetUserPropertiesEventHandler(object sender, AfterSetUserPropertiesEventArgs args);

        /// <summary>
        /// Triggered before the SetUserProperty method is executed.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="args">BeforeSetUserPropertyEventArgs event arguments.</param>
        public delegate void BeforeSetUserPropertyEventHandler(object sender, BeforeSetUserPropertyEventArgs args);

        /// <summary>
        /// Triggered after the SetUserProperty method is executed.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="args">AfterSetUserPropertyEventArgs event arguments.</param>
        public delegate void AfterSetUserPropertyEventHandler(object sender, AfterSetUserPropertyEventArgs args);

        /// <summary>
        /// Triggered before the SetDocProperty method is executed.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="args">BeforeSetDocPropertyEventArgs event arguments.</param>
        public delegate void BeforeSetDocPropertyEventHandler(object sender, BeforeSetDocPropertyEventArgs args);

        /// <summary>
        /// Triggered after the SetDocProperty method is executed.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="args">AfterSetDocPropertyEventArgs event arguments.</param>
        public delegate void AfterSetDocPropertyEventHandler(object sender, AfterSetDocPropertyEventArgs args);

        /// <summary>
        /// Triggered before the PublishDoc method is executed.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="args">BeforePublishDocEventArgs event arguments.</param>
        public delegate void BeforePublishDocEventHandler(object sender, BeforePublishDocEventArgs args);

        /// <summary>
        /// Triggered after the PublishDoc method is executed.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="args">AfterPublishDocEventArgs event arguments.</param>
        public delegate void AfterPublishDocEventHandler(object sender, AfterPublishDocEventArgs args);
	}

    /// <summary>
    /// Defines the arguments for BeforeCreateFieldEventArgs event.
    /// Contains the FieldItem property used before the creation of a Action Field.
    /// </summary>
    public class BeforeCreateFieldEventArgs : CancellableEventArgs
    {
        private CreateFieldStruct fieldDetails;
        
        /// <summary>
        /// Constructs the BeforeCreateFieldEventArgs class
        /// </summary>
        /// <param name="fieldDetails">Field details</param>
        public BeforeCreateFieldEventArgs(CreateFieldStruct fieldDetails)
        {
            this.fieldDetails = fieldDetails;
        }

        /// <summary>
        /// Gets the field details.
        /// </summary>
        public CreateFieldStruct FieldDetails
        {
            get { return fieldDetails;}
        }
    }

    /// <summary>
    /// Defines the arguments for AfterCreateFieldEventArgs event.
    /// Contains the FieldEntity property created after the creation of a Action Field.
    /// </summary>
    public class AfterCreateFieldEventArgs : EventArgs
    {
        private Field field;

        /// <summary>
        /// Constructs the AfterCreateFieldEventArgs class
        /// </summary>
        /// <param name="field">The created field</param>
        public AfterCreateFieldEventArgs(Field field)
        {
            this.field = field;
        }

        /// <summary>
        /// Gets the created field
        /// </summary>
        public Field FieldEntity
        {
            get { return field; }
        }
    }

    /// <summary>
    /// Defines the arguments for BeforeSetFieldDetailsEventArgs event.
    /// Contains the FieldID and FieldDetails properties used before the field details are set.
    /// </summary>
    public class BeforeSetFieldDetailsEventArgs : CancellableEventArgs
    {
        private long fieldID;
        private FieldDetails fieldDetails;

        /// <summary>
        /// Constructs the BeforeSetFieldDetailsEventArgs class
        /// </summary>
        /// <param name="fieldID">The field adding the details to</param>
        /// <param name="fieldDetails">Field details</param>
        public BeforeSetFieldDetailsEventArgs(long fieldID, FieldDetails fieldDetails)
        {
            this.fieldID = fieldID;
            this.fieldDetails = fieldDetails;
        }

        /// <summary>
        /// The field to add the details to
        /// </summary>
        public long FieldID
        {
            get { return fieldID; }
        }

        /// <summary>
        /// Field details
        /// </summary>
        public FieldDetails FieldDetails
        {
            get { return fieldDetails; }
        }
    }

    /// <summary>
    /// Defines the arguments for AfterSetFieldDetailsEventArgs event.
    /// Contains the FieldEntity property created after the setting of a field details.
    /// </summary>
    public class AfterSetFieldDetailsEventArgs : EventArgs
    {
        private Field field;

        /// <summary>
        /// Constructs the AfterSetFieldDetailsEventArgs class
        /// </summary>
        /// <param name="field">The updated field</param>
        public AfterSetFieldDetailsEventArgs(Field field)
        {
            this.field = field;
        }

        /// <summary>
        /// Gets the updated field
        /// </summary>
        public Field FieldEntity
        {
            get { return field; }
        }
    }

    /// <summary>
    /// Contains the properties needed for BeforeSetFieldAccessRightMulti event.
    /// </summary>
    public class BeforeSetFieldAccessRightMultiEventArgs : CancellableEventArgs
    {
        private long fieldID;
        private long[] principalIDs;
        private FieldAccessRightsEnum[] accessRights;

        /// <summary>
        /// Constructs the BeforeSetFieldAccessRightMultiEventArgs class
        /// </summary>
        /// <param name="fieldID">The field to add the permissions to</param>
        /// <param name="principalIDs">The account or group</param>
        /// <param name="accessRights">The corresponding field access rights</param>
        public BeforeSetFieldAccessRightMultiEventArgs(long fieldID, long[] principalIDs, FieldAccessRightsEnum[] accessRights)
        {
            // The arrays are stored by reference, so element changes a handler makes are seen by
            // whoever passed them in.
            this.fieldID = fieldID;
            this.principalIDs = principalIDs;
            this.accessRights = accessRights;
        }

        /// <summary>
        /// The field to add the permissions to
        /// </summary>
        public long FieldID
        {
            get { return fieldID; }
        }

        /// <summary>
        /// The accounts of groups to add permissions to
        /// </summary>
        public long[] PrincipalIDs
        {
            get { return principalIDs; }
        }

        /// <summary>
        /// Permissions to add
        /// </summary>
        public FieldAccessRightsEnum[] AccessRights
        {
            get { return accessRights; }
        }
    }

    /// <summary>
    /// Defines the arguments for AfterSetFieldAccessRightMultiEventArgs event.
    /// Contains the FieldEntity property updated after adding the permission to the field.
    /// </summary>
    public class AfterSetFieldAccessRightMultiEventArgs : EventArgs
    {
        private Field field;

        /// <summary>
        /// Constructs the AfterSetFieldAccessRightMultiEventArgs class
        /// </summary>
        /// <param name="field">The updated field</param>
        public AfterSetFieldAccessRightMultiEventArgs(Field field)
        {
            this.field = field;
        }

        /// <summary>
        /// Gets the updated field
        /// </summary>
        public Field FieldEntity
        {
            get { return field; }
        }
    }
}
