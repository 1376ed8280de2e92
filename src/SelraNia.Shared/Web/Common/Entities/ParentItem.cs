/*
 * Extends ItemBase with the parent-side data a sub item needs: its creator, user info, fields by
 * id, the child and parent doc ids, the parent type and response fields.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	public class ParentItem : Templates.ItemBase
	{
		public ParentItem()
		{
			Fields = new Dictionary<string, Templates.ParentFieldValue>();
		}

		// The parent as its sub items see it: its main data and its field values keyed by field id.
		public ParentItem(Item item)
			: this()
		{
			// A null item leaves Fields empty, as this() created it, and every other property at
			// its default.
			if (item == null)
			{
				return;
			}
			DocID = item.DocID;
			DocType = item.DocType;
			Status = item.Status;
			Subject = item.Subject;
			Reference = item.Reference;
			Template = item.Template;
			CreatedBy = item.CreatedBy;
			ItemUserInfo = item.ItemUserInfo;
			// Without field values, Fields stays empty rather than null.
			if (item.FieldsValues != null)
			{
				foreach (Templates.FieldValue fv in item.FieldsValues)
				{
					// Each value is keyed by its field id as text, so field 42 goes under "42"; a
					// later value with the same id overwrites the earlier one.
					Fields[fv.FieldID.ToString()] = new Templates.ParentFieldValue { DocID = fv.DocID, FieldID = fv.FieldID.ToString(), Key = fv.Key, PrincipalID = fv.PrincipalID, PrincipalName = fv.PrincipalName, Value = fv.Value };
				}
			}
		}

		public long ChildID { get; set; }
		public IDNameItem CreatedBy { get; set; }
		public Dictionary<string, Templates.ParentFieldValue> Fields { get; set; }
		public List<ItemUserInfo> ItemUserInfo { get; set; }
		public long ParentDocID { get; set; }
		public Enums.ParentType ParentType { get; set; }
		public string Reference { get; set; }
		public Dictionary<string, Dictionary<string, string>> ResponseFields { get; set; }
		public string Subject { get; set; }
		public int? UserStatus { get; set; }
	}
}
