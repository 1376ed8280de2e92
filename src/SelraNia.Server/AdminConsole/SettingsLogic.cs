/*
 * Reads and writes the admin console's server settings and export-attachment options through
 * stored procedures, and caches the loaded results in the shared static AdminStaticFields. The
 * ServerSettings and ExportAttachmentsOptions getters load from the database only when their
 * cached value is null. Each save writes to the database, reloads the matching cache so later
 * reads see the new values, and then records feature usage. SaveServerSettings corrects two
 * numeric settings and can refuse to hide decision tracking before it writes anything for that
 * entry. Failures are logged and then rethrown as a plain Exception that carries only the original
 * message.
 */
using SelraNia.Common.Entities;
using SelraNia.Common.Entities.Objects;
using SelraNia.Common.Logging;
using SelraNia.Server.Common.StaticFields;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Logic;
using SelraNia.Shared.Web.Common.Helpers;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using SelraNia.Server.Common.Resources;
using Newtonsoft.Json.Linq;
using SelraNia.Server.Calculations;
using ABTopSql = SelraNia.Shared.Web.Common.Entities.TopSql.StoredProcedures.SelraNia;


namespace SelraNia.Server.AdminConsole
{
    /// <summary>
    /// Holds a principal's numeric ID, name and role as settable properties.
    /// </summary>
    class PrincipalPermissionData
    {
        public PrincipalPermissionData()
        {
        }

        public long PrincipalID { get; set; }
        public string PrincipalName { get; set; }
        public string Role { get; set; }
    }

    public class SettingsLogic : BaseModal
    {
        /// <summary>
        /// The cache lives in a static field, so every SettingsLogic instance shares it; the
        /// database is queried only while the cached list is null.
        /// </summary>
        public List<ServerSetting> ServerSettings
        {
            get
            {
                if (StaticFields.AdminStaticFields.Settings == null)
                {
                    GetServerSettings();
                }
                return StaticFields.AdminStaticFields.Settings;
            }
        }

        public ExportAttachmentsOptions ExportAttachmentsOptions
        {
            get
            {
                if (StaticFields.AdminStaticFields.ExportAttachmentsOptions == null)
                {
                    GetExportAttachmentsOptions();
                }
                return StaticFields.AdminStaticFields.ExportAttachmentsOptions;
            }
        }

        /// <summary>
        /// Turns the key/value rows returned by the procedure into one ExportAttachmentsOptions
        /// object and stores it in the shared cache.
        /// </summary>
        private void GetExportAttachmentsOptions()
        {
            try
            {
                Log.ServerLog.Debug("Entering GetExportAttachmentsOptions");
                var db = GetDB(false);
                var sql = NPoco.Sql.Builder.Append(";exec dbo.AdminGetExportAttachmentsOptions");
                var ret = db.Fetch<ServerSetting>(sql);
                ExportAttachmentsOptions settings = new ExportAttachmentsOptions();
                // Each of the three keys must be present in the result. If one is missing,
                // ToList()[0] throws, and the catch block below rethrows that as a plain
                // Exception.
                settings.ExportPathUrl = ret.Where(option => option.SettingKey == "ExportPathUrl").ToList()[0].SettingValue;
                settings.ExportFieldIds = ret.Where(option => option.SettingKey == "ExportFieldIds").ToList()[0].SettingValue;
                settings.ExportValue = ret.Where(option => option.SettingKey == "ExportValue").ToList()[0].SettingValue;
                StaticFields.AdminStaticFields.ExportAttachmentsOptions = settings;
                Log.ServerLog.Debug("Existing GetExportAttachmentsOptions");
            }
            catch (Exception e)
            {
                Log.ServerLog.Error("Failed Getting server settings!", e);
                // Callers get only the message text. The original exception type and stack trace
                // survive only in the logged error.
                throw new Exception(e.Message);
            }
        }

