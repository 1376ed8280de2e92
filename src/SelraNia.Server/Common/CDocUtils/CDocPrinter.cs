using SelraNia.Common.ClientDataSets;
using SelraNia.Common.Config;
using SelraNia.Common.DocPreview;
using SelraNia.Common.Entities;
using SelraNia.Server.Data;

namespace SelraNia.Server.Common.CDocUtils
{
	/// <summary>
	/// Adds no members; it behaves exactly as PrintOptions.
	/// </summary>
	public class DocPrintOptions : PrintOptions
	{
		// Nothing to do here.
	}

	/// <summary>
	/// Server side cdoc printer.
	/// </summary>
	public class CDocPrinter : BaseCDocPrinter
	{
		const string PRINT_LOGO_PATH = "Images/Print.png";

		public CDocPrinter(long userID, PrintOptions options) : base(userID, options)
		{
			// Nothing to do here.
		}

		/// <summary>
		/// Null means no extra fit-to-page tags.
		/// </summary>
		protected override string GetCustomFitToPageHtmlTags()
		{
			return null;
		}

		/// <summary>
		/// Get printable item.
		/// </summary>
		protected override CDocDataSet EnsurePrintData(long userId, CDocDataSet data, PrintOptions options)
		{
			// Supplies the server-side loaders for activities, the cached item and the item
			// reloaded from the server.
			return EnsurePrintData(
				userId, 
				data, 
				options, 
				GetItemActivities, 
				GetItemFromCache, 
				GetItemFromServer);
		}

		/// <summary>
		/// Return activities for item only if user has permission.
		/// </summary>
		private static CDocDataSet GetItemActivities(ItemRef itemRef)
		{
			// Returns an empty data set when the doc is not found or the user cannot view it.
			var data = new CDocDataSet();
			CDocDataSet.ActivitiesDataTable acttable = data.Activities;

			var resultDoc = DocCache.GetDoc(itemRef.DocID);
			if (resultDoc != null && resultDoc.CanViewDoc)
			{
				var acts = resultDoc.GetLatestActivities(long.MinValue, -1, false, false);
				
				var acts2 = acts;
				
				// Constraints stay off while rows are added. Turning them back on checks every row
				// and throws if any violates a constraint.
				data.EnforceConstraints = false;
				foreach (var a in acts2)
				{
					var activity = acttable.NewActivitiesRow();
					activity.ActivityID = a.EntityID;
					activity.TStamp = a.Timestamp;
					activity.CreatedOn = a.CreatedOn;
					activity.CreatedBy = a.CreatedBy;
					activity.CreatedByDelegate = a.CreatedByDelegate;
					activity.ActivityType = (int)a.ActivityType;
					activity.Description = a.Description;
					activity.RichDescription = a.RichDescription;
					activity.SysText = a.ActivitySysText;
					activity.CanEdit = a.CanEdit;
					activity.CanDelete = a.CanDelete;
					activity.TransactionID = a.TransactionID;

					AddUserRow(data, a.CreatedBy);

					// Adds the delegate only when it differs from the creator. AddUserRow also
					// skips IDs already present, so no user is added twice.
					if (a.CreatedByDelegate != a.CreatedBy)
					{
						AddUserRow(data, a.CreatedByDelegate);
					}

					acttable.AddActivitiesRow(activity);
				}
				data.EnforceConstraints = true;
				data.AcceptChanges();
			}

			return data;
		}

		private static CDocDataSet GetItemFromCache(ItemRef itemRef)
		{
			var doc = DocCache.GetDoc(0, itemRef.DocID, false);

			// Clone data because printing could be async and custom fields
			// may be used on that async by user interactions.
			// Don't hydrate custom fields, printer will hydrate all custom fields which print needs using limited queries. It is more efficient.
			var data = DataUtil.ConvertToClientDocDataSet(doc, ClientDataSetOptions.None);

			return data;
		}

		private static CDocDataSet GetItemFromServer(ItemRef itemRef)
		{
			// Always load item from the server.
			var doc = DocCache.GetDoc(0, itemRef.DocID, true);

			// Don't hydrate custom fields, printer will hydrate all custom fields which print needs using limited queries. It is more efficient.
			var data = DataUtil.ConvertToClientDocDataSet(doc, ClientDataSetOptions.None);

			return data;
		}

		/// <summary>
		/// Create print logo link. 
		/// 
		/// Do NOT use GlobalSettings.ServerSettings.AsString("WebUrlPublic", "")
		/// Because server can be running something else on it than webclient.
		/// </summary>
		/// <returns>Abolute logo link.</returns>
		protected override string CreatePrintLogoLink()
		{
			string action = GlobalSettings.ServerSettings["SelraNia.Server"].AsString("WebUrlCustom", "");

			// An empty WebUrlCustom gives "/Images/Print.png".
			action = action + "/" + CDocPrinter.PRINT_LOGO_PATH;

			return action;
		}

		/// <summary>
		/// Fit html into local settings page.
		/// </summary>
		protected override string FitHtmlToPage(string html)
		{
			return html;
		}

		/// <summary>
		/// In case of being in activities mode, we may have to load anonymous user
		/// info for the user row that was added automatically when activities was loaded.
		/// </summary>
		private static void AddUserRow(CDocDataSet ds, long userID)
		{
			// Adds a placeholder row holding only the ID; the other fields are 0 or null.
			if (ds.Users.FindByPrincipalID(userID) == null)
			{
				// User does not exist, create one and load the data.
				ds.Users.AddUsersRow(userID, 0, null, 0, null, null, null);
			}
		}
	}
}
