/*
 * Stores a principal's dashboard settings and delegate notification options, and reads, saves and
 * soft-deletes dashboard statistics (charts), then loads the grid rows those charts draw from.
 * Most methods first check access through DashboardModal.Modal: the target must not be a delegate,
 * or it must be the caller's delegate, or the caller's employee. Statistics are cached in
 * EntityBaseCache in two ways: as a list keyed by delegate ID and as single items keyed by
 * statistic ID. GetStatistic tries the per-ID entry and falls back to GetStatistics. SaveStatistic
 * refreshes the per-ID entry, and DeleteStatistic clears it and also prunes the delegate's cached
 * list. A delegateID of -1 stands for the current principal in every statistic method except
 * GetStatisticViewData.
 */
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.Logic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Shared.Web.Resources;
using Dapper;
using Newtonsoft.Json;
using NPoco;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using static SelraNia.Server.Data.Dashboard.BusinessLogic.PrincipalInfo;
using static SelraNia.Shared.Web.Common.Entities.Item;
using static SelraNia.Shared.Web.Common.Entities.PrincipalItem;
using static SelraNia.Shared.Web.Common.Entities.Views.ColumnItem;

namespace SelraNia.Server.Data.Dashboard
{
    public partial class ServerDashboardModal : BaseModal
    {
        /// <summary>
        /// Inserts or updates the principal's ABDashboardSettings row and updates the preference
        /// columns on ABPrincipals. It then saves the delegates carried in item.MyDelegates,
        /// reloads them, and caches the item. Any exception goes to handleException and the item is
        /// returned either way.
        /// </summary>
        public SettingsItem SaveSettings(SettingsItem item, PrincipalItem principal = null)
        {
            Log.Debug("Entering SaveSettings parameters are: principalID: " + item.PrincipalID);
            try
            {
                var conn = GetConn();
                // The IF NOT EXISTS branch creates the settings row on the first save and updates
                // it on later saves. The ABPrincipals UPDATE has no such branch, so it changes
                // nothing if no principal row has this ID.
                string sqlIUD = @"
						IF (NOT EXISTS(SELECT * FROM ABDashboardSettings DS WHERE DS.PrincipalID = @PrincipalID)) 
						BEGIN 
							INSERT INTO ABDashboardSettings
							(
								PrincipalID
								,RightTableJSON
								,LeftTableJSON
							)
							VALUES
							(
								@PrincipalID
								,@RightTable
								,@LeftTable
							)
						END 
						ELSE 
						BEGIN 
							UPDATE ABDashboardSettings 
							SET RightTableJSON = @RightTable, LeftTableJSON = @LeftTable
							WHERE PrincipalID = @PrincipalID
						END 

						UPDATE ABPrincipals 
						SET DefaultOptionFlags = @DefaultOptionFlags, EmailNotificationOptions = @EmailNotificationOptions, DocumentsEmailNotificationOptions = @DocumentsEmailNotificationOptions,
						PrivateReminderTaskCreatedByMe = @PrivateReminderTaskCreatedByMe, PublicReminderTaskCreatedByMe = @PublicReminderTaskCreatedByMe,
						PrivateReminderTaskIRecieve = @PrivateReminderTaskIRecieve, Interface = @Interface, DateFormat = @DateFormat, WorkWeek = @WorkWeek,
						Signature = @Signature, UseNewUi = @UseNewUi
						WHERE PrincipalID = @PrincipalID

					";

                var parameters = new DynamicParameters();
                parameters.Add("@PrincipalID", item.PrincipalID, DbType.Int32, ParameterDirection.Input);
                parameters.Add("@RightTable", item.RightTableJSON, DbType.String, ParameterDirection.Input);
                parameters.Add("@LeftTable", item.LeftTableJSON, DbType.String, ParameterDirection.Input);
                parameters.Add("@DefaultOptionFlags", item.DefaultOptionFlags, DbType.Int32, ParameterDirection.Input);
                parameters.Add("@EmailNotificationOptions", item.NotificationOptions, DbType.Int32, ParameterDirection.Input);
                parameters.Add("@DocumentsEmailNotificationOptions", item.DocumentsNotificationOptions, DbType.Int32, ParameterDirection.Input);
                parameters.Add("@PrivateReminderTaskCreatedByMe", item.PrivateReminderFrom, DbType.Int32, ParameterDirection.Input);
                parameters.Add("@PublicReminderTaskCreatedByMe", item.PublicReminderFrom, DbType.Int32, ParameterDirection.Input);
                parameters.Add("@PrivateReminderTaskIRecieve", item.PrivateRemiderRecipient, DbType.Int32, ParameterDirection.Input);
                parameters.Add("@Interface", item.Language, DbType.String, ParameterDirection.Input);
                parameters.Add("@DateFormat", item.DateFormat, DbType.String, ParameterDirection.Input);
                // WorkWeek is not bound directly; it is stored as the JSON text that
                // JSONHelper.ToJSON produces.
                parameters.Add("@WorkWeek", JSONHelper.ToJSON(item.WorkWeek), DbType.String, ParameterDirection.Input);
                parameters.Add("@UseNewUi", item.UseNewUi, DbType.Boolean, ParameterDirection.Input);
                parameters.Add("@Signature", item.Signature, DbType.String, ParameterDirection.Input);

                conn.Execute(sqlIUD, parameters, commandType: CommandType.Text);

                var rowCount = conn.Query<Int64>(sqlIUD, parameters);
                // Deserialize is called before item.MyDelegates is read below.
                item.Deserialize();
                if (principal is null)
                {
                    // When the caller passes no principal, the current one from GetPrincipal is
                    // used. Its PrincipalID and DelegatesOf feed the delegate save.
                    principal = GetPrincipal();
                }
                principal.MyDelegates = item.MyDelegates;
                // The FullPrincipal carries only the ID and both delegate lists, and
                // SaveDelegates(false) persists them. MyDelegates comes from the settings item,
                // while DelegatesOf comes unchanged from the principal.
                var fp = new Shared.Web.Common.Entities.Admin.FullPrincipal() { PrincipalID = principal.PrincipalID, MyDelegates = principal.MyDelegates, DelegatesOf = principal.DelegatesOf };
                fp.SaveDelegates(false);
                // After the save, the principal's MyDelegates is left as an empty list. The
                // freshly reloaded delegates go onto the returned item instead.
                principal.MyDelegates = new List<Shared.Web.Common.Entities.DelegateItem>();
                var ds = GetDelegates(principal.PrincipalID, true);
                // The delegates are reloaded with GetDelegates(..., true), and entries whose
                // UserType is 1 are dropped before they are stored on the item.
                item.MyDelegates = ds.Where(i => i.UserType != 1).ToList();
                // The cache entry is keyed by PrincipalID, so later reads see the saved values
                // together with the reloaded delegate list.
                EntityBaseCache<SettingsItem>.SaveItem(item.PrincipalID, item);

                Log.Debug("Exiting SaveSettings userID: " + item.PrincipalID);
                FeatureLogic.Instance.LogFeatureUsage(SelraNia.Common.Logging.FeatureCode.Settings, item.PrincipalID, JSONHelper.ToJSON(item));
            }
            catch (Exception ex)
            {
                DashboardModal.Modal.handleException(item.PrincipalID, ex);
            }
            return item;
        }

