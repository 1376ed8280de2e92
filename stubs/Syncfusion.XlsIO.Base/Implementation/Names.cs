// Stand-in for Syncfusion.XlsIO, which is not to be had here (paid licence): the workbook the code builds or reads is a real one,
// made, read and saved through NPOI (xlsx, or xls for Excel97to2003). Rows and columns count from 1, as in XlsIO.
using NPOI.SS.UserModel;

namespace Syncfusion.XlsIO.Implementation
{
	internal class Names : INames
	{
		private readonly Workbook workbook;

		public Names(Workbook workbook)
		{
			this.workbook = workbook;
		}

		public int Count
		{
			get { return workbook.Book.NumberOfNames; }
		}

		// null when the workbook has no such name.
		public IName this[string name]
		{
			get
			{
				NPOI.SS.UserModel.IName found = workbook.Book.GetName(name);
				return found == null ? null : new Name(found);
			}
		}

		public bool Contains(string name)
		{
			return workbook.Book.GetName(name) != null;
		}

		public IName Add(string name)
		{
			NPOI.SS.UserModel.IName created = workbook.Book.CreateName();
			created.NameName = name;
			return new Name(created);
		}

		public void RemoveAt(int index)
		{
			workbook.Book.RemoveName(index);
		}
	}
}
