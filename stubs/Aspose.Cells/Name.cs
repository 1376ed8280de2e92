// Stand-in for Aspose.Cells, which is not to be had here (paid licence): the workbook the code builds is a real one, made and
// saved through NPOI (read from xlsx, xls or csv, saved as xlsx). As PDF it writes the cells' text without layout;
// sheets are not rendered as images.
using NPOI.SS.UserModel;

namespace Aspose.Cells
{
	public class Name
	{
		private readonly IName name;

		internal Name(IName name)
		{
			this.name = name;
		}

		public string Text
		{
			get { return name.NameName; }
		}

		// "='Sheet'!$A$1:$A$9".
		public string RefersTo
		{
			set { name.RefersToFormula = (value ?? "").TrimStart('='); }
		}
	}
}
