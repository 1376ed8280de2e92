// Stand-in for Aspose.Cells, which is not to be had here (paid licence): the workbook the code builds is a real one, made and
// saved through NPOI (read from xlsx, xls or csv, saved as xlsx). As PDF it writes the cells' text without layout;
// sheets are not rendered as images.
using System.Linq;
using NPOI.SS.UserModel;

namespace Aspose.Cells
{
	public class NameCollection
	{
		private readonly Workbook workbook;

		internal NameCollection(Workbook workbook)
		{
			this.workbook = workbook;
		}

		public int Count
		{
			get { return workbook.Book.NumberOfNames; }
		}

		public Name this[int index]
		{
			get { return new Name(workbook.Book.GetNameAt(index)); }
		}

		// null when the workbook has no such name.
		public Name this[string text]
		{
			get
			{
				IName name = workbook.Book.GetName(text);
				return name == null ? null : new Name(name);
			}
		}

		public int Add(string text)
		{
			IName name = workbook.Book.CreateName();
			name.NameName = text;
			return workbook.Book.GetNameIndex(text);
		}

		public void Remove(string[] names)
		{
			foreach (string text in names.Distinct())
			{
				if (workbook.Book.GetName(text) != null)
				{
					workbook.Book.RemoveName(text);
				}
			}
		}
	}
}