        /// <summary>
        /// Writes a view's columns to every ABTemplateSubTypes row with that ViewID and reads those
        /// rows back. This happens only when the delegate allows document setting changes and is
        /// either not a delegate or one of the caller's delegates. The stored columns always start
        /// with an ID column (FieldID -1, name "ID"). If the view lacked that column, it is added
        /// only for the write and removed again afterwards.
        /// </summary>
        private void updateViewColumnsToSubTypes(PrincipalItem delegateItem, ViewItem viewItem)
        {
            Log.Debug("Entering updateViewColumnsToSubTypes parameters are: delegateID: " + delegateItem.PrincipalID + ", viewID: " + viewItem.ViewID);
            var subTypes = new List<SubType>();
            var subTypesUpdated = "None";
            if (delegateItem.IsDocSettingsChangeAllowed)
            {
                if (!DashboardModal.Modal.IsDelegate(delegateItem.PrincipalID) || DashboardModal.Modal.IsMyDelegate(delegateItem.PrincipalID))
                {
                    // A column counts as the ID column only when both FieldID is -1 and Name is
                    // "ID". A column named "ID" with any other FieldID does not count.
                    var idPresent = false;
                    foreach (var col in viewItem.Columns)
                    {
                        if (col.FieldID == -1L && col.Name == "ID")
                        {
                            idPresent = true;
                            break;
                        }
                    }
                    if (!idPresent)
                    {
                        // The ID column goes in at index 0, and Serialize is called before
                        // ColumnsJSON is read into @Columns. The finally block relies on that
                        // index to remove it.
                        viewItem.Columns.Insert(0, new ColumnItem(-1L, "ID", 3, 60));
                        viewItem.Serialize();
                    }
                    try
                    {
                        var conn = GetConn();
                        // The UPDATE and SELECT run as one batch, and Dapper maps the SELECT's
                        // result set. The returned SubType rows are therefore the ones now holding
                        // the new Columns value.
                        var q = @"UPDATE ABTemplateSubTypes
SET [Columns] = @Columns
Where ViewID = @ViewID

SELECT TemplateID, SubTemplateID, Columns AS ColumnsJSON, SortOrder, ViewID
FROM ABTemplateSubTypes
WHERE ViewID = @ViewID";
                        var parameters = new DynamicParameters();
                        parameters.Add("@ViewID", viewItem.ViewID, DbType.Int32, ParameterDirection.Input);
                        parameters.Add("@Columns", viewItem.ColumnsJSON, DbType.String, ParameterDirection.Input);
                        subTypes = (conn.Query<SubType>(q, parameters, commandType: CommandType.Text)).ToList();
                        String sep = "";
                        // With no matching rows the log text stays "None". Otherwise it becomes a
                        // list such as "TemplateID: 5-> SubTemplateID: 7, TemplateID: 5->
                        // SubTemplateID: 8".
                        if (subTypes != null && subTypes.Count > 0)
                        {
                            subTypesUpdated = "";
                        }
                        foreach (var subType in subTypes)
                        {
                            subTypesUpdated += sep + "TemplateID: " + subType.TemplateID + "-> SubTemplateID: " + subType.SubTemplateID;
                            sep = ", ";
                        }
                    }
                    catch (Exception ex)
                    {
                        DashboardModal.Modal.handleException(delegateItem.PrincipalID, ex);
                    }
                    finally
                    {
                        // The removal runs whether the update succeeded or threw, so
                        // viewItem.Columns ends with the same entries it started with.
                        if (!idPresent)
                        {
                            viewItem.Columns.RemoveAt(0);
                        }
                    }
                }
            }
            Log.Debug("Exiting updateViewColumnsToSubTypes subTypes updated: " + subTypesUpdated);
        }

