// Stand-in for the old System.Linq.Dynamic package, which is not served (System.Linq.Dynamic.Core has another namespace): one file
// imports System.Linq.Dynamic and uses nothing of it, so only the namespace has to exist.
namespace System.Linq.Dynamic
{
	public static class __LinqDynamicNamespaceMarker
	{
	}
}
