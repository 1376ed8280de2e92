/*
 * Declares document operations on top of the activity calls that IStandAloneLogic supplies. These
 * cover attachments (add, update, delete, copy, read the bytes), parent-child links, folder and
 * recycle moves, publishing, custom field values, and starting an item from a CDocDataSet. The
 * batch calls take arrays of long IDs.
 */
using System.Collections.Generic;
using SelraNia.Common.ClientDataSets;
using SelraNia.Common.Entities;
using SelraNia.Common.Types;

namespace SelraNia.Common.API
{
	public interface IDocLogic : IStandAloneLogic
	{
		/// <summary>
		/// The last two parameters are optional, so callers may leave them out.
		/// </summary>
		long AddAttachment(long docID, string fullFileName, AttachmentTypeEnum attachType, string notes, byte[] data, string displayText, bool addActivity, string reference = "", long fieldId = 0);
		void UpdateAttachment(long attachID, string name, string notes, byte[] data, string displayText, AttachmentTypeEnum attachType);
		void DeleteAttachment(long attachID);
		void DeleteAttachment(long attachID, bool addActivity);
		void CopyAttachments(long delegateID, long sourceID, long targetID);
		byte[] GetAttachmentData(long attachID);
		Doc AddToParent(long parentID, long childID, bool checkIfExists, bool copyFromParent);
		Doc RemoveFromParent(long parentID, long childID);
		void DocsFirstAccessedByDelegate(long[] docIDs);
		int HasImplicitRightInt(long docID, long accountID);
		void MoveToFolder(long currentFolderID, long targetFolderID, long[] docIDs);
		void MoveToRecycle(long[] docIDs);
		void RestoreFromRecycle(long[] docIDs);
		Doc PublishDoc(long docID, HashSet<long> subItemsNewList = null);
		Doc PublishDoc(long docID, bool performDistribution, bool createRetroactiveRecurrentItem = false, bool isNew = false, HashSet<long> subItemsNewList = null);
		/// <summary>
		/// The optional defaults are: read-only fields are not updated, an activity is added, and
		/// required fields are enforced. authorizedUser is a nullable long whose default is 0, not
		/// null.
		/// </summary>
		Doc SetCustomFieldValues(long docID, CustomFieldStruct[] customFields, bool updateReadOnlyFields = false, bool addActivity = true, bool enforceRequiredFields = true, long? authorizedUser = 0);
		Doc StartItem(long accountID, CDocDataSet ds);
	}
}
