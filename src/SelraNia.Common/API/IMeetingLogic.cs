/*
 * Adds one call to the document logic: it takes a Doc and bytes and returns bytes.
 */
using SelraNia.Common.Entities;

namespace SelraNia.Common.API
{
	public interface IMeetingLogic : IDocLogic
	{
		byte[] UpdateDocumentTimestamp(Doc doc, byte[] bytes);
	}
}
