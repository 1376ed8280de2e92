using System.Collections.Generic;
using System.Linq;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.Common.Resources;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Shared.Web.Common.Entities;

namespace SelraNia.Server.Data.Dashboard
{
	public partial class ServerWebModal
	{
		// the system user, who may change every item
		private const long SystemUserID = 1;

		/// <summary>
		/// Refuses to save an existing item for a user (delegateID, or a principal acting for him or for whom he acts) who
		/// holds no right on it or only the viewer's right (DocRightsEnum.Viewer). The rights are those V_ABDocRights resolves
		/// (groups included) and, as GridLogic gives them, the sender's right (1) of the template's process managers of the
		/// process-manager roles. Administrators, new items and saves that ignore delegation permissions pass.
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
				if (principal.IsAdmin)
				{
					return;
				}
				principals.Add(principal.PrincipalID);
				principals.UnionWith(principal.DelegatesOf.Select(d => d.ID));
			}

			var db = GetDB(false);
			int? bestRight = db.ExecuteScalar<int?>(@"SELECT MIN(R.AccessRight) FROM
(
	SELECT DR.AccessRight FROM V_ABDocRights DR (NOLOCK) WHERE DR.DocID = @0 AND DR.PrincipalID IN (@1)
	UNION ALL
	SELECT 1 FROM ABDocs D (NOLOCK)
	INNER JOIN ABTemplates T (NOLOCK) ON T.TemplateID = D.CustomTemplateID
	CROSS APPLY dbo.GetLongArrayEx(T.ProcessManagers, ',') PM
	INNER JOIN netsqlazman_AuthorizationsTable (NOLOCK) AT ON CAST(AT.objectSid AS BIGINT) = PM.Value
	INNER JOIN netsqlazman_ItemsTable (NOLOCK) IT ON IT.ItemId = AT.ItemId
	WHERE D.DocID = @0 AND PM.Value IN (@1) AND IT.Name IN ('Administrator', 'Power', 'Pro', 'LocalAdministrator')
) R", item.DocID, principals.ToList());

			if (bestRight == null || bestRight.Value == (int)DocRightsEnum.Viewer)
			{
				Log.Debug("CheckDocumentReadOnly: item " + item.DocID + " is read only for delegate " + delegateID);
				throw new LogicException(Strings.NoPermissionToPerformActionsOnItem, ServerErrorCodes.PermissionDenied);
			}
			Log.Debug("Exiting CheckDocumentReadOnly");
		}
	}
}
