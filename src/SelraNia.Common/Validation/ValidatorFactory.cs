using SelraNia.Common.ClientDataSets;

namespace SelraNia.Common.Validation
{
    /// <summary>The validator of an item that a user submits with its template.</summary>
    public static class ValidatorFactory
    {
        public static ItemValidator GetValidator(long submitter, CDocDataSet item, CTemplateDataset template, bool isCreator)
        {
            return new ItemValidator(submitter, item, template, isCreator);
        }
    }
}
