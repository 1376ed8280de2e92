// Stand-in for EPPlus (namespace OfficeOpenXml): one file imports OfficeOpenXml and uses nothing of it, so only the namespace
// has to exist; the package's thousands of public names would only risk clashes in that file.
namespace OfficeOpenXml
{
	public static class __EPPlusNamespaceMarker
	{
	}
}
