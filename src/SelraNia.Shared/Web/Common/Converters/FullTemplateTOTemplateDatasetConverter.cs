using SelraNia.Common.ClientDataSets;
using SelraNia.Shared.Web.Common.Entities.Templates;

namespace SelraNia.Shared.Web.Common.Converters
{
	/// <summary>A template as the client data set that the exit points and the template save read.</summary>
	public static class FullTemplateTOTemplateDatasetConverter
	{
		public static CTemplateDataset ToTemplateDataset(FullTemplate template, long delegateID)
		{
			return template.ToTemplateDataset(delegateID);
		}
	}
}
