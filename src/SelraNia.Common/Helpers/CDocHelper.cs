/*
 * Writes principals into a client document's Users and Rights tables. SetDocUsers replaces every
 * row of one right with the given users in list order, SetFromUser uses it for a single sender,
 * and SetAsToUser appends one recipient and leaves the others in place. Both paths call EnsureUser
 * before adding a Rights row, so each principal with a right also has a Users row, filled from
 * PrincipalCache when the lookup succeeds.
 */
using System;
using System.Collections.Generic;
using SelraNia.Common.ClientDataSets;
using SelraNia.Common.Entities;
using SelraNia.Common.Types;

namespace SelraNia.Common.Helpers
{
	/// <summary>Sets the principals of a client document (CDocDataSet Users and Rights tables).</summary>
	public static class CDocHelper
	{
		/// <summary>Makes users the only holders of right on the document, in the order given.</summary>
		public static void SetDocUsers(CDocDataSet cDoc, List<IDValue> users, DocRightsEnum right)
		{
			if (cDoc == null)
			{
				throw new ArgumentNullException("cDoc");
			}
			foreach (CDocDataSet.RightsRow row in cDoc.Rights.GetRowsByRight(right))
			{
				row.Delete();
			}
			if (users == null)
			{
				return;
			}
			// sortIndex grows only when a row is added, so skipped entries leave no gaps: users A,
			// null, B get indexes 0 and 1.
			int sortIndex = 0;
			foreach (IDValue user in users)
			{
				if (user == null)
				{
					continue;
				}
				EnsureUser(cDoc, user.ID, user.Value);
				// A user listed twice gets one row, at the position of its first appearance.
				if (cDoc.Rights.FindByPrincipalIDRight(user.ID, (int)right) == null)
				{
					cDoc.Rights.AddRightsRow(user.ID, (int)right, sortIndex++, 0, DateTime.Now, Entity.NULL_DATE);
				}
			}
		}

		/// <summary>Makes accountID the document's sender (From).</summary>
		public static void SetFromUser(CDocDataSet cDoc, long accountID)
		{
			SetDocUsers(cDoc, new List<IDValue> { new IDValue(accountID, null) }, DocRightsEnum.From);
		}

		/// <summary>Adds accountID to the document's recipients (To).</summary>
		public static void SetAsToUser(CDocDataSet cDoc, long accountID)
		{
			if (cDoc == null)
			{
				throw new ArgumentNullException("cDoc");
			}
			EnsureUser(cDoc, accountID, null);
			if (cDoc.Rights.FindByPrincipalIDRight(accountID, (int)DocRightsEnum.To) == null)
			{
				// The new recipient goes after the existing To rows: with two already present, it
				// gets sort index 2.
				int sortIndex = cDoc.Rights.GetRowsByRight(DocRightsEnum.To).Length;
				cDoc.Rights.AddRightsRow(accountID, (int)DocRightsEnum.To, sortIndex, 0, DateTime.Now, Entity.NULL_DATE);
			}
		}

		private static void EnsureUser(CDocDataSet cDoc, long principalID, string name)
		{
			if (cDoc.Users.FindByPrincipalID(principalID) != null)
			{
				return;
			}
			Principal principal = null;
			// A failed cache lookup is swallowed; the row then takes the given name and the User
			// type.
			try
			{
				principal = PrincipalCache.GetPrincipal(principalID);
			}
			catch (Exception)
			{
				// the name given is enough
			}
			// JobTitle and Department are filled only for a User; groups and failed lookups leave
			// them null.
			User user = principal as User;
			cDoc.Users.AddUsersRow(principalID, 0,
				principal != null ? principal.PrincipalName : name,
				principal != null ? (int)principal.PrincipalType : (int)PrincipalTypeEnum.User,
				user != null ? user.JobTitle : null,
				user != null ? user.Department : null,
				principal != null ? principal.EmailPrimary : null);
		}
	}
}