        /// <summary>
        /// Sets the two email notification options on the ABPrincipalRights row that gives the
        /// current principal rights over delegateID. It then bumps the delegate's TStamp. Nothing
        /// is written unless delegateID is both a delegate and the caller's delegate, and a rights
        /// row exists.
        /// </summary>
        public void SaveDelegateSettings(long delegateID, int notificationOptions, int documentsNotificationOptions)
        {
            var principalID = GetPrincipal().PrincipalID;
            Log.Debug("Entering SaveDelegateSettings parameters are: principalID: " + principalID + ", delegateID: " + delegateID + ", notificationOptions: " + notificationOptions);
            if (IsDelegate(delegateID) && IsMyDelegate(delegateID))
            {
                var db = WebModal.Modal.GetDB();
                List<ABPrincipalRight> rights = db.FetchWhere<ABPrincipalRight>(x => x.PrincipalID == delegateID && x.PrincipalIDWithRights == principalID);

                // Only the first row's key pair feeds the parameters. The UPDATE matches on that
                // same pair, so every row with the pair receives the new options.
                if (rights.Count > 0)
                {
                    var param = new
                    {
                        PrincipalID = rights[0].PrincipalID,
                        PrincipalIDWithRights = rights[0].PrincipalIDWithRights,
                        EmailNotificationOptions = notificationOptions,
                        DocumentsEmailNotificationOptions = documentsNotificationOptions
                    };
                    var query = @"UPDATE ABPrincipalRights SET EmailNotificationOptions = @EmailNotificationOptions, DocumentsEmailNotificationOptions = @DocumentsEmailNotificationOptions WHERE PrincipalID = @PrincipalID AND PrincipalIDWithRights = @PrincipalIDWithRights";
                    var result = db.ExecuteScalar<int>(query, param);
                    // NPoco binds the positional @0 to delegateID. The TStamp on the delegate's
                    // ABPrincipals row is raised by one after the rights update.
                    query = "UPDATE dbo.ABPrincipals SET TStamp = TStamp + 1 WHERE PrincipalID = @0";
                    db.Execute(query, delegateID);
                }
            }

            Log.Debug("Exiting SaveDelegateSettings");
        }

