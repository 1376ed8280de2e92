/*
 * Serves a web front end with document data: attachment lists, a table of a document's sub-items,
 * HTML previews, and session and handshake checks. The sub-items path runs from GetDocSubItems
 * through an ancestor search and a report that yields one row of cells per item, into a DataTable.
 * In tree mode that table may hold one copy of an item for each parent it sits under, and each
 * copy's ID carries a "-n" suffix. SortSubItems then strips the suffix to order rows by their
 * place under their parent. Cell text can be cut to lengths read from app settings. Culture needs
 * the SessionInfo that ValidateAccount stores in the ASP.NET session, and Handshake runs license
 * and client checks in a fixed order, turning the first failure into a ServerResponse.
 */
using System;
using System.Web;
using System.Data;
using System.Linq;
using System.Web.UI;
using System.Threading;
using System.Web.UI.WebControls;
using System.Web.Configuration;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Globalization;
using System.IO;
using System.Collections.Generic;

using SelraNia.Common;
using SelraNia.Common.API;
using SelraNia.Common.Types;
using SelraNia.Common.Entities;
using SelraNia.Common.Logging;
using SelraNia.Common.DataSets;
using SelraNia.Common.Config;
using SelraNia.Common.ReportService;
using SelraNia.Common.ClientDataSets;
using SelraNia.Common.DocPreview;
using static SelraNia.Common.Search.CriteriaInformation;
using Aspose.Words;
using SelraNia.Common.Search;
using SelraNia.Server.Data;
using SelraNia.Server.Logic.PrincipalValidators;
using System.Security.Principal;
using Nest;
using SelraNia.Shared.Web.Common;
using SelraNia.Common.ServerAvailability;
using SelraNia.Server.License;
using CommonSessionInfo = SelraNia.Common.Types.CommonSessionInfo;
using SelraNia.Shared;
using SelraNia.Shared.Resources.Messages.Headers;
using SelraNia.Shared.Resources.Messages;
using Microsoft.JScript;

#pragma warning disable 1591

namespace SelraNia.Server.Logic
{
	#region WebLogic

	/// <summary>
	/// Instance methods serve per-request data calls. ValidateAccount and Handshake are static and
	/// work only through HttpContext.Current.
	/// </summary>
	public class WebLogic : IWebLogic
	{
		#region Public Members
		public System.Globalization.CultureInfo Culture
		{
			// Uses m_info when it is set, otherwise the SessionInfo that ValidateAccount put in
			// the session. If neither exists, the cast yields null and reading Culture throws, so
			// ValidateAccount must run first in the session.
			get { return (m_info ?? (SessionInfo)HttpContext.Current.Session[SESSION_KEY]).Culture; }
		}
		#endregion

		#region Private Members
		/// <summary>
		/// Session key under which ValidateAccount stores the SessionInfo and from which Culture
		/// reads it; both must use the same value.
		/// </summary>
		private const string SESSION_KEY = "{19D9ECFD-5305-42b3-970E-90FE64770422}";
		private SessionInfo m_info;
		/// <summary>
		/// Joins an item ID to its copy number in tree mode, so the third copy of item 7 gets the
		/// ID "7-2" (the first copy keeps plain "7"). ReadItemID splits on this character to get 7
		/// back.
		/// </summary>
		private const char ID_SUFFIX_SEPARATOR = '-';
		/// <summary>
		/// These indexes match the order in which GenerateDataTableColumns adds its fixed leading
		/// columns: ID, ParentID, SpecialStatus.
		/// </summary>
		private const int ColumnIndexID = 0;
		private const int ColumnIndexParentID = 1;
		private const int ColumnIndexSpecialStatus = 2;
		private const int ColumnIndexStartOfUserColumns = 3;
		#endregion

		#region GetDocAttachments

		/// <summary>
		/// Builds a one-table DataSet with one row per attachment of the document. Checks run in
		/// this order: the ID must be positive, the doc must exist in DocCache, and the caller must
		/// be able to view it; each failure throws a LogicException with its own code.
		/// </summary>
		public DataSet GetDocAttachments(long accountID, long docID)
		{
			if (docID < 1)
			{
				throw new LogicException("Id must be a positive number", ServerErrorCodes.InvalidParameters);
			}

			var dataSet = CreateAttachmentsViewDataSet();

			Doc doc = DocCache.GetDoc(docID);
			if (doc == null)
			{
				throw new LogicException("Item could not be found [ID=" + docID + "]", ServerErrorCodes.EntityDoesntExist);
			}
			if (!doc.CanViewDoc)
			{
				throw new LogicException("No permission to view this item.", ServerErrorCodes.InvalidParameters);
			}

			if (doc.AttachmentCount > 0)
			{
				foreach (var attachment in doc.Attachments)
				{
					string name = attachment.Name;
					string relativePath = string.Empty;
					var extension = Path.GetExtension(name);

					// Only Email, FileSystem and Link attachments have their stored name split
					// into a file name and a directory. Other types keep the full name and an
					// empty path.
					if (attachment.AttachType == AttachmentTypeEnum.Email || attachment.AttachType == AttachmentTypeEnum.FileSystem || attachment.AttachType == AttachmentTypeEnum.Link)
					{
						// The extension above was taken from the full name, so it is the same
						// whichever branch runs here.
						if (IsFile(attachment.Name))
						{
							// For a stored name such as C:\Docs\plan.pdf, Name becomes "plan.pdf"
							// and Path becomes "C:\Docs".
							name = Path.GetFileName(attachment.Name);
							int index = attachment.Name.IndexOf(name);
							relativePath = Path.GetDirectoryName(attachment.Name);
						}
						else
						{
							name = attachment.Name;
							relativePath = string.Empty;
						}
					}

					// The value order must match the column order built in
					// CreateAttachmentsViewDataSet. BindableName falls back to the file name when
					// DisplayText is null or empty.
					dataSet.Tables[0].Rows.Add(new object[]
						{
							attachment.EntityID, 
							extension,
							GetUserName(attachment.CreatedBy),
							attachment.CreatedOn,
							name,
							string.IsNullOrEmpty(attachment.DisplayText) ? name : attachment.DisplayText,
							relativePath,
							attachment.Notes,							
							attachment.AttachType
						});
				}
			}

			// Marks the added rows as Unchanged, so callers see no pending row changes.
			dataSet.AcceptChanges();
			return dataSet;
		}