        public void SaveExportAttachmentsOptions(ExportAttachmentsOptions settings)
        {
            try
            {
                Log.ServerLog.Debug($"Entering SaveExportAttachmentsOptions, ExportPath: {settings.ExportPathUrl}, FieldIds: {settings.ExportFieldIds}, ExportValue: {settings.ExportValue}");
                var db = GetDB(false);
                var sql = ABTopSql.AdminSetExportAttachmentsOptions(settings.ExportPathUrl, settings.ExportFieldIds, settings.ExportValue);
                var ret = db.Execute(sql);

                // Reloads the cache right after the write, so the ExportAttachmentsOptions getter
                // does not keep returning the values from before the save.
                GetExportAttachmentsOptions();

                Log.ServerLog.Debug("Exiting SaveExportAttachmentsOptions");
                FeatureLogic.Instance.LogFeatureUsage(FeatureCode.AdminConsole, "SaveExportAttachments", JSONHelper.ToJSONReadOnly(settings, true));
            }
            catch (Exception e)
            {
                Log.ServerLog.Error("Failed Saving server settings!", e);
                throw new Exception(e.Message);
            }
        }

        public void GetServerSettings()
        {
            try
            {
                Log.ServerLog.Debug("Entering GetServerSettings");
                var db = GetDB(false);
                var sql = NPoco.Sql.Builder.Append(";exec dbo.AdminGetSettings");
                var ret = db.Fetch<ServerSetting>(sql);
                StaticFields.AdminStaticFields.Settings = ret;
                Log.ServerLog.Debug("Existing GetServerSettings");
            }
            catch (Exception e)
            {
                Log.ServerLog.Error("Failed Getting server settings!", e);
                throw new Exception(e.Message);
            }
        }

        public void SaveServerSettings(List<KeyValue> settings)
        {
            try
            {
                var strSettingsVals = String.Join(",", settings);
                Log.ServerLog.Debug("Entering SaveServerSettings, settings are " + strSettingsVals);
                var db = GetDB(false);
                var dbSettings = new List<ABSetting>();
                foreach (var setting in settings)
                {
                    // Non-numeric values and values below 1 become 1. For example, "0" and "abc"
                    // both become "1", while "15" stays "15". Because the KeyValue is changed in
                    // place, the caller's list and the later usage log both show the corrected
                    // value.
                    if (setting.Key == "AutoRefreshTime")

                    {
                        var tmpVal = 1;
                        if (!Int32.TryParse(setting.Value, out tmpVal) || tmpVal < 1)
                        {
                            tmpVal = 1;
                        }
                        setting.Value = tmpVal.ToString();
                    }

                    // The same clamp with a floor of 3: "2" or "x" becomes "3", and "5" is kept.
                    if (setting.Key == "MinCharsUserSearch")
                    {
                        var tmpVal = 3;
                        if (!Int32.TryParse(setting.Value, out tmpVal) || tmpVal < 3)
                        {
                            tmpVal = 3;
                        }
                        setting.Value = tmpVal.ToString();
                    }
                    // Only the exact lowercase string "true" triggers this check. If no solutions
                    // come back, the method throws. Any settings earlier in the list have already
                    // been written by then, because each entry is saved inside the loop.
                    if (setting.Key == "HideDecisionTracking" && setting.Value == "true")
                    {
                        List<SolutionItem> list = DashboardModal.Modal.GetAllSolutions(0, false, true);
                        if (list == null || list.Count == 0)
                        {
                            throw new LogicException(Strings.HideDecisionTrackingError, ServerErrorCodes.HideDecisionTrackingNoSolution);
                        }
                    }

                    var abStt = new SelraNia.Shared.Web.Common.Entities.TopSql.ABSetting();
                    abStt.SettingKey = setting.Key;
                    // The snapshot is taken while only the key is set, and the value is assigned
                    // afterwards. This lets Update detect SettingValue as the changed column and
                    // write just that column.
                    var snapshotDetail = NPoco.Snapshotter.StartSnapshot(db, abStt);
                    abStt.SettingValue = setting.Value;
                    NPoco.Snapshotter.Update(db, abStt, snapshotDetail);

                }

                // Refreshes the cached settings so the ServerSettings getter reflects the values
                // just saved.
                GetServerSettings();
                // Logs the settings after correction, since the loop above modified them in place.
                FeatureLogic.Instance.LogFeatureUsage(FeatureCode.AdminConsole, null, JSONHelper.ToJSONReadOnly(settings, true));
                Log.ServerLog.Debug("Exiting SaveServerSettings");
            }
            catch (Exception e)
            {
                Log.ServerLog.Error("Failed Saving server settings!", e);
                throw new Exception(e.Message);
            }
        }
    }
}