        /// <summary>
        /// Returns the active statistics visible to delegateID. A delegateID of -1 means the
        /// caller. If the delegate has no dashboard license, the caller's own license is tried and
        /// the lookup switches to the caller; with neither license a LicenseException is thrown.
        /// Without a statistics license, or when the access check fails, an empty list is returned
        /// and nothing is cached.
        /// </summary>
        public List<Shared.Web.Common.Entities.Statistic> GetStatistics(long delegateID, bool refresh = false)
        {
            var principalID = GetPrincipal().PrincipalID;
            if (delegateID == -1L)
            {
                delegateID = principalID;
            }

            var hasInsightLicense = DashboardModal.Modal.IsLicenseDashboard(delegateID);
            if (!hasInsightLicense)
            {
                hasInsightLicense = DashboardModal.Modal.IsLicenseDashboard(principalID);
                if (!hasInsightLicense)
                {
                    throw new LicenseException(GetType(), this, "You do not have any License");
                }
                else
                {
                    delegateID = principalID;
                }
            }
            Log.Debug("Entering GetStatistics parameters are: delegateID: " + delegateID);
            List<Shared.Web.Common.Entities.Statistic> stats = new List<Shared.Web.Common.Entities.Statistic>();
            if (DashboardModal.Modal.IsLicenseStatistics(delegateID))
            {
                if (!DashboardModal.Modal.IsDelegate(delegateID) || DashboardModal.Modal.IsMyDelegate(delegateID) || DashboardModal.Modal.IsMyEmployee(delegateID))
                {
                    // The list cache is keyed by delegate ID. A null entry means nothing is cached
                    // yet, and refresh forces a database reload even on a hit.
                    stats = EntityBaseCache<Shared.Web.Common.Entities.Statistic>.GetItems(delegateID);
                    if (refresh || stats is null)
                    {
                        var db = WebModal.Modal.GetDB();
                        var filter = "";
                        if (!hasInsightLicense)
                        {
                            filter = " AND A.StatisticType IN (1, 2, 3)";
                        }
                        var param = new
                        {
                            delegateID = delegateID
                        };
                        // NPoco reads a doubled @@ as a literal @, so @@SubDomainID becomes a
                        // T-SQL variable, while @DelegateID is a bound parameter. A viewer with no
                        // subdomain, or one in the main domain, is treated as -1. A row is kept
                        // when it is active and is either the viewer's own, public, or granted
                        // through P_ABStatisticRights. It must also pass the domain test:
                        // cross-domain users are allowed, the creator shares the viewer's
                        // subdomain, a main-domain viewer meets a main-domain creator, or
                        // CreatedBy is below 2. For example, a public statistic made in subdomain
                        // 8 is hidden from a viewer in subdomain 7 unless AllowCrossDomainUsers is
                        // 'true'. Section is 3 for public statistics, 2 for the viewer's own
                        // private ones, and 1 otherwise.
                        var sql0 = @";
DECLARE @@SubDomainID BIGINT = (SELECT TOP (1) SubDomainID FROM ABUsers WHERE PrincipalID = @DelegateID)
DECLARE @@MainDomainID BIGINT = (SELECT TOP (1) SubDomainID FROM ABLicense WHERE IsSubDomain = 0)

DECLARE @@StatisticRights TABLE
(
	AccessRight int
	,PrincipalID BIGINT
	,StatisticID BIGINT	
	,PrincipalName nvarchar(max)
)
insert @@StatisticRights
exec P_ABStatisticRights


IF (@@SubDomainID IS NULL OR @@SubDomainID = @@MainDomainID)
BEGIN
	SELECT @@SubDomainID = -1
END

SELECT StatisticID, CreatedBy, CreatedOn, ViewID, Name, StatisticType, AxisXField, AxisYField, SeriesField, IsPublic, Active, ShowTotalColumn, ShowLabels, Colors, IsDefaultColors, IsSolutionsOnly, Sort AS SortJSON, Properties AS PropertiesJSON, Lang
,CASE
	WHEN A.IsPublic = 1 THEN 3
	WHEN A.IsPublic = 0 AND A.CreatedBy = @DelegateID THEN 2
	ELSE 1
END AS Section 
FROM ABStatistics A
LEFT JOIN ABUsers U ON U.PrincipalID = A.CreatedBy
WHERE A.Active = 1 AND (A.CreatedBy = @DelegateID OR A.IsPublic = 1 OR A.StatisticID IN
(
	SELECT SR.StatisticID
	FROM @@StatisticRights SR
	WHERE SR.PrincipalID = @DelegateID
))
AND
(
	(SELECT TOP (1) SettingValue FROM ABSettings WHERE SettingKey = 'AllowCrossDomainUsers') = 'true'
	OR @@SubDomainID = ISNULL(U.SubDomainID, -1)
	OR (@@SubDomainID = -1 AND U.SubDomainID = @@MainDomainID)
	OR A.CreatedBy < 2
)
";

                        var sql = sql0 + filter;
                        stats = db.Fetch<Shared.Web.Common.Entities.Statistic>(sql, param);
                        // ParseSort and ParsePropertiesJSON run on every fetched row before the
                        // list is cached, so cached entries already have them applied.
                        stats.ForEach(delegate (Shared.Web.Common.Entities.Statistic s)
                        {
                            s.ParseSort();
                            s.ParsePropertiesJSON();
                        });
                        EntityBaseCache<Shared.Web.Common.Entities.Statistic>.SaveItems(delegateID, stats);
                    }
                }
            }
            // The IDs of the statistics being returned are joined for the log, whether they came
            // from the cache or the database.
            var ids = LogJoinList(stats.Select(x => x.StatisticID.ToString()));
            Log.Debug("Exiting GetStatistics Statistics IDs: " + ids);
            return stats;
        }

