using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SelraNia.Common.DataSets;
using SelraNia.Common.Entities;
using SelraNia.Common.Types;

namespace SelraNia.Common.Helpers
{
	/// <summary>Texts made of documents, their principals and their field values (lists are comma separated IDs).</summary>
	public static class DocHelper
	{
		public static string GetPrincipalsList(IEnumerable<long> principalIDs)
		{
			if (principalIDs == null)
			{
				return string.Empty;
			}
			return string.Join(",", principalIDs.Select(id => id.ToString(CultureInfo.InvariantCulture)).ToArray());
		}

		/// <summary>The principals that hold right on doc.</summary>
		public static string GetPrincipalsList(Doc doc, DocRightsEnum right)
		{
			return doc == null ? string.Empty : GetPrincipalsList(doc.DocUsers(right));
		}

		/// <summary>The groups (groups true) or the other principals (groups false) that hold right on doc.</summary>
		public static string GetPrincipalsList(Doc doc, DocRightsEnum right, bool groups)
		{
			if (doc == null)
			{
				return string.Empty;
			}
			List<long> ids = new List<long>();
			foreach (long id in doc.DocUsers(right) ?? new long[0])
			{
				Principal principal = PrincipalCache.GetPrincipal(id);
				bool isGroup = principal != null && principal.IsGroup();
				if (isGroup == groups)
				{
					ids.Add(id);
				}
			}
			return GetPrincipalsList(ids);
		}

		public static string GetDocsList(IEnumerable<Doc> docs)
		{
			if (docs == null)
			{
				return string.Empty;
			}
			return GetPrincipalsList(docs.Where(d => d != null).Select(d => d.EntityID));
		}

		/// <summary>The kind of the document (its DocType's name).</summary>
		public static string GetTypeName(Doc doc)
		{
			return doc == null ? string.Empty : doc.DocType.ToString();
		}

		/// <summary>The text of a single lookup value; empty when none is chosen or it is unknown.</summary>
		public static string TranslateLookupValue(Field field, long lookupID)
		{
			if (lookupID <= 0 || lookupID == long.MinValue)
			{
				return string.Empty;
			}
			LookupValue value = LookupValueCache.GetLookupValue(lookupID);
			if (value == null || (field != null && value.FieldID != 0 && value.FieldID != field.EntityID))
			{
				return string.Empty;
			}
			return value.Value ?? string.Empty;
		}

		/// <summary>The texts of a multi-lookup value ("12,15"), joined with ", ".</summary>
		public static string TranslateMultiLookupValue(Field field, string lookupIDs)
		{
			List<string> texts = new List<string>();
			foreach (long id in CustomFieldHelper.ParseCSVString(lookupIDs))
			{
				string text = TranslateLookupValue(field, id);
				if (text.Length > 0)
				{
					texts.Add(text);
				}
			}
			return string.Join(", ", texts.ToArray());
		}

		/// <summary>The value of a document's field as it is shown (lookups by their text).</summary>
		public static string FieldValueAsString(DocDataSet dds, long docID, long fieldID, long principalID)
		{
			if (dds == null)
			{
				return string.Empty;
			}
			DocDataSet.ABCustomFieldsRow row = dds.ABCustomFields.FindByDocIDFieldIDPrincipalID(docID, fieldID, principalID);
			if (row == null)
			{
				return string.Empty;
			}
			Field field = FieldCache.GetField(fieldID);
			FieldDataTypeEnum type = field != null ? field.DataType : FieldDataTypeEnum.String;
			switch (type)
			{
				case FieldDataTypeEnum.Lookup:
					return row.IsIntValueNull() ? string.Empty : TranslateLookupValue(field, row.IntValue);
				case FieldDataTypeEnum.MultiLookup:
					return row.IsStringValueNull() ? string.Empty : TranslateMultiLookupValue(field, row.StringValue);
				case FieldDataTypeEnum.Date:
					return row.IsDateValueNull() ? string.Empty : row.DateValue.ToString(CultureInfo.CurrentCulture);
				case FieldDataTypeEnum.Float:
					return row.IsFloatValueNull() ? string.Empty : row.FloatValue.ToString(CultureInfo.CurrentCulture);
				case FieldDataTypeEnum.Int:
					return row.IsIntValueNull() ? string.Empty : row.IntValue.ToString(CultureInfo.CurrentCulture);
				default:
					if (!row.IsStringValueNull())
					{
						return row.StringValue;
					}
					return row.IsIntValueNull() ? string.Empty : row.IntValue.ToString(CultureInfo.CurrentCulture);
			}
		}
	}
}
