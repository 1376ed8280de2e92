using System.Collections.Generic;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.Common.Resources;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.TopSql;

namespace SelraNia.Server.Data.Dashboard
{
	public partial class ServerWebModal
	{
		// the system user, who may change every item
		private const long SystemUserID = 1;

		/// <summary>
		/// Refuses to save an existing item for a user (delegateID, or a principal acting for him) who holds no right on it
		/// or only the read right (DocRightEnum.Read). New items and saves that ignore delegation permissions pass.
		/// </summary>
		public void CheckDocumentReadOnly(long delegateID, Item item, bool ignoreDelegationPermissions)
		{
			if (item == null || item.DocID <= 0 || ignoreDelegationPermissions || delegateID == SystemUserID)
			{
				return;
			}
			Log.Debug("Entering CheckDocumentReadOnly, delegateID: " + delegateID + ", docID: " + item.DocID);

			HashSet<long> principals = new HashSet<long> { delegateID };
			PrincipalItem principal = PrincipalInfo.GetPrincipal(false, false);
			if (principal != null)
			{
				principals.Add(principal.PrincipalID);
			}

			var db = GetDB(false);
			List<ABDocRight> rights = db.FetchWhere<ABDocRight>(r => r.DocID == item.DocID);
			ABDocRight bestRight = null;
			foreach (ABDocRight right in rights)
			{
				if (principals.Contains(right.PrincipalID) && (bestRight == null || right.AccessRight < bestRight.AccessRight))
				{
					bestRight = right;
				}
			}

			if (bestRight == null || bestRight.AccessRight == (int)DocRightEnum.Read)
			{
				Log.Debug("CheckDocumentReadOnly: item " + item.DocID + " is read only for delegate " + delegateID);
				throw new LogicException(Strings.NoPermissionToPerformActionsOnItem, ServerErrorCodes.PermissionDenied);
			}
			Log.Debug("Exiting CheckDocumentReadOnly");
		}
	}
}