        /// <param name="loadQueryTemplatesAndFilldate">A statistic has no query of its own: its view's query is filled by GetView with the same argument.</param>
        public Shared.Web.Common.Entities.Statistic GetStatistic(long delegateID, long statisticID, bool refresh = false, bool loadQueryTemplatesAndFilldate = false)
        {
            // Returns one statistic by ID, or null when the statistics license or access check
            // fails or the ID is not among the delegate's visible statistics. The per-ID cache is
            // consulted first and is not scoped to the delegate. On a miss, or with refresh set,
            // the statistic is taken from GetStatistics, which may throw its LicenseException, and
            // then cached by ID.
            if (delegateID == -1L)
            {
                delegateID = GetPrincipal().PrincipalID;
            }
            Log.Debug("Entering GetStatistics parameters are: delegateID: " + delegateID);
            Shared.Web.Common.Entities.Statistic stat = null;
            if (DashboardModal.Modal.IsLicenseStatistics(delegateID))
            {
                if (!DashboardModal.Modal.IsDelegate(delegateID) || DashboardModal.Modal.IsMyDelegate(delegateID) || DashboardModal.Modal.IsMyEmployee(delegateID))
                {
                    stat = EntityBaseCache<Shared.Web.Common.Entities.Statistic>.GetItem(statisticID);
                    if (refresh || stat is null)
                    {
                        var statistics = GetStatistics(delegateID, refresh).Where(x => x.StatisticID == statisticID).ToList();
                        if (statistics.Count > 0)
                        {
                            stat = statistics[0];
                            EntityBaseCache<Shared.Web.Common.Entities.Statistic>.SaveItem(stat.StatisticID, stat);
                        }
                    }
                }

                Log.Debug("Exiting GetStatistic Statistic ID: " + statisticID);
            }
            return stat;
        }

