/*
 * Queues a transfer of items from a source user to a target user. It builds a queue entry from
 * request flags. It rejects the request with a JSON string code when source equals target, when
 * either principal cannot be found, or when subdomain rules forbid it. Otherwise it stores the
 * entry and answers true. The transfer type decides what ExtraInfo holds.
 */
using static SelraNia.Server.AdminConsole.AdminModal;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.AdminConsole.Security;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.HttpHandlers.Dashboard;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Helpers;
using System;
using System.Web;
using DataResult = SelraNia.Server.DataResult<SelraNia.Shared.Web.Common.Entities.PrincipalItem>;
using BoolResult = SelraNia.Server.DataResult<bool>;
using StringResult = SelraNia.Server.DataResult<string>;

namespace SelraNia.Server.HttpHandlers.AdminConsole
{
	public class TransferUserHendler : HandlerBase
	{
		public override void HandleRequest(HttpContext context)
		{
			SecurityHelper.RestrictAccessToAllAdministrators();

			var pi = PrincipalInfo.GetPrincipal();

			// Missing user IDs default to 0, and the status starts as New.
			var queueData = new ABTransferQueue
			{
				CreatedOn = DateTime.Now,
				ModifiedOn = DateTime.Now,
				CreatedBy = pi.PrincipalID,
				SourceUser = context.GetValue("SourceUser", 0L),
				TargetUser = context.GetValue("TargetUser", 0L),
				MoveReminders = context.GetValue("MoveReminders", false),
				AddActivity = context.GetValue("AddActivity", false),
				CreateFolder = context.GetValue("CreateFolder", false),
				MoveDelegates = context.GetValue("MoveDelegates", false),
				IsDelayed = context.GetValue("IsDelayed", false),
				Status = (long)TransferStatusEnum.New,
			};

			#region validations

			// Two missing IDs are both 0, so such a request is rejected here as the same user.
			if(queueData.SourceUser == queueData.TargetUser)
			{
				var resultSameUser = new StringResult("SourceUserEqualTargetUser");
				var jString = JSONHelper.ToJSON(resultSameUser);
				context.Write(jString);
				return;
			}

			var me = PrincipalInfo.GetPrincipal();
			// A subdomain of -1 stands for the license subdomain, for the caller and for both
			// users, so the comparisons below work on one value.
			if(me.SubDomainID == -1)
			{
				me.SubDomainID = LicenseLogic.License.SubDomainID;
			}

			var target = DashboardModal.Modal.GetPrincipal(queueData.TargetUser);
			var source = DashboardModal.Modal.GetPrincipal(queueData.SourceUser);

			if (target == null || source == null)
			{
				var result = new StringResult("UserNotValid");
				var jString = JSONHelper.ToJSON(result);
				context.Write(jString);
				return;
			}

			if(target.SubDomainID == -1) { target.SubDomainID = LicenseLogic.License.SubDomainID; }
			if(source.SubDomainID == -1) { source.SubDomainID = LicenseLogic.License.SubDomainID; }

			// With cross-domain transfers allowed (the setting defaults to true), users in
			// different subdomains pass the first check. A non-administrator is still limited to a
			// source and target both in the caller's own subdomain, since && binds tighter than
			// ||.
			var crossDomain = SettingsModal.Modal.GetServerSettings("AllowCrossDomainUsers", true);
			if (source.SubDomainID != target.SubDomainID && !crossDomain)
			{
				var result = new StringResult("CannotTransferItemsBewteenDifferentDomainUsers");
				var jString = JSONHelper.ToJSON(result);
				context.Write(jString);
				return;
			}
			else if (source.SubDomainID != me.SubDomainID && me.Role != UserRoleEnum.Administrator.ToString() || target.SubDomainID != me.SubDomainID && me.Role != UserRoleEnum.Administrator.ToString())
			{
				var result = new StringResult("CannotTransferItemsFromUsersNotInMyDomain");
				var jString = JSONHelper.ToJSON(result);
				context.Write(jString);
				return;
			}

			#endregion

			if (queueData.IsDelayed)
			{
				// A delayed transfer is stored as Waiting instead of New.
				queueData.Status = (long)TransferStatusEnum.Waiting;
			}

			var parseTransType = TransferTypeEnum.ByUser;
			// Matching is case-insensitive. If TransferType does not parse, TryParse sets the
			// value to the enum's zero value, and ExtraInfo stays unset for any type the switch
			// does not list.
			Enum.TryParse(context.GetValue("TransferType", ""), true, out parseTransType);
			queueData.TransferType = (long)parseTransType;

			switch (parseTransType)
			{
				case TransferTypeEnum.ByTopic:
					var ViewID = context.GetValue("ViewID", (long)0);
					queueData.ExtraInfo = ViewID.ToString();
					break;

				case TransferTypeEnum.ByDates:
					var dateFrom = context.GetValue("DateFrom", DateTime.Now);
					var dateTo = context.GetValue("DateTo", DateTime.Now);
					// ExtraInfo holds two JSONDate-formatted values joined by a pipe, and a
					// missing date defaults to the current time.
					queueData.ExtraInfo = dateFrom.ToString(Common.Helpers.Config.JSONDate) + "|" + dateTo.ToString(Common.Helpers.Config.JSONDate);
					break;

				case TransferTypeEnum.ByIDs:
					var ids = context.GetValue("DocIDs", "");
					// The DocIDs string is stored exactly as sent, without parsing.
					queueData.ExtraInfo = ids;
					break;
			}

			UsersLogic.AddToTransferQueue(queueData);
			var boolResult = new BoolResult(true);
			var jData = JSONHelper.ToJSON(boolResult);
			context.Write(jData);
        }
	}
}
