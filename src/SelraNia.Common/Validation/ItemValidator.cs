using System;
using System.Collections.Generic;
using System.Data;
using SelraNia.Common.ClientDataSets;
using SelraNia.Common.Types;

namespace SelraNia.Common.Validation
{
    /// <summary>
    /// Checks an item that a user submits against its template: every enabled required field of the template
    /// has a value in the item's custom fields. When the submitter is the item's creator, the fields that the
    /// recipients fill (usage Recipient, RecipientResponse) are not asked of them.
    /// </summary>
    public class ItemValidator
    {
        private readonly long m_submitter;
        private readonly CDocDataSet m_item;
        private readonly CTemplateDataset m_template;
        private readonly bool m_isCreator;

        public ItemValidator(long submitter, CDocDataSet item, CTemplateDataset template, bool isCreator)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }

            m_submitter = submitter;
            m_item = item;
            m_template = template;
            m_isCreator = isCreator;
        }

        /// <summary>The errors found; empty when the item is valid.</summary>
        public List<string> GetErrors()
        {
            var errors = new List<string>();
            if (m_template == null || m_item.PrimaryDoc == null)
            {
                return errors;
            }

            var missing = new List<string>();
            foreach (CTemplateDataset.FieldsRow field in m_template.Fields)
            {
                if (field.RowState == DataRowState.Deleted || field.IsRequiredNull() || !field.Required)
                {
                    continue;
                }

                if (!field.IsEnabledNull() && !field.Enabled)
                {
                    continue;
                }

                if (m_isCreator && (field.Usage == (int)FieldUsageEnum.Recipient || field.Usage == (int)FieldUsageEnum.RecipientResponse))
                {
                    continue;
                }

                if (!HasValue(field.FieldID))
                {
                    missing.Add(field.IsNull("Name") ? field.FieldID.ToString() : field.Name);
                }
            }

            if (missing.Count > 0)
            {
                errors.Add(string.Format(SelraNia.Shared.Resources.Messages.Validations.ErrorDocMissingRequiredField, string.Join(", ", missing)));
            }

            return errors;
        }

        /// <summary>Throws a <see cref="ValidationException"/> with the errors found, if any.</summary>
        public void Validate()
        {
            List<string> errors = GetErrors();
            if (errors.Count > 0)
            {
                throw new ValidationException(errors);
            }
        }

        // a value of the field on the primary item, shared or the submitter's own
        private bool HasValue(long fieldID)
        {
            CDocDataSet.DocsRow primary = m_item.PrimaryDoc;
            long docID = primary.IsNull("DocID") ? 0 : primary.DocID;
            foreach (CDocDataSet.CustomFieldsRow row in m_item.CustomFields)
            {
                if (row.RowState == DataRowState.Deleted || row.IsNull("FieldID") || row.FieldID != fieldID)
                {
                    continue;
                }

                if (!row.IsNull("DocID") && row.DocID != docID)
                {
                    continue;
                }

                if (!row.IsNull("PrincipalID") && row.PrincipalID != 0 && row.PrincipalID != m_submitter)
                {
                    continue;
                }

                if ((!row.IsStringValueNull() && row.StringValue.Trim().Length > 0)
                    || !row.IsIntValueNull() || !row.IsFloatValueNull()
                    || (!row.IsDateValueNull() && row.DateValue != DateTime.MinValue))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