		private bool IsFile(string path)
		{
			Uri result;
			return Uri.TryCreate(path, UriKind.RelativeOrAbsolute, out result) && !result.ToString().Contains("file://") ? false : true;
		}

		/// <summary>
		/// IDs of zero or below mean no creator and give an empty string; any other ID goes through
		/// PrincipalCache.
		/// </summary>
		private string GetUserName(long userID)
		{
			if (userID <= 0)
			{
				return string.Empty;
			}
			else
			{
				var principal = PrincipalCache.GetPrincipal(userID);
				return principal.PrincipalName;
			}
		}

		/// <summary>
		/// Column order here fixes the order of the row values in GetDocAttachments. Enum-keyed
		/// columns take their captions from the resource file, and the three string-keyed columns
		/// use their own name as caption.
		/// </summary>
		private DataSet CreateAttachmentsViewDataSet()
		{
			DataSet ds = new DataSet();
			var attachmentsTable = ds.Tables.Add("Attachments");
			AddColumn(attachmentsTable, "ID", "ID", typeof(long));
			AddColumn(attachmentsTable, AttachmentColumnTypeEnum.Type, typeof(string));
			AddColumn(attachmentsTable, AttachmentColumnTypeEnum.Who, typeof(string));
			AddColumn(attachmentsTable, AttachmentColumnTypeEnum.When, typeof(DateTime));
			AddColumn(attachmentsTable, AttachmentColumnTypeEnum.Name, typeof(string));
			AddColumn(attachmentsTable, "BindableName", "BindableName", typeof(string));
			AddColumn(attachmentsTable, AttachmentColumnTypeEnum.Path, typeof(string));
			AddColumn(attachmentsTable, AttachmentColumnTypeEnum.Comment, typeof(string));
			AddColumn(attachmentsTable, "AttachmentType", "AttachmentType", typeof(AttachmentTypeEnum));
			ds.AcceptChanges();

			return ds;
		}

		/// <summary>
		/// Uses the enum name as the column name and the matching localized resource string as the
		/// caption.
		/// </summary>
		private void AddColumn(DataTable table, AttachmentColumnTypeEnum column, Type type)
		{
			AddColumn(table, column.ToString(), SelraNia.Shared.Resources.Enums.AttachmentColumnTypeEnum.ResourceManager.GetString(column.ToString()), type);
		}

		private void AddColumn(DataTable table, string columnName, string columnCaption, Type type)
		{
			table.Columns.Add(columnName, type).Caption = columnCaption;
		}

		#endregion

		#region GetDocSubItems

		/// <summary>
		/// Builds the sub-items grid for a document. It creates the columns, finds every descendant
		/// through an ancestor search, renders report cells for the document and its descendants,
		/// records widths and rows, then sorts. hiddenColumns and columnWidths are filled here for
		/// the caller. In flat mode each item gives one row; otherwise an item gives one row per
		/// parent found in the results.
		/// </summary>
		public DataTable GetDocSubItems(long accountID, long docID, List<SelectedField> columns, out List<string> hiddenColumns, out Dictionary<string, int> columnWidths, bool flatMode)
		{
			// Validate input arguments
			if (docID < 1)
			{
				throw new LogicException("Doc Id must be a positive number", ServerErrorCodes.InvalidParameters);
			}

			if (accountID < 1)
			{
				throw new LogicException("Account Id must be a positive number", ServerErrorCodes.InvalidParameters);
			}


			//Create client dataset of the report, based on the columns selected

			Doc doc = DocCache.GetDoc(docID);

			// DocCache.GetDoc is called without a null check here, unlike in GetDocAttachments.
			if (!doc.CanViewDoc)
			{
				throw new LogicException("No permission to view this item.", ServerErrorCodes.InvalidParameters);
			}

			// Must run before GenerateDataTableColumns, which removes from this list any column
			// the user chose explicitly.
			hiddenColumns = GenerateHiddenColumnsList();
			DataTable subItems = new DataTable();
			subItems.TableName = "SubItems";
			GenerateDataTableColumns(columns, hiddenColumns, subItems);

			List<long> ids = SearchForItems(accountID, docID);
			// With the document itself in ids, items whose direct parent is this document pass the
			// ids.Contains test in FillDataTable and are attached to it.
			ids.Insert(0, docID); //Add current doc to the results list to optimize the report building

			//Then, key make the watch list of all sub-items and build report with relevant columns
			ReportDataSet reportDefinition = GenerateReportDefinition(subItems);

			// Each row of cells lines up by position with the columns of subItems: cell 0 feeds
			// ID, cell 1 holds the parent list, and cell 2 holds the status.
			ReportCell[][] reportData = CreateReportCells(accountID, ids.ToArray(), reportDefinition);

			columnWidths = new Dictionary<string, int>();

			FillColumnWidths(reportData[0], columnWidths, subItems);
			FillDataTable(subItems, reportData, ids, flatMode);
			subItems.AcceptChanges();
			return SortSubItems(subItems);
		}

		/// <summary>
		/// Widths come from the first row of cells only, and the first width seen for a column name
		/// wins. A width of 0 becomes 75.
		/// </summary>
		private void FillColumnWidths(ReportCell[] reportCell, Dictionary<string, int> columnWidths, DataTable subItems)
		{
			//Fill column widths
			int i = 0;
			foreach (ReportCell cell in reportCell)
			{
				if (!columnWidths.ContainsKey(subItems.Columns[i].ColumnName))
				{
					int columnWidth = cell.Width;
					if (columnWidth == 0) columnWidth = 75; // Arbitrary size to use when client is using "auto" sizing
					columnWidths.Add(subItems.Columns[i].ColumnName, columnWidth);
				}
				i++;
			}
		}

