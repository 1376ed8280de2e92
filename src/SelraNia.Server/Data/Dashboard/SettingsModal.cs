/*
 * Reads server settings by key from the ABSettings table through a shared static dictionary cache,
 * with typed overloads that parse the cached string. The string overload is the one path to the
 * cache and database; the bool, int, long and float overloads call it and convert its result.
 * Every read, write and clear of the dictionary locks it, and Clear sends later reads back to the
 * database.
 */
namespace SelraNia.Server.Data.Dashboard
{
    using static SelraNia.Server.Common.StaticFields.StaticFields;
    using System;

    using SelraNia.Shared.Web.Common.Entities.TopSql;

    public class SettingsModal : BaseModal
    {
        private static SettingsModal _Modal { get; set; }
        /// <summary>
        /// Created on first access and reused for every later call.
        /// </summary>
        public static SettingsModal Modal
        {
            get
            {
                if (_Modal == null)
                    _Modal = new SettingsModal();
                return _Modal;
            }
        }

        private void AddToCache(string key, string value)
        {
            lock (ServerStaticFields.SettingsDic)
            {
                ServerStaticFields.SettingsDic[key] = value;
            }
        }
        private string GetFromCache(string key)
        {
            string v = null; 
            lock (ServerStaticFields.SettingsDic)
            {
                if (ServerStaticFields.SettingsDic.ContainsKey(key))
                {
                    v = ServerStaticFields.SettingsDic[key];
                }else
                {
                    v = null;
                }
            }
            return v;
        }
        
        public string GetServerSettings(string settingKey, string defaultValue = "")
        {
            string rslt = defaultValue;

            // A cached entry, even an empty string, skips the database, so a value changed in the
            // table is not seen until Clear runs.
            string vValue = GetFromCache(settingKey);
            if(vValue != null)
            {
                rslt = vValue;
                return rslt;
            }
            
            string sql = "SELECT * FROM ABSettings WHERE SettingKey = @SettingKey";
           
            var db = GetDB(false);

            var settings = db.Fetch<ABSetting>(sql, new { SettingKey = settingKey });
            if (settings.Count > 0)
            {
                rslt = settings[0].SettingValue;
                AddToCache(settingKey, rslt);
                SelraNia.Common.Logging.Log.ServerLog.Debug($"GetServerSettings: {settingKey} value is: {rslt}");
            }
            else
            {
                SelraNia.Common.Logging.Log.ServerLog.Debug($"GetServerSettings: {settingKey} does not exist in DB, default value is: {rslt}");
                // A missing key caches the caller's default, so later calls with a different
                // default still get this first one.
                AddToCache(settingKey, rslt);
            }
   
            return rslt;
        }

        public bool GetServerSettings(string settingKey, bool defaultValue)
        {
            bool rslt = defaultValue;
            
            // A default of true becomes "True", then lowercased to "true"; any stored value other
            // than "true", in any letter case, yields false.
            rslt = GetServerSettings(settingKey, defaultValue.ToString()).ToLower() == "true";
           
            return rslt;
        }

        public int GetServerSettings(string settingKey, int defaultValue)
        {
            int rslt = defaultValue;

            // Passing "" means a missing key caches "", which fails to parse and returns
            // defaultValue; if the string overload read the key first, its cached default is
            // parsed instead.
            var sStr = GetServerSettings(settingKey, "");

            if (!int.TryParse(sStr, out rslt))
                rslt = defaultValue;
             
            return rslt;
        }

        public long GetServerSettings(string settingKey, long defaultValue)
        {
            long rslt = defaultValue;

            var sStr = GetServerSettings(settingKey, "");

            if (!long.TryParse(sStr, out rslt))
                rslt = defaultValue;
             
            return rslt;
        }

        public float GetServerSettings(string settingKey, float defaultValue)
        {
            float rslt = defaultValue;
            var sStr = GetServerSettings(settingKey, "");

            // Parsing uses the current culture, so a stored "1.5" fails where the decimal
            // separator is a comma.
            if (!float.TryParse(sStr, out rslt))
                rslt = defaultValue;
            return rslt;
        }

        public void Clear()
        {
            // Empties the shared cache so each key is fetched from the database on its next read.
            lock (ServerStaticFields.SettingsDic)
            {
                ServerStaticFields.SettingsDic.Clear();
            }
        }
    }
}
