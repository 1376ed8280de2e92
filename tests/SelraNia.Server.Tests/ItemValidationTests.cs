/*
 * Validates one item against a template with two required fields, Budget (Common) and Answer
 * (Recipient), before and after Budget gets a value. The call with 7 and true does not report
 * Answer, while the call with 8 and false does once Budget is filled.
 */
using SelraNia.Common.ClientDataSets;
using SelraNia.Common.Types;
using SelraNia.Common.Validation;
using Xunit;

namespace SelraNia.Server.Tests
{
	// Submitting an item (BaseMeetingLogic via ValidatorFactory) is refused while a required field of its template is empty.
	public class ItemValidationTests
	{
		/// <summary>
		/// Each field made here is required and enabled, so the two fields differ only in ID, name
		/// and usage.
		/// </summary>
		private static void AddField(CTemplateDataset template, long fieldID, string name, FieldUsageEnum usage)
		{
			CTemplateDataset.FieldsRow field = template.Fields.NewFieldsRow();
			field.FieldID = fieldID;
			field.Name = name;
			field.Required = true;
			field.Enabled = true;
			field.Usage = (int)usage;
			template.Fields.AddFieldsRow(field);
		}

		[Fact]
		public void RequiredFields_MustHaveAValue_RecipientFieldsNotFromTheCreator()
		{
			CTemplateDataset template = new CTemplateDataset();
			AddField(template, 5, "Budget", FieldUsageEnum.Common);
			AddField(template, 6, "Answer", FieldUsageEnum.Recipient);
			CDocDataSet item = new CDocDataSet();
			CDocDataSet.DocsRow doc = item.Docs.NewDocsRow();
			doc.DocID = 100;
			item.Docs.AddDocsRow(doc);

			ValidationException error = Assert.Throws<ValidationException>(() => ValidatorFactory.GetValidator(7, item, template, true).Validate());
			Assert.Equal("These required fields are missing: Budget", Assert.Single(error.ValidationErrors));

			// A CustomFields row with the item's DocID and FieldID 5 gives Budget its value, and
			// nothing fills Answer.
			CDocDataSet.CustomFieldsRow value = item.CustomFields.NewCustomFieldsRow();
			value.DocID = 100;
			value.FieldID = 5;
			value.StringValue = "1000";
			item.CustomFields.AddCustomFieldsRow(value);

			ValidatorFactory.GetValidator(7, item, template, true).Validate();
			Assert.Equal("These required fields are missing: Answer", Assert.Single(ValidatorFactory.GetValidator(8, item, template, false).GetErrors()));
		}
	}
}