		/// <summary>
		/// Tree mode example: item 7 has ParentID "3,5", both 3 and 5 are in ids, and rows "3-1"
		/// and "3-2" already exist. The item then yields row 7 under 3, row 7-1 under 3-1, row 7-2
		/// under 3-2, and row 7-3 under 5. Copies under a parent's copies are found only if that
		/// parent's rows were added earlier in this loop.
		/// </summary>
		private void FillDataTable(DataTable subItems, ReportCell[][] reportData, List<long> ids, bool flatMode)
		{
			WidthConstraintCollection widthConstraints = GetWidthConstraints();
			for (int i = 0; i < reportData.Length; i++)
			{
				// An empty cell splits into one empty token. That token fails to parse, so the row
				// is still added, with an empty parent.
				var parentIDs = reportData[i][1].DisplayValue.Split(','); // Getting parent IDs from the ParentID column
				if (!flatMode && parentIDs != null && parentIDs.Length > 0)
				{
					bool foundParentInResults = false;
					int parentNumber = 0;
					foreach (string parentIDStr in parentIDs)
					{
						bool shouldConsiderParent = false;
						long parentID = -1;
						// When parsing fails, parentID is left at 0, and the LIKE filter below
						// then searches for IDs beginning "0-".
						if (long.TryParse(parentIDStr, out parentID)) shouldConsiderParent = ids.Contains(parentID);
						else shouldConsiderParent = true;   /// Unexpected parentID token, go adding parents and let the client cope with this...

						if (shouldConsiderParent)
						{
							AddReportItemToDataTable(subItems, reportData[i], parentIDStr, parentNumber, widthConstraints);
							parentNumber++;
							DataView dataView = new DataView(subItems);
							// Matches only suffixed copies such as "3-1". The plain "3" row was
							// handled by the add just above.
							dataView.RowFilter = string.Format("{0} LIKE '{1}{2}%'", DataSetColumns.ID, parentID, ID_SUFFIX_SEPARATOR);
							foreach (DataRowView dataRowView in dataView)
							{
								AddReportItemToDataTable(subItems, reportData[i], dataRowView[DataSetColumns.ID.ToString()].ToString(), parentNumber, widthConstraints);
								parentNumber++;
							}
							foundParentInResults = true;
						}
					}

					// No listed parent was in the result set, so the item is added once as a root
					// row.
					if (foundParentInResults == false) AddReportItemToDataTable(subItems, reportData[i], string.Empty, 0, widthConstraints);
				}
				else
				{
					AddReportItemToDataTable(subItems, reportData[i], string.Empty, 0, widthConstraints);
				}
			}
		}

		/// <summary>
		/// Rows without a parent (parentID 0) keep a null Ordinal. The temporary Ordinal column
		/// travels into the clone and is dropped only after the rows are imported in order.
		/// </summary>
		private DataTable SortSubItems(DataTable subItems)
		{
			//Run on each line
			//Get the ID and ParentID
			//Create ordinal based on ParentID and its place in ID
			//Then order the table by ordinal

			DataColumn IDOrdinalColumn = subItems.Columns.Add("Ordinal", typeof(int));

			foreach (DataRow row in subItems.Rows)
			{
				long itemID = ReadItemID(row, ColumnIndexID);
				long parentID = ReadItemID(row, ColumnIndexParentID);

				if (parentID > 0)
				{
					Doc parent = DocCache.GetDoc(parentID);
					// GetChildOrdinal takes the item ID with any copy suffix removed, so every
					// copy of an item sorts to the same place under its parent.
					row[IDOrdinalColumn] = parent.GetChildOrdinal(itemID);
				}
			}

			DataTable sortedSubItems = subItems.Clone();
			DataRow[] orderedSubItems = subItems.Select(String.Empty, "Ordinal");
			foreach (DataRow orderedSubItem in orderedSubItems)
			{
				sortedSubItems.ImportRow(orderedSubItem);
			}
			sortedSubItems.Columns.Remove("Ordinal");
			sortedSubItems.AcceptChanges();

			return sortedSubItems;
		}

		private long ReadItemID(DataRow dataRow, int columnIndex)
		{
			return ReadItemID(dataRow, columnIndex, 0);
		}

		/// <summary>
		/// Expects the cell to hold string text. Examples: "7" gives 7 and "7-2" gives 7. "-2", an
		/// empty cell or a null cell give defaultValue. "7-2-1" throws on the token count, and
		/// "abc" throws on parsing.
		/// </summary>
		private long ReadItemID(DataRow dataRow, int columnIndex, long defaultValue)
		{
			if (dataRow.IsNull(columnIndex)) return defaultValue;

			var idText = dataRow[columnIndex] as string;

			if (string.IsNullOrEmpty(idText)) return defaultValue;

			if (idText.IndexOf(ID_SUFFIX_SEPARATOR) != -1)
			{
				var idTokens = idText.Split(ID_SUFFIX_SEPARATOR);
				if (idTokens.Length == 2)
				{
					idText = idTokens[0];
					if (string.IsNullOrEmpty(idText)) return defaultValue;
				}
				else
				{
					throw new Exception(string.Format("Unexpected tokens: '{0}'.", idText));
				}
			}

			long value;
			if (!long.TryParse(idText, out value))
			{
				throw new Exception(string.Format("Unexpected ID: '{0}'.", idText));
			}
			return value;
		}

		/// <summary>
		/// These columns start hidden. Ordinal is also listed even though SortSubItems removes it
		/// before the table is returned.
		/// </summary>
		private List<string> GenerateHiddenColumnsList()
		{
			List<string> hiddenColumns = new List<string>();
			hiddenColumns.Add(DataSetColumns.ID.ToString());
			hiddenColumns.Add(DataSetColumns.ParentID.ToString());
			hiddenColumns.Add("SpecialStatus");
			hiddenColumns.Add(ColumnTypeEnum.Priority.ToString());
			hiddenColumns.Add("Ordinal");
			return hiddenColumns;
		}


