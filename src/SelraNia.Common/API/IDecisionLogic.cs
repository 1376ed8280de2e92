/*
 * Adds decision deletion and duplication to the document logic it extends.
 */
using System.Collections.Generic;
using SelraNia.Common.Entities;
using SelraNia.Common.Types;

namespace SelraNia.Common.API
{
	public interface IDecisionLogic : IDocLogic
	{
		List<Doc> DeleteDecision(long[] decisionIDs, DecisionDelete[] decisionDeleteParam);
		Doc DuplicateDecision(long decisionID, bool copyAttachment);
	}
}