        /// <summary>
        /// Saves a statistic after the same access check used elsewhere. A public statistic can
        /// never keep IsDefaultColors. A statistic that sets default colors clears the flag on
        /// every other statistic with the same SeriesField. The saved row is always written with
        /// Active true. When the access check fails, the statistic is returned unchanged and
        /// nothing is saved.
        /// </summary>
        public Shared.Web.Common.Entities.Statistic SaveStatistic(Shared.Web.Common.Entities.Statistic statistic, long delegateID, long stageID)
        {
            if (delegateID == -1L)
            {
                delegateID = GetPrincipal().PrincipalID;
            }
            Log.Debug("Entering SaveStatistic parameters are: delegateID: " + delegateID + ", statistic name: " + statistic.Name + ", stageID: " + stageID);
            if (!DashboardModal.Modal.IsDelegate(delegateID) || DashboardModal.Modal.IsMyDelegate(delegateID) || DashboardModal.Modal.IsMyEmployee(delegateID))
            {
                var db = WebModal.Modal.GetDB();
                if (statistic.IsDefaultColors && statistic.IsPublic)
                {
                    statistic.IsDefaultColors = false;
                }

                if (statistic.IsDefaultColors)
                {
                    // Statistics other than this one are matched by StatisticID, so re-saving the
                    // current default does not clear its own flag.
                    var otherDefaults = db.FetchWhere<ABStatistic>(x => x.IsDefaultColors && x.SeriesField == statistic.SeriesField);
                    foreach (var otherDefault in otherDefaults)
                    {
                        if (otherDefault.StatisticID != statistic.StatisticID)
                        {
                            otherDefault.IsDefaultColors = false;
                            db.Save(otherDefault);
                        }
                    }
                }

                // Statistic maps to the ABStatistic row here. A missing CreatedOn becomes the
                // current local time, and Sort and Properties are turned back into JSON strings
                // for storage.
                var statisticDB = new ABStatistic()
                {
                    Active = true,
                    AxisXField = statistic.AxisXField,
                    AxisYField = statistic.AxisYField,
                    CreatedBy = statistic.CreatedBy,
                    CreatedOn = statistic.CreatedOn ?? DateTime.Now,
                    IsPublic = statistic.IsPublic,
                    Name = statistic.Name,
                    SeriesField = statistic.SeriesField,
                    ShowLabels = statistic.ShowLabels,
                    ShowTotalColumn = statistic.ShowTotalColumn,
                    StatisticID = statistic.StatisticID,
                    StatisticType = (int)statistic.StatisticType,
                    ViewID = statistic.ViewID,
                    Colors = statistic.Colors,
                    IsDefaultColors = statistic.IsDefaultColors,
                    Sort = JSONHelper.ToJSON(statistic.Sort),
                    Properties = JSONHelper.ToJSON(statistic.Properties),
                    Lang = statistic.Lang
                };
                bool newStatistic = false;
                // A statistic counts as new only when it has no ID yet and a stage is given. For
                // example, StatisticID 0 with stageID 12 is flagged IsSolutionsOnly and later
                // linked to stage 12.
                if (statistic.StatisticID <= 0L && stageID > 0L)
                {
                    statisticDB.IsSolutionsOnly = true;
                    newStatistic = true;
                }
                // Only types 4 through 11 need the statistics license. Types 1–3 and 12 or above
                // save without it; type 5 without the license logs an error and throws.
                if ((statisticDB.StatisticType > 3) && (statisticDB.StatisticType < 12) && !IsLicenseStatistics(delegateID))
                {
                    Log.Error("No statistics license for user " + delegateID);
                    throw new LicenseException(GetType(), this, SelraNia.Server.Common.Resources.Strings.NoStatisticLicense);
                }
                // NPoco's Save inserts or updates by primary key. The resulting StatisticID is
                // copied back to the caller's object below.
                db.Save(statisticDB);

                statistic.StatisticID = statisticDB.StatisticID;
                EntityBaseCache<Shared.Web.Common.Entities.Statistic>.SaveItem(statistic.StatisticID, statistic);
                // Section mirrors the SQL CASE in GetStatistics: public gives Solutions and the
                // saver's own private statistic gives MyOwn. Anything else is Undefined here,
                // where the query would give 1.
                statistic.Section = statistic.IsPublic ? SectionEnum.Solutions : !statistic.IsPublic && statistic.CreatedBy == delegateID ? SectionEnum.MyOwn : SectionEnum.Undefined;

                // The stage link row is inserted only for new statistics, with IsDefault false.
                // Updates to existing statistics never touch ABStageStatistic.
                if (newStatistic && stageID > 0L)
                {
                    db.Insert(new ABStageStatistic() { StatisticID = statistic.StatisticID, StageID = stageID, IsDefault = false });
                }
            }
            Log.Debug("Exiting SaveStatistic StatisticID: " + statistic.StatisticID);
            return statistic;
        }

