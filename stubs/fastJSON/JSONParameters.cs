// Stand-in for fastJSON's serializer options, which are not to be had here: the one option SelraNia.Server sets.
// JSONHelper.ToJSON(obj, parameters) writes repeated objects inline whatever it is given.
namespace fastJSON
{
	public class JSONParameters
	{
		public bool InlineCircularReferences { set { } }
	}
}
