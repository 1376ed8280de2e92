using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities
{
	// A dashboard pane whose field values (Values, comma separated) affect other tiles.
	public class AffectingPane
	{
		public long FieldID { get; set; }
		public long TemplateID { get; set; }
		public string Values { get; set; }
		public List<ScreenItem> AffectedTiles { get; set; }
	}
}