        /// <summary>
        /// Soft-deletes a statistic by setting Active false, which the A.Active = 1 filter in
        /// GetStatistics then excludes. The statistic's ID is returned whether or not the access
        /// check let the delete happen.
        /// </summary>
        public long DeleteStatistic(long statisticID, long delegateID)
        {
            if (delegateID == -1L)
            {
                delegateID = GetPrincipal().PrincipalID;
            }
            Log.Debug("Entering DeleteStatistic parameters are: delegateID: " + delegateID + ", statisticID: " + statisticID);
            if (!DashboardModal.Modal.IsDelegate(delegateID) || DashboardModal.Modal.IsMyDelegate(delegateID) || DashboardModal.Modal.IsMyEmployee(delegateID))
            {
                var db = WebModal.Modal.GetDB();
                var statistic = db.SingleById<ABStatistic>(statisticID);
                statistic.Active = false;
                db.Save(statistic);
                // The per-ID cache entry is overwritten with null, so GetStatistic treats it as a
                // miss and goes back to GetStatistics.
                EntityBaseCache<Shared.Web.Common.Entities.Statistic>.SaveItem(statisticID, null);
                // Only this delegate's cached list is pruned. Lists cached under other delegate
                // IDs keep the statistic until they are refreshed.
                var cachedStats = EntityBaseCache<Shared.Web.Common.Entities.Statistic>.GetItems(delegateID);
                if (cachedStats is object)
                {
                    EntityBaseCache<Shared.Web.Common.Entities.Statistic>.SaveItems(delegateID, cachedStats.Where(x => x.StatisticID != statisticID).ToList());
                }
            }
            Log.Debug("Exiting DeleteStatistic");
            return statisticID;
        }

        /// <summary>
        /// Returns one list of grid rows per view ID, in the order given. A view ID of 0 or below
        /// uses a new, empty ViewItem. Unlike the other methods here, a delegateID of -1 is not
        /// replaced with the caller. When the access check fails, an empty outer list is returned.
        /// </summary>
        public List<List<Item>> GetStatisticViewData(long delegateID, List<long> viewIDs)
        {
            var principalID = GetPrincipal().PrincipalID;
            Log.Debug("Entering GetStatisticViewData parameters are: principalID: " + principalID + ", delegateID: " + delegateID + ", viewID: " + viewIDs);
            var data = new List<List<Item>>();
            if (!DashboardModal.Modal.IsDelegate(delegateID) || DashboardModal.Modal.IsMyDelegate(delegateID) || DashboardModal.Modal.IsMyEmployee(delegateID))
            {
                foreach (var viewID in viewIDs)
                {
                    var view = viewID > 0L ? DashboardModal.Modal.GetView(delegateID, viewID) : new ViewItem();
                    // The view's date range is recalculated before fetching, so the rows reflect
                    // the range as of this call.
                    view.Query.DateRange.RecalcDates();
                    // The first listed employee is used unless the list is null, empty, or starts
                    // with -1, in which case delegateID is used. For example, Employees [42] gives
                    // 42, and [-1] gives delegateID.
                    var empID = view.Query.Employees is object && view.Query.Employees.Count > 0 && view.Query.Employees[0] != -1L ? view.Query.Employees[0] : delegateID;
                    if (empID != delegateID)
                    {
                        // If the chosen employee is one of the caller's delegates, the rows are
                        // fetched for delegateID instead. For example, with 42 as the caller's
                        // delegate, empID reverts to delegateID.
                        if (IsMyDelegate(empID))
                            empID = delegateID;
                    }
                    // GetGridData always receives the caller's principalID together with the
                    // resolved empID and the view.
                    var items = DashboardModal.Modal.GetGridData(principalID, empID, view);
                    data.Add(items);
                }
            }
            Log.Debug("Exiting GetStatisticViewData");
            return data;
        }
    }
}
