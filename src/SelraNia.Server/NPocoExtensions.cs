using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace SelraNia.Server
{
	/// <summary>
	/// NPoco 6 dropped Database.FetchWhere; the modals still call it. It hands on to NPoco's own query API.
	/// Declared in SelraNia.Server, the one namespace that every caller (Data.Dashboard, AdminConsole, Jobs, Logic) sees.
	/// </summary>
	public static class NPocoExtensions
	{
		public static List<T> FetchWhere<T>(this NPoco.IDatabase db, Expression<Func<T, bool>> where)
		{
			return db.Query<T>().Where(where).ToList();
		}
	}
}