		/// <summary>
		/// The first three fields always go in as Subject, Status and ModifiedOn. After them come
		/// fields for table columns 3 onward, in table order, starting with the fixed Priority
		/// column.
		/// </summary>
		private ReportDataSet GenerateReportDefinition(DataTable subItems)
		{
			// Generate report definition dataset
			ReportDataSet reportDefinition = new ReportDataSet();

			AddReportField(reportDefinition, ReportHelper.GetField((long)ReportFieldID.Subject, false, false));
			AddReportField(reportDefinition, ReportHelper.GetField((long)ReportFieldID.Status, false, false));
			AddReportField(reportDefinition, ReportHelper.GetField((long)ReportFieldID.ModifiedOn, false, false));
			// Add Columns from selection in order they appear
			for (int i = 3; i < subItems.Columns.Count; i++)
			{
				ReportFieldID fieldId;
				// Names that are ColumnTypeEnum values but have no case in TryParseFieldID (From,
				// for instance) fail here and are added as custom fields under their column name.
				if (TryParseFieldID(subItems.Columns[i].ColumnName, out fieldId))
				{
					AddReportField(reportDefinition, ReportHelper.GetField((long)fieldId, false, false));
				}
				else
				{ // Custom Fields
					// ID -1 marks a field looked up by its name, here the table column name; for
					// Folder columns that name has its spaces stripped.
					reportDefinition.ReportFields.AddReportFieldsRow(-1, subItems.Columns[i].ColumnName, true, false, false, 1, 0);
				}
			}

			return reportDefinition;
		}

		
		/// <summary>
		/// The name must match a ColumnTypeEnum member exactly, since Enum.IsDefined is
		/// case-sensitive. Only the members listed in the switch map to a report field; on false
		/// the out value is Subject and has no meaning.
		/// </summary>
		private bool TryParseFieldID(string value, out ReportFieldID reportFieldID)
		{
			reportFieldID = ReportFieldID.Subject;

			if (Enum.IsDefined(typeof(ColumnTypeEnum), value))
			{
				ColumnTypeEnum selectedField = (ColumnTypeEnum)Enum.Parse(typeof(ColumnTypeEnum), value);
				switch (selectedField)
				{
					case ColumnTypeEnum.Letters:
						reportFieldID = ReportFieldID.Letters;
						break;
					case ColumnTypeEnum.Attachments:
						reportFieldID = ReportFieldID.Attachments;
						break;
					case ColumnTypeEnum.Cost:
						reportFieldID = ReportFieldID.Cost;
						break;
					case ColumnTypeEnum.Category:
						reportFieldID = ReportFieldID.Category;
						break;
					case ColumnTypeEnum.UniqueID:
						reportFieldID = ReportFieldID.Numbering;
						break;
					case ColumnTypeEnum.Priority:
						reportFieldID = ReportFieldID.Priority;
						break;
					case ColumnTypeEnum.SubActions:
						reportFieldID = ReportFieldID.SubActionsCount;
						break;
					case ColumnTypeEnum.EpisodeNumber:
						reportFieldID = ReportFieldID.EpisodeNumber;
						break;
					case ColumnTypeEnum.Type:
						reportFieldID = ReportFieldID.Type;
						break;
					case ColumnTypeEnum.StartDate:
						reportFieldID = ReportFieldID.StartDate;
						break;
					case ColumnTypeEnum.Subject:
						reportFieldID = ReportFieldID.Subject;
						break;
					case ColumnTypeEnum.Status:
						reportFieldID = ReportFieldID.Status;
						break;
					default:
						return false;
				}
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Four fixed columns always come first, in the order the ColumnIndex constants expect.
		/// Selected columns follow in the order given. A repeat of a column already present, such
		/// as Priority, is not added again; it is moved to the end so it takes the user's position.
		/// </summary>
		private void GenerateDataTableColumns(List<SelectedField> columns, List<string> hiddenColumns, DataTable subItems)
		{
			subItems.Columns.Add(DataSetColumns.ID.ToString(), typeof(string)).Caption = DataSetColumns.ID.ToString();
			subItems.Columns.Add(DataSetColumns.ParentID.ToString(), typeof(string)).Caption = DataSetColumns.ParentID.ToString();
			subItems.Columns.Add("SpecialStatus", typeof(string)).Caption = "SpecialStatus";
			subItems.Columns.Add(ColumnTypeEnum.Priority.ToString(), GetColumnType(ColumnTypeEnum.Priority)).Caption = SelraNia.Shared.Resources.Enums.ColumnTypeEnum.ResourceManager.GetString(ColumnTypeEnum.Priority.ToString());

			foreach (SelectedField selectedField in columns)
			{
				string columnKey = selectedField.FieldColumn.ToString();
				Type type = GetColumnType(selectedField.FieldColumn);
				if (selectedField.FieldColumn != ColumnTypeEnum.Folder
					&& !subItems.Columns.Contains(columnKey))
				{
					subItems.Columns.Add(columnKey, type).Caption = SelraNia.Shared.Resources.Enums.ColumnTypeEnum.ResourceManager.GetString(columnKey);
				}
				else if (selectedField.FieldColumn == ColumnTypeEnum.Folder)
				{
					// As folder is a custom field, its name might contain spaces, which would break the logic of this code, so one must remove them
					string columnKeyNoSpace = selectedField.FieldName.Replace(" ", "");
					// Two Folder selections whose names differ only in spaces share one column,
					// and the later one is dropped.
					if (!subItems.Columns.Contains(columnKeyNoSpace))
					{
						subItems.Columns.Add(columnKeyNoSpace, type).Caption = selectedField.FieldName;
					}
				}
				else
				{
					subItems.Columns[columnKey].SetOrdinal(subItems.Columns.Count - 1);
				}

				// Choosing a column that starts hidden, Priority for example, makes it visible.
				if (hiddenColumns.Contains(columnKey))
				{
					hiddenColumns.Remove(columnKey);
				}
			}
		}

		/// <summary>
		/// Writes one row from one row of cells. When parentNumber is above 0, the ID gets a
		/// suffix; column 1 takes the given parent instead of the cell text. Column 2 holds the
		/// StatusEnum name, date cells keep only the date part, and the sub-action column holds a
		/// count of raw values.
		/// </summary>
		private void AddReportItemToDataTable(DataTable subItems, ReportCell[] reportCell, string parent, int parentNumber, WidthConstraintCollection widthConstraints)
		{
			ExceptionHelper.ThrowIfArgumentNull(widthConstraints, "widthConstraints");

			// Add cells to row
			int i = 0;
			DataRow newRow = subItems.NewRow();

			foreach (ReportCell cell in reportCell)
			{
				if (i == 0 && parentNumber > 0)
				{
					newRow[i] = cell.DisplayValue + "-" + parentNumber.ToString();
				}
				else if (i == 1)
				{
					newRow[i] = parent;
				}
				else if (i == 2)
				{
					// The first raw value of the status cell is cast to StatusEnum, so its name,
					// for example "Open", is what reaches the client.
					newRow[i] = ((StatusEnum)((object[])cell.RawValues)[0]).ToString();
				}
				else if (cell.DataType == CellDataType.DateTime)
				{
					newRow[i] = ((DateTime)((object[])cell.RawValues)[0]).Date;
				}
				else if (cell.Name.Contains(ReportFieldID.SubActionsCount.ToString()))
				{
					//This is due to a bug in the report.
					newRow[i] = ((object[])cell.RawValues).Length;
				}
				else
				{
					newRow[i] = cell.DisplayValue;
				}

				try
				{
					// Truncation runs on each cell right after its value is set, so it uses the
					// column at the same index.
					ApplyWidthConstraints(widthConstraints, subItems, i, newRow);
				}
				catch (Exception ex)
				{
					Log.ServerLog.Error("Couldn't apply width constraints.", ex);
					continue;
				}

				i++;
			}


			subItems.Rows.Add(newRow);
		}

		/// <summary>
		/// Cells are rendered as plain HTML cells under the account's principal name, leaving
		/// deleted items out. Sorting acts on the array copy passed in, not on the caller's ids
		/// list.
		/// </summary>
		private ReportCell[][] CreateReportCells(long accountID, long[] itemIDs, ReportDataSet reportDefinition)
		{
			Principal principal = PrincipalCache.GetPrincipal(accountID);

			IReport report = ReportBuilder.GetInstance(LayoutType.PlainHTMLCells, accountID, principal.PrincipalName, ReportOptions.ExcludeDeletedItems);
			Array.Sort(itemIDs);
			List<Doc> items = DocCache.GetDocs(itemIDs);

			bool generated = report.Generate(reportDefinition, items.ToArray());
			

			if (!generated)
			{
				throw new LogicException("Failed to create cells.", ServerErrorCodes.UnknownError);
			}
			var reportData = report.Cells;

			return reportData;

		}

		private void AddReportField(ReportDataSet ds, ReportField currReport)
		{
			ds.ReportFields.AddReportFieldsRow(currReport.ID, currReport.Name, false, false, currReport.IsLink, 1, 0);
		}

		/// <summary>
		/// Finds every item whose ancestor is docID. The search row from CreateSearch gets the
		/// integer criterion Doc.Ancestor.ID = docID, stored as criteria XML. The search is then
		/// tagged as a HierarchyView feature with docID as its details.
		/// </summary>
		private List<long> SearchForItems(long accountID, long docID)
		{
			// Then search for all sub-items of this item (based on the "Hierarchy View" search)
			SelraNia.Common.Search.SearchInformation searchInfo = new SelraNia.Common.Search.SearchInformation(CreateSearch(accountID));
			ICriteriaInformation criteria = searchInfo.AdvancedSearchInfo.NewCriteria(FieldDataTypeEnum.Integer);
			criteria.CriteriaField = "Doc.Ancestor.ID";
			criteria.CriteriaValue = docID.ToString();

			searchInfo.AdvancedSearchInfo.AddCriteria(criteria);
			// Search[0] exists because CreateSearch always adds exactly one search row.
			searchInfo.DataSource.Search[0].Criterias = searchInfo.AdvancedSearchInfo.DataSource.GetXml();
			searchInfo.DataSource.Search[0].CrossData = (int)CrossData.SearchCriteria;

			searchInfo.DataSource.FeatureCode = FeatureCode.HierarchyView;
			searchInfo.DataSource.FeatureDetails = docID;
			List<long> userIDs = GetUserItems(accountID, searchInfo.DataSource);

			return userIDs;
		}


		/// <summary>
		/// A null result or an empty ID table gives an empty list rather than null.
		/// </summary>
		private List<long> GetUserItems(long accountID, CSearchDataSet search)
		{
			List<long> userIDs = new List<long>();
			EntityIDDataSet ds = GlobalSettings.Logic.SearchLogic.PerformSearch(accountID, search);
			if (ds != null && ds.IDS.Count > 0)
			{
				foreach (EntityIDDataSet.IDSRow row in ds.IDS)
				{
					userIDs.Add(row.EntityID);
				}
			}
			return userIDs;
		}

		/// <summary>
		/// Builds a one-user search: one principal row for the account, one rights row for it, and
		/// one search row with empty criteria XML that uses that principal in each owner slot.
		/// </summary>
		public CSearchDataSet CreateSearch(long accountID)
		{
			var searchSet = new CSearchDataSet();
			var principalRow = searchSet.Principals.AddPrincipalsRow(accountID, 0, string.Empty, 1, string.Empty, string.Empty, string.Empty);
			searchSet.Rights.AddRightsRow(principalRow, 2);
			CSearchCriteriasDataSet criteriasSet = new CSearchCriteriasDataSet();
			searchSet.Search.AddSearchRow(-1, string.Empty, criteriasSet.GetXml(), 4, principalRow, principalRow, DateTime.Now, principalRow, 0, 0, true, true, true);
			return searchSet;
		}
		#endregion

		#region Doc Preview
		/// <summary>
		/// Renders the document as HTML for the given account. A null client dataset from the
		/// conversion counts as no permission. docSubject is set before the permission check, so it
		/// is filled even when the method then throws.
		/// </summary>
		public string GetDocHTMLPreview(long accountID, long docID, long lastActivityID, int activityCount, out string docSubject)
		{
			// Validate input arguments
			if (docID < 1)
			{
				throw new LogicException("Doc Id must be a positive number", ServerErrorCodes.InvalidParameters);
			}

			if (accountID < 1)
			{
				throw new LogicException("Account Id must be a positive number", ServerErrorCodes.InvalidParameters);
			}

			//Fill the newly created dataset with the doc information
			Doc doc = DocCache.GetDoc(docID);
			docSubject = doc.Subject;

			CommonSessionInfo sessionInfo = CommonSessionInfo.GetThreadSession();
			// The conversion below runs after the thread session carries this assembly's version
			// as the client version.
			sessionInfo.SetClientVersion(GetType().Assembly.GetName().Version);
			CommonSessionInfo.SetThreadSession(sessionInfo);
			CDocDataSet clientDS = DataUtil.ConvertToClientDocDataSet(doc, ClientDataSetOptions.ApplyPermissioms, lastActivityID, activityCount);

			if (clientDS == null)
			{
				throw new LogicException(Errors.ErrorNoPermission, ServerErrorCodes.NoPemissions);
			}
			CDocPreview docPreviw = new CDocPreview();
			docPreviw.UserID = accountID;

			string html = docPreviw.GetHtml(clientDS);


			return html;
		}

        /// <summary>
        /// Same steps as GetDocHTMLPreview; only the final renderer, GetWebUIViewHtml, differs.
        /// </summary>
        public string GetDocWebUIHTMLPreview(long accountID, long docID, long lastActivityID, int activityCount, out string docSubject)
        {
            // Validate input arguments
            if (docID < 1)
            {
                throw new LogicException("Doc Id must be a positive number", ServerErrorCodes.InvalidParameters);
            }

            if (accountID < 1)
            {
                throw new LogicException("Account Id must be a positive number", ServerErrorCodes.InvalidParameters);
            }

            //Fill the newly created dataset with the doc information
            Doc doc = DocCache.GetDoc(docID);
            docSubject = doc.Subject;

            CommonSessionInfo sessionInfo = CommonSessionInfo.GetThreadSession();
            sessionInfo.SetClientVersion(GetType().Assembly.GetName().Version);
            CommonSessionInfo.SetThreadSession(sessionInfo);
            CDocDataSet clientDS = DataUtil.ConvertToClientDocDataSet(doc, ClientDataSetOptions.ApplyPermissioms, lastActivityID, activityCount);

            if (clientDS == null)
            {
                throw new LogicException(Errors.ErrorNoPermission, ServerErrorCodes.NoPemissions);
            }
            CDocPreview docPreviw = new CDocPreview();
            docPreviw.UserID = accountID;

            string html = docPreviw.GetWebUIViewHtml(clientDS); 
            return html;
        }

        /// <summary>
        /// Same steps as GetDocHTMLPreview; only the final renderer, GetFullWebUIViewHtml, differs.
        /// </summary>
        public string GetFullDocWebUIHTMLPreview(long accountID, long docID, long lastActivityID, int activityCount, out string docSubject)
        {
            // Validate input arguments
            if (docID < 1)
            {
                throw new LogicException("Doc Id must be a positive number", ServerErrorCodes.InvalidParameters);
            }

            if (accountID < 1)
            {
                throw new LogicException("Account Id must be a positive number", ServerErrorCodes.InvalidParameters);
            }

            //Fill the newly created dataset with the doc information
            Doc doc = DocCache.GetDoc(docID);
            docSubject = doc.Subject;

            CommonSessionInfo sessionInfo = CommonSessionInfo.GetThreadSession();
            sessionInfo.SetClientVersion(GetType().Assembly.GetName().Version);
            CommonSessionInfo.SetThreadSession(sessionInfo);
            CDocDataSet clientDS = DataUtil.ConvertToClientDocDataSet(doc, ClientDataSetOptions.ApplyPermissioms, lastActivityID, activityCount);

            if (clientDS == null)
            {
                throw new LogicException(Errors.ErrorNoPermission, ServerErrorCodes.NoPemissions);
            }
            CDocPreview docPreviw = new CDocPreview();
            docPreviw.UserID = accountID;

            string html = docPreviw.GetFullWebUIViewHtml(clientDS);
            return html;
        }

		#endregion

		#region enums

		/// <summary>
		/// The names supply the ID and ParentID column names and the column used in the tree-mode
		/// row filter.
		/// </summary>
		private enum DataSetColumns
		{
			ID,
			ParentID,
			Subject,
			Type,
			Status,
			From,
			To,
			DueDate,
			ModifiedOn,
			StartDate,
			AttachmentsCount,
			Priority,
			SubActionsCount,
			CustomField
		}

		#endregion

		#region Private methods

		/// <summary>
		/// Acts only on columns that carry a "SystemField" extended property. System fields are
		/// matched by ColumnTypeEnum and custom fields by column name. Example of a User constraint
		/// of 5: a cell listing 7 names keeps the first 5, joined by commas, plus "...". Example of
		/// a Text constraint of 30: a 40-character subject keeps 30 characters plus "...".
		/// </summary>
		private void ApplyWidthConstraints(WidthConstraintCollection widthConstraints, DataTable subItems, int i, DataRow newRow)
		{
			if (subItems.Columns[i].ExtendedProperties.ContainsKey("SystemField"))
			{
				bool systemField = (bool)subItems.Columns[i].ExtendedProperties["SystemField"];
				WidthConstraint constraint = null;
				if (systemField)
				{
					constraint = widthConstraints.GetSystemField((ColumnTypeEnum)subItems.Columns[i].ExtendedProperties["SystemFieldColumnType"]);
				}
				else
				{
					constraint = widthConstraints.GetCustomField(subItems.Columns[i].ColumnName);
				}

				if (constraint != null)
				{
					var cellValue = newRow[i].ToString();
					if (constraint.ContraintType == WidthConstraintType.User)
					{
						//break cell to multiple usernames by commas and take as many as needed
						var usernames = cellValue.Split(new char[] { ',', ';' });
						if (usernames.Length > constraint.Length)
						{
							cellValue = string.Join(",", usernames, 0, constraint.Length) + "...";
						}
					}
					else if (cellValue.Length > constraint.Length)
					{
						cellValue = cellValue.Substring(0, constraint.Length) + "...";
					}
					newRow[i] = cellValue;
				}
			}
		}

		/// <summary>
		/// Constraints come from app settings. The built-in defaults are used only when no
		/// system-field entry parsed, and custom-field entries are added after them. Any exception
		/// is logged and the entries gathered so far are still returned.
		/// </summary>
		private WidthConstraintCollection GetWidthConstraints()
		{
			WidthConstraintCollection constraintCollection = new WidthConstraintCollection();
			try
			{
				AddSystemFieldWidthConstraints(constraintCollection);
				if (constraintCollection.List.Count == 0)
				{
					AddSystemFieldWidthConstraintsDefaults(constraintCollection);
				}
				AddCustomFieldWidthConstraints(constraintCollection);
			}
			catch (Exception ex)
			{
				Log.ServerLog.Error("An error occured while fetching constraint collection for Hierarchy View", ex);
			}
			return constraintCollection;
		}

		private void AddSystemFieldWidthConstraintsDefaults(WidthConstraintCollection constraintCollection)
		{
			// Defaults: From is cut after 5 user names and Subject after 30 characters.
			constraintCollection.Add(new SystemFieldWidthConstraint(WidthConstraintType.User, 5, ColumnTypeEnum.From));
			constraintCollection.Add(new SystemFieldWidthConstraint(WidthConstraintType.Text, 30, ColumnTypeEnum.Subject));
		}

		/// <summary>
		/// Setting format is entries separated by '|', each "column,type,length", for example
		/// "Subject,Text,30|From,User,5". The column and type names are parsed without regard to
		/// case. An entry with a bad token count or bad values is logged and skipped without
		/// stopping the rest.
		/// </summary>
		private void AddSystemFieldWidthConstraints(WidthConstraintCollection constraintCollection)
		{
			string constraintsString = WebConfigurationManager.AppSettings["HierarchyView_SystemFields_WidthConstraints"];

			if (string.IsNullOrEmpty(constraintsString))
			{
				return;
			}
			string[] constraintsRows = constraintsString.Split(new char[] { '|' });
			foreach (string constraint in constraintsRows)
			{
				string[] constraintTokens = constraint.Split(new char[] { ',' });
				if (constraintTokens.Length != 3)
				{
					Log.ServerLog.Error("There was a problem parsing the contraint - format  is invalid  (should be \"<ColumnTypeEnum value>,<User or Text>,<length>\"). Constraint will be ignored. [Constraint = \"" + constraint + "\"]");
					continue;
				}
				try
				{
					var type = GetColumnType(constraintTokens[0]);
					var constraintType = GetConstraintType(constraintTokens[1]);
					var length = GetLength(constraintTokens[2]);

					constraintCollection.Add(new SystemFieldWidthConstraint(constraintType, length, type));
				}
				catch (Exception ex)
				{
					Log.ServerLog.Error("Couldn't parse constraint so the constraint will be ignored - \"" + constraint + "\"", ex);
				}
			}
		}

		/// <summary>
		/// Same format as the system-field setting, except that the first token is a custom field
		/// name. It is compared as-is against table column names.
		/// </summary>
		private void AddCustomFieldWidthConstraints(WidthConstraintCollection constraintCollection)
		{
			string constraintsString = WebConfigurationManager.AppSettings["HierarchyView_CustomFields_WidthConstraints"];
			if (string.IsNullOrEmpty(constraintsString))
			{
				return;
			}
			string[] constraintsRows = constraintsString.Split(new char[] { '|' });
			foreach (string constraint in constraintsRows)
			{
				string[] constraintTokens = constraint.Split(new char[] { ',' });
				if (constraintTokens.Length != 3)
				{
					Log.ServerLog.Error("There was a problem parsing the contraint - format is invalid  (should be \"<Custom field  name>,<User or Text>,<length>\"). Constraint will be ignored. [Constraint = \"" + constraint + "\"]");
					continue;
				}
				try
				{
					var name = constraintTokens[0];

					var constraintType = GetConstraintType(constraintTokens[1]);
					var length = GetLength(constraintTokens[2]);

					constraintCollection.Add(new CustomFieldWidthConstraint(constraintType, length, name));
				}
				catch (Exception ex)
				{
					Log.ServerLog.Error("Couldn't parse constraint so the constraint will be ignored - \"" + constraint + "\"", ex);
				}
			}
		}

		/// <summary>
		/// Wraps the parse failure so the log says which token was at fault. The value is not
		/// range-checked.
		/// </summary>
		private int GetLength(string value)
		{
			try
			{
				return int.Parse(value);
			}
			catch (Exception ex)
			{
				throw new Exception("Length could not be parsed as a numeric type", ex);
			}
		}

		/// <summary>
		/// Case-insensitive, so "user" and "TEXT" both match.
		/// </summary>
		private WidthConstraintType GetConstraintType(string value)
		{
			try
			{
				return (WidthConstraintType)Enum.Parse(typeof(WidthConstraintType), value, true);
			}
			catch (Exception ex)
			{
				throw new Exception("Constraint type does  not match any WidthConstraintType value", ex);
			}
		}

		/// <summary>
		/// Case-insensitive, unlike GetDefaultColumns and TryParseFieldID.
		/// </summary>
		private ColumnTypeEnum GetColumnType(string value)
		{
			try
			{
				return (ColumnTypeEnum)Enum.Parse(typeof(ColumnTypeEnum), value, true);
			}
			catch (Exception ex)
			{
				throw new Exception("Column type does not match any ColumnTypeEnum value", ex);
			}
		}

		#region WidthConstraint

		/// <summary>
		/// User counts names split on ',' or ';'; Text counts characters.
		/// </summary>
		private enum WidthConstraintType
		{
			User,
			Text
		}

		/// <summary>
		/// Holds the shared part of a constraint, its kind and its length; the subclasses add the
		/// column it applies to.
		/// </summary>
		private abstract class WidthConstraint
		{
			private WidthConstraintType _type;
			private int _length;

			public WidthConstraintType ContraintType
			{
				get { return _type; }
				set { _type = value; }
			}

			public int Length
			{
				get { return _length; }
				set { _length = value; }
			}

			public WidthConstraint(WidthConstraintType type, int length)
			{
				ContraintType = type;
				Length = length;
			}
		}

		private class SystemFieldWidthConstraint : WidthConstraint
		{
			private ColumnTypeEnum _column;

			public ColumnTypeEnum ColumnType
			{
				get { return _column; }
				set { _column = value; }
			}

			public SystemFieldWidthConstraint(WidthConstraintType type, int length, ColumnTypeEnum columnType) :
				base(type, length)
			{
				ColumnType = columnType;
			}
		}

		private class CustomFieldWidthConstraint : WidthConstraint
		{
			private string _column;

			public string ColumnName
			{
				get { return _column; }
				set { _column = value; }
			}

			public CustomFieldWidthConstraint(WidthConstraintType type, int length, string columnName) :
				base(type, length)
			{
				ColumnName = columnName;
			}
		}

		/// <summary>
		/// Both lookups return the first match in insertion order, so among duplicate entries the
		/// earliest added wins. A null result means no truncation.
		/// </summary>
		private class WidthConstraintCollection
		{
			readonly List<WidthConstraint> _list = new List<WidthConstraint>();
			public List<WidthConstraint> List
			{
				get { return _list; }
			}

			public void Add(WidthConstraint item)
			{
				ExceptionHelper.ThrowIfArgumentNull(item, "item");
				List.Add(item);
			}

			public SystemFieldWidthConstraint GetSystemField(ColumnTypeEnum columnType)
			{
				foreach (var constraint in List)
				{
					if (constraint != null && constraint is SystemFieldWidthConstraint)
					{
						SystemFieldWidthConstraint constraintAsField = constraint as SystemFieldWidthConstraint;
						if (constraintAsField.ColumnType == columnType)
						{
							return constraintAsField;
						}
					}
				}
				return null;
			}

			public CustomFieldWidthConstraint GetCustomField(string columnName)
			{
				foreach (var constraint in List)
				{
					if (constraint != null && constraint is CustomFieldWidthConstraint)
					{
						CustomFieldWidthConstraint constraintAsField = constraint as CustomFieldWidthConstraint;
						if (constraintAsField.ColumnName == columnName)
						{
							return constraintAsField;
						}
					}
				}
				return null;
			}
		}

		#endregion




		/// <summary>
		/// Reads a comma list of column names from the server settings, falling back to the
		/// built-in list. Names are trimmed and then parsed case-sensitively, so an unknown name
		/// makes Enum.Parse throw.
		/// </summary>
		public List<SelectedField> GetDefaultColumns()
		{
			List<SelectedField> fields = new List<SelectedField>();
			string[] defaultColumns = GlobalSettings.ServerSettings["SelraNia.ActionMail"].AsString("DefaultSubItemsColumns", "Subject, Type, Status, From, To, DueDate, ModifiedOn").Split(',');
			foreach (var defaultColumn in defaultColumns)
			{
				string trimmed = defaultColumn.Trim();
				ColumnTypeEnum columnType = (ColumnTypeEnum)Enum.Parse(typeof(ColumnTypeEnum), trimmed);
				fields.Add(new SelectedField(columnType, SelraNia.Shared.Resources.Enums.ColumnTypeEnum.ResourceManager.GetString(trimmed)));
			}

			return fields;
		}

		/// <summary>
		/// Sets the CLR type of grid columns: Priority and SubActions are int, the three date
		/// columns are DateTime, UniqueID is long, and all others are string.
		/// </summary>
		private Type GetColumnType(ColumnTypeEnum col)
		{
			switch (col)
			{
				case ColumnTypeEnum.Priority:
				case ColumnTypeEnum.SubActions:
					return typeof(int);
				case ColumnTypeEnum.StartDate:
				case ColumnTypeEnum.EndDate:
				case ColumnTypeEnum.ModifiedOn:
					return typeof(DateTime);
				case ColumnTypeEnum.UniqueID:
					return typeof(long);
			}
			return typeof(string);
		}

		#endregion

		#region AccessControl


		/// <summary>
		/// On the session's first call, creates a SessionInfo for accountID and stores it. Later
		/// calls in the same session reuse the stored one whatever accountID is passed. Each call
		/// then sets the thread's UI culture and thread session from it.
		/// </summary>
		public static void ValidateAccount(long accountID)
		{
			//Check if Object is Exists In Current Session
			object m_SessionInfo = System.Web.HttpContext.Current.Session[SESSION_KEY];
			SessionInfo m_info;
			//If Null Create a session for the Account
			if (m_SessionInfo == null)
			{
				m_info = new SessionInfo(HttpContext.Current.Request, accountID, SessionInfo.Options.WebAccess);
				HttpContext.Current.Session[SESSION_KEY] = m_info;
			}
			else
			{
				//Restore session from cache
				m_info = (SessionInfo)m_SessionInfo;
			}

			Thread.CurrentThread.CurrentUICulture = m_info.Culture;
			SelraNia.Common.Types.CommonSessionInfo.SetThreadSession(m_info.CommonInfo);
		}

		public static ServerResponse Handshake()
		{
			return Handshake(true);
		}

		/// <summary>
		/// Checks run in order: license domain, license period, then (if requested) client
		/// compatibility. The first non-null exception skips the later checks and decides the
		/// response.
		/// </summary>
		public static ServerResponse Handshake(bool checkClientVersion)
		{
			ServerResponse response;
			try
			{
				Exception ex = ServerLicense.CheckLicenseDomain(false);
				if (ex == null) // domain OK?
				{
					ex = ServerLicense.CheckLicensePeriod(false);
					Log.ServerLog.Debug("CheckLicensePeriod error: ", ex);
					if (ex == null) // License period OK?
					{
						if (checkClientVersion)
						{
							ex = ClientCompatibility.Instance.ValidateCurrent(false);
							Log.ServerLog.Debug("ValidateCurrent error: ", ex);
						}
						// Building a SessionInfo for account 0 exercises the server, for example
						// database access; any failure it throws is caught below and reported the
						// same way.
						if (ex == null) // Version OK?
						{
							// No error at the previous levels, "touch" the session to make sure the server is operational (ex: DB access)
							SessionInfo info = new SessionInfo(System.Web.HttpContext.Current.Request, 0);
						}
					}
				}
				response = ResponseFromException(ex);
			}
			catch (Exception ex)
			{
				response = ResponseFromException(ex);
			}
			return response;
		}

		/// <summary>
		/// A null exception gives Valid. A LogicException, whether thrown directly or found as the
		/// inner exception, maps its license and client codes to matching statuses and any other
		/// code to ErrorIn. Other exceptions give ErrorIn with their message. Every non-Valid
		/// result is logged.
		/// </summary>
		private static ServerResponse ResponseFromException(Exception ex)
		{
			ServerResponse response;
			response = new ServerResponse();
			response.CustomAuthentication = LoginValidator.Current.IsIndependent;
			if (ex == null)
			{
				response.Status = ResponseStatus.Valid;
			}
			else if (ex is LogicException || ex.InnerException is LogicException)
			{
				LogicException logicException = ex is LogicException ? (LogicException)ex : (LogicException)ex.InnerException;
				if (logicException.ErrorCode == ServerErrorCodes.LicenseDomainNotMatch)
				{
					response.Status = ResponseStatus.LicenseDomainNotMatch;
				}
				else if (logicException.ErrorCode == ServerErrorCodes.LicenseDomainPeriod)
				{
					response.Status = ResponseStatus.LicenseDomainPeriod;
				}
				else if (logicException.ErrorCode == ServerErrorCodes.LicenseLastsUpgradeDate)
				{
					response.Status = ResponseStatus.LicenseLastsUpgradeDate;
				}
				else if (logicException.ErrorCode == ServerErrorCodes.ClientIsNotSupported)
				{
					response.Status = ResponseStatus.ClientIsNotSupported;
				}
				else
				{
					response.Status = ResponseStatus.ErrorIn;
				}
				response.Message = logicException.Message;
			}
			else
			{
				response.Status = ResponseStatus.ErrorIn;
				response.Message = ex.Message;
			}
			if (response.Status != ResponseStatus.Valid)
			{
				Log.ServerLog.Error("Handshake returned " + response.Status.ToString(), ex);
			}
			return response;
		}


		#endregion
	}
	#endregion

}
