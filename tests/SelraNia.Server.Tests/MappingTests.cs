using System;
using System.Linq;
using NPoco;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using Xunit;

namespace SelraNia.Server.Tests
{
	// The modals read and write the TopSql classes through NPoco (BaseModal.GetDB): each class must map to the table and key
	// the SQL names for it (ServerWebModal, ServerDashboardModal, ReportsModal, QueueLogic, SettingsModal, ...).
	public class MappingTests
	{
		// class table key ("-": not named by any known SQL)
		private const string Expected = @"
ABPrincipal ABPrincipals PrincipalID
ABDocRight ABDocRights -
ABPrincipalRight ABPrincipalRights PrincipalID,PrincipalIDWithRights
ABQueue ABQueue QueueID
ABDocPublish ABDocPublish GUID
ABPrincipalMonitor ABPrincipalMonitor PrincipalID
ABStatistic ABStatistics StatisticID
ABSolution ABSolutions SolutionID
ABList ABLists ListID
ABAttachmentLock ABAttachmentLocks -
ABFolder ABFolders FolderID
ABSetting ABSettings SettingKey
ABTemplate ABTemplates TemplateID
ABAttachment ABAttachments AttachID";

		[Fact]
		public void EachTopSqlClass_MapsToItsTableAndKey()
		{
			Database db = new FakeDb().NPocoDatabase();
			// Each line reads class, table, key. A composite key is written comma-separated, as
			// PrimaryKey must give it.
			foreach (string[] line in Expected.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim().Split(' ')))
			{
				// Passing true makes a listed class that no longer exists throw, rather than be
				// skipped.
				Type type = typeof(ABPrincipal).Assembly.GetType(typeof(ABPrincipal).Namespace + "." + line[0], true);
				TableInfo table = db.PocoDataFactory.ForType(type).TableInfo;
				// Whole lines are compared, so a failure shows the class with its actual table and
				// key. A "-" key is not checked.
				Assert.Equal(string.Join(" ", line), line[0] + " " + table.TableName + " " + (line[2] == "-" ? "-" : table.PrimaryKey));
			}
		}
	}
}
