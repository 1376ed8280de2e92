/*
 * Partial data-access class that serves dashboard requests: cached vacation and lookup-label
 * reads, item field merging, lookup and attachment-permission writes, localized string bundles,
 * and per-session request tokens with request limits. Reads mostly go through EntityBaseCache
 * first and fall back to NPoco queries from GetDB, saving the result back to the cache. The token
 * methods share _executeLock and the session-keyed ABSessionToken cache entries: SetToken issues a
 * token, ValidateToken checks the ABToken cookie against it and rotates it on expiry, and
 * TokenRequestIncrease counts requests against it. CheckRequestsLimit keeps its own sliding window
 * in a static dictionary guarded by locking that dictionary.
 */
using SelraNia.Server.Common.Helpers;
using SelraNia.Server.Common.StaticFields;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.HttpHandlers.Dashboard;
using SelraNia.Server.Logic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Enums;
using SelraNia.Shared.Web.Common.Helpers;
using NPoco;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Web;

namespace SelraNia.Server.Data.Dashboard
{
    public partial class ServerWebModal : BaseModal
    {
        public List<ABVacation> GetVacationsBetweenDates(DateTime startDate, DateTime dueDate)
        {
            // Every vacation row is fetched once and cached under the fixed key "Vacations"; later
            // calls filter the cached list in memory, so rows added in the database are not seen
            // until that cache entry is removed.
            Log.Debug("Entering GetVacationsBetweenDates, startDate: " + startDate);
            string key = "Vacations";
            List<ABVacation> vacations = EntityBaseCache<ABVacation>.GetItems(key);
            if (vacations == null)
            {
                Database db = GetDB();
                vacations = db.Fetch<ABVacation>();
                EntityBaseCache<ABVacation>.SaveItems(key, vacations);
            }
            // Both bounds are inclusive: a vacation dated exactly on startDate or dueDate is
            // returned.
            var res = vacations.Where((v) => { return v.VacationDate >= startDate && v.VacationDate <= dueDate; }).ToList();
            Log.Debug("Exiting GetVacationsBetweenDates principal ids: " + string.Join(",", res.Select((v) => { return v.PrincipalID; })));
            return res;
        }

        /// <summary>
        /// Mutates and returns the same oldItem instance, so callers holding oldItem see the merged
        /// values even without using the result.
        /// </summary>
        public Item MergeItemFieldsValues(Item oldItem, List<FieldValue> fieldsValues)
        {
            // Maps each existing value's FieldID_PrincipalID key to its list index; if two old
            // values share a key, the later index wins.
            Dictionary<string, int> dic = new Dictionary<string, int>();
            for (int i = 0; i < oldItem.FieldsValues.Count; i++)
            {
                dic[GetKey(oldItem.FieldsValues[i])] = i;
            }

            // The dictionary is not updated when a value is appended, so two incoming values with
            // the same key that were not in oldItem are both appended.
            fieldsValues.ForEach((i) =>
            {
                // Incoming values are re-stamped with the item's DocID so they belong to this item
                // whatever DocID they arrived with.
                i.DocID = oldItem.DocID;
                string key = GetKey(i);
                if (dic.ContainsKey(key))
                {
                    int index = dic[key];
                    // The template hash flag is raised only on a real change. Example: old
                    // (FieldID 5, PrincipalID 1) = "a" and incoming "b" replaces index 0 and sets
                    // the flag; incoming "a" replaces it without setting the flag.
                    if (oldItem.FieldsValues[index].Value != i.Value)
                        oldItem.SetProperty(ItemPropertiesEnum.CalculateTemplateMD5, true.ToString());
                    oldItem.FieldsValues[index] = i;
                }
                else
                {
                    // A value for a key the item did not have always counts as a change.
                    oldItem.SetProperty(ItemPropertiesEnum.CalculateTemplateMD5, true.ToString());
                    oldItem.FieldsValues.Add(i);
                }
            });
            return oldItem;
        }

        /// <summary>
        /// Identity of a field value is the pair FieldID and PrincipalID, so the same field held
        /// for two principals merges as two separate entries.
        /// </summary>
        private string GetKey(FieldValue fieldValue)
        {
            return fieldValue.FieldID + "_" + fieldValue.PrincipalID;
        }

        /// <summary>
        /// Returns the change rows for the document with lookup IDs turned into display labels in
        /// the current principal's language where the template has labels for that field.
        /// </summary>
        public List<ABTrackChange> GetTrackedRecords(long delegateID, long docID)
        {
            Log.Debug($"Entering GetTrackedRecords parameters are: delegateID: {delegateID}, docID: {docID}");
            List<ABTrackChange> list = new List<ABTrackChange>();
            // When GetItem returns null the list stays empty and template below is null, so an
            // empty list is returned without label work.
            Item item = GetItem(delegateID, docID);
            if (item != null)
            {
                Database db = GetDB();
                list = db.FetchWhere<ABTrackChange>(x => x.DocID == docID);
            }

            TemplatesFields templates = TemplateModal.Modal.GetTemplates(delegateID, false);
            Template template = item == null ? null : templates.Templates.Find(t => t.TemplateID == item.Template.ID);
            if (template != null && templates.FieldsLabels != null && templates.FieldsLabels.Count > 0)
            {
                PrincipalItem principal = PrincipalInfo.GetPrincipal();
                Dictionary<string, ABFieldsLabel> fieldsLabels = new Dictionary<string, ABFieldsLabel>();
                // Only labels of this item's template with a positive FieldID are indexed; a
                // second label for the same FieldID would make Add throw.
                foreach (ABFieldsLabel fieldLabel in templates.FieldsLabels)
                {
                    if (fieldLabel.TemplateID == item.Template.ID && fieldLabel.FieldID > 0)
                    {
                        fieldsLabels.Add(fieldLabel.FieldID.ToString(), fieldLabel);
                    }
                }
                // Each change row is relabeled only if its field is LookUp or LookUpTable and has
                // a non-empty ValuesLabels JSON; other rows keep their stored values.
                for (int i = 0; i < list.Count; i++)
                {
                    long fieldID = list[i].FieldID.Value;
                    if (fieldID > 0)
                    {
                        Field field = templates.FieldsDic[fieldID];
                        if (field != null && (field.DataType == (int)FieldTypes.LookUp || field.DataType == (int)FieldTypes.LookUpTable))
                        {
                            if (fieldsLabels.ContainsKey(fieldID.ToString()))
                            {
                                ABFieldsLabel fieldLabel = fieldsLabels[fieldID.ToString()];
                                if (!string.IsNullOrEmpty(fieldLabel.ValuesLabels))
                                {
                                    // A parse or lookup failure for one row is logged and leaves
                                    // that row's values as stored, and the loop continues with the
                                    // next row.
                                    try
                                    {
                                        // ValuesLabels is a JSON object keyed by lookup ID whose
                                        // values are themselves JSON objects keyed by language;
                                        // ReplaceLookupLabels parses the inner level.
                                        Dictionary<string, string> values = JSONHelper.ToObject<Dictionary<string, string>>(fieldLabel.ValuesLabels);
                                        if (!string.IsNullOrEmpty(list[i].ValueID))
                                            list[i].Value = ReplaceLookupLabels(principal, field, values, list[i].ValueID);
                                        if (!string.IsNullOrEmpty(list[i].PrevValueID))
                                            list[i].prevValue = ReplaceLookupLabels(principal, field, values, list[i].PrevValueID);
                                    }
                                    catch (Exception ex)
                                    {
                                        this.Log.Error("Error parsing values labels for field label templateID: " + fieldLabel.TemplateID + ", fieldID: " + fieldLabel.FieldID, ex);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            Log.Debug("Exiting GetTrackedRecords");
            return list;
        }

        /// <summary>
        /// Turns a comma-separated list of lookup IDs into a comma-and-space-joined label string.
        /// Example: "3,7" with labels for both in the principal's language gives "Label3, Label7".
        /// </summary>
        public string ReplaceLookupLabels(PrincipalItem principal, SelraNia.Shared.Web.Common.Entities.Templates.Field field, Dictionary<string, string> labels, string lookupID)
        {
            this.Log.DebugFormat("Entering ReplaceLookupLabels parameters are: FieldID: {0} , lookupID: {1}", field.FieldID, lookupID);
            string values = "";
            // Each part must parse as an int, so an empty part or non-numeric text throws
            // FormatException; an ID missing from labels throws KeyNotFoundException. In
            // GetTrackedRecords both are caught by the caller.
            IEnumerable<int> ids = lookupID.Split(',').Select(l => int.Parse(l));
            foreach (int id in ids)
            {
                Dictionary<string, string> lable = JSONHelper.ToObject<Dictionary<string, string>>(labels[id.ToString()]);
                // Language codes use underscores as label keys, so a principal language "he-IL" is
                // looked up as "he_IL".
                string lang = principal.Lang.Replace("-", "_");
                if (lable.ContainsKey(lang) && !string.IsNullOrEmpty(lable[lang]))
                {
                    values += string.IsNullOrEmpty(values) ? lable[lang] : ", " + lable[lang];
                }
                else
                {
                    // Falls back to the field's own lookup value text when no label exists for the
                    // language; if no lookup value has that ID the result is null and nothing
                    // visible is appended, though a separator still is once values is non-empty.
                    string lable1 = field.LookupValues.FirstOrDefault(f => f.ID == id)?.Value;
                    values += string.IsNullOrEmpty(values) ? lable1 : ", " + lable1;
                }
            }
            this.Log.DebugFormat("Exiting GetTrackedRecords result: {0}", values);
            return values;
        }

        /// <summary>
        /// Runs one query per ID and returns names in the same order as the input IDs; if an ID has
        /// no principal row, indexing the empty result throws.
        /// </summary>
        public List<string> GetUsersByIDs(List<long> UserIdsToSend)
        {
            Log.Debug("Entering GetUsersByIDs parameters are: ids:" + String.Join(",", UserIdsToSend));
            List<string> PrincipalNames = new List<string>();
            Database db = GetDB();
            foreach (long id in UserIdsToSend)
            {
                PrincipalNames.Add(db.FetchWhere<ABPrincipal>(p => p.PrincipalID == id)[0].PrincipalName);
            }

            Log.Debug("Exiting GetUsersByIDs PrincipalNames: " + String.Join(",", PrincipalNames));
            return PrincipalNames;
        }

        /// <summary>
        /// Returns template/attachment pairs for attachments of type 6; on any exception it logs
        /// and returns the empty list created at the start.
        /// </summary>
        public List<DotTemplates> GetDotTemplates()
        {
            List<DotTemplates> templates = new List<DotTemplates>();
            Log.Debug("Entering GetDotTemplates");
            try
            {
                string sql = @"
SELECT T.TemplateID , T.Name as TemplateName , A.AttachID , A.Name AttachName
FROM ABTemplates T
INNER JOIN ABTemplateAttachments TA on T.TemplateID = TA.TemplateID
INNER JOIN ABAttachments A on A.AttachID = TA.AttachID
WHERE A.AttachType = @AttachType
";
                Database db = GetDB();
                // The anonymous object supplies the @AttachType parameter, so the value is passed
                // as a parameter rather than concatenated into the SQL.
                templates = db.Fetch<SelraNia.Shared.Web.Common.Entities.DotTemplates>(sql, new { AttachType = 6 });
                return templates;

            }
            catch (Exception e)
            {
                Log.Error("GetDotTemplates Failed", e);
            }
            Log.Debug("Exiting GetDotTemplates");
            return templates;
        }

        /// <summary>
        /// Creates an enabled, non-default lookup value with TStamp 1 and SortOrder 0, then bumps
        /// the TStamp of its field and template, presumably so cached copies of either can be told
        /// apart from the new state.
        /// </summary>
        public ABLookupValue AddLookupValue(long delegateID, long templateID, long fieldID, string value, long parentLookupID)
        {
            Database db = WebModal.Modal.GetDB();

            ABLookupValue entry = new ABLookupValue()
            {
                FieldID = fieldID,
                TStamp = 1,
                SortOrder = 0,
                LookupValue = value,
                ParentLookupID = parentLookupID,
                Enabled = true,
                IsDefault = false,
                OriginalValue=value
            };

            // The new value is saved before the field and template are read, so if either
            // SingleById call throws the lookup value is already stored without the stamp
            // increments.
            db.Save(entry);

            ABField field = db.SingleById<ABField>(fieldID);
            field.TStamp = field.TStamp + 1;
            db.Save(field);

            ABTemplate template = db.SingleById<ABTemplate>(templateID);
            template.TStamp = template.TStamp + 1;
            db.Save(template);

            return entry;
        }
        /// <summary>
        /// Replaces all permissions of the attachment, clears the cached document item, and returns
        /// the permissions as now stored.
        /// </summary>
        public List<ABAttachentPermission> UpdateAttachmentPermission(long principalID, long DocID, long attachID, List<ABAttachentPermission> attachmentPermissions)
        {
            try
            {
                Log.DebugFormat("Entering UpdateAttachmentPermiisions AttachID: {0} , PrincipalI: {1}", attachID, principalID);
                // Clearing must precede the insert; the reverse order would delete the permissions
                // just written.
                DocLogic.ClearAttachmentPermissions(attachID);
                DocLogic.UpdateAttachmentPermissionsInner(attachID, attachmentPermissions);
                // The cached Item for DocID is removed so the next read rebuilds it with the new
                // permissions.
                EntityBaseCache<Item>.RemoveItems(DocID);
                // ISNULL maps a missing principal to 0, so callers see 0 instead of null for
                // permissions not tied to one principal.
                string sql = @"SELECT PermissionID , AttachID , PermissionType ,ISNULL(PrincipalID , 0) AS PrincipalID  FROM ABAttachentPermissions WHERE AttachID = @AttachID";
                Database db = GetDB();
                var permissions = db.Fetch<ABAttachentPermission>(sql, new { AttachID = attachID });
                Log.DebugFormat("Exiting UpdateAttachmentPermiisions");
                return permissions;
            }
            catch (Exception e)
            {

                // Any failure is logged with its cause and rethrown as an HttpException with a
                // generic message that does not carry the original exception.
                Log.Error("Failed update attahment permission. AttachID:" + attachID + ", DocID:" + DocID, e);
                throw new HttpException("Failed update attahment permission");

            }

        }
        /// <summary>
        /// Returns the JavaScript string bundle for a language, loading it from embedded resources
        /// once and keeping it in StringsHE or stringsEN.
        /// </summary>
        public string GetStrings(string lang)
        {
            lang = lang.ToLower();

            var nameSpace = "SelraNia.Server.Common.Resources.";
            string resourceName = nameSpace + "Strings.resx.js";
            // Any language other than "en" gets a culture-specific resource name such as
            // "Strings.he.resx.js".
            if (lang != "en")
            {
                resourceName = nameSpace + "Strings." + lang + ".resx.js";
            }
            if (lang == "he" && string.IsNullOrEmpty(StringsHE))
            {
                StringsHE = ResourceHelper.GetResource(resourceName);
            }
            if (lang == "en" && string.IsNullOrEmpty(stringsEN))
            {
                stringsEN = ResourceHelper.GetResource(resourceName);
            }
            // Only "he" and "en" are cached and returned; any other language returns the English
            // field as currently held, without loading the resource it named.
            if (lang == "he")
                return StringsHE;
            return stringsEN;
        }

        /// <summary>
        /// Issues a fresh GUID token for the session, stores it through the stored procedure and in
        /// the cache under the session ID, and sends it as the ABToken cookie.
        /// </summary>
        public void SetToken(HttpContext context)
        {
            Log.Debug("Entering SetToken session: " + (context.Session != null ? context.Session.SessionID : "null"));
            // Taken again when ValidateToken or TokenRequestIncrease call this method; Monitor
            // locks are reentrant, so the same thread does not block itself.
            lock (_executeLock)
            {
                if (SettingsModal.Modal.GetServerSettings("UseSessionTokens", false))
                {
                    if (context.Session != null)
                    {
                        // Removing the incoming cookie keeps later reads of Request.Cookies in
                        // this request from seeing the replaced token.
                        context.Request.Cookies.Remove("ABToken");
                        string token = Guid.NewGuid().ToString();
                        string sessionID = context.Session.SessionID;
                        Database db = GetDB();
                        int tokenExpirationTimeInMin = SettingsModal.Modal.GetServerSettings("TokenExpirationTime", 10);
                        // Example: the default of 10 minutes gives a token that expires ten
                        // minutes from now while the cookie itself lasts one day; ValidateToken
                        // replaces the token once it has expired. Zero or a negative setting
                        // issues no token.
                        if (tokenExpirationTimeInMin > 0)
                        {
                            DateTime generatedTime = DateTime.Now.AddMinutes(tokenExpirationTimeInMin);
                            PrincipalItem principal = PrincipalInfo.GetPrincipal();
                            Sql query = StoredProcedures.SelraNia.SetSessionToken(sessionID, token, generatedTime, principal.PrincipalID);
                            db.Execute(query);
                            ABSessionToken newToken = new ABSessionToken()
                            {
                                SessionID = sessionID,
                                Token = token,
                                NumberOfConcurrentRequests = 0,
                                TokenExpirationTime = generatedTime,
                                PrincipalID = principal.PrincipalID,
                                CreationTime = DateTime.Now,
                                UpdateTime = DateTime.Now,
                            };

                            // The cache copy starts with zero concurrent requests, matching what
                            // TokenRequestIncrease reads first.
                            EntityBaseCache<ABSessionToken>.SaveItem(sessionID, newToken);

                            HttpCookie cookie = new HttpCookie("ABToken") { Value = token, Expires = DateTime.Now.AddDays(1) };
                            context.Response.Cookies.Add(cookie);
                        }
                        else
                            Log.Debug("illegal tokenExpirationTime");

                    }
                }
                else
                    Log.Debug("UseSessionTokens is false");
            }
            Log.Debug("Exiting SetToken");
        }

        /// <summary>
        /// Accepts a request only when its ABToken cookie matches the session's current token or
        /// the previous token kept under the "_OLD" key; a session with no stored token gets a new
        /// one instead of being rejected.
        /// </summary>
        public void ValidateToken(HttpContext context)
        {
            lock (_executeLock)
            {
                if (SettingsModal.Modal.GetServerSettings("UseSessionTokens", false))
                {
                    // The try only protects the debug log line; any exception from building it is
                    // swallowed.
                    try
                    {
                        string sessionIDLog = context != null && context.Session != null ? context.Session.SessionID : "null";
                        Log.DebugFormat("Entering ValidateToken session: {0}", sessionIDLog);

                    }
                    catch { }
                    if (context.Session != null)
                    {
                        string sessionID = context.Session.SessionID;
                        HttpCookie cookie = context.Request.Cookies["ABToken"];
                        Log.Debug("Fetching token from cache");
                        ABSessionToken ti = EntityBaseCache<ABSessionToken>.GetItem(sessionID);
                        if (ti == null)
                        {
                            Log.Debug("Fetching token from DB");
                            Database db = GetDB();
                            // Lookup is by session ID; a null result is also cached under that
                            // key.
                            ti = db.SingleOrDefaultById<ABSessionToken>(sessionID);
                            EntityBaseCache<ABSessionToken>.SaveItem(sessionID, ti);
                        }

                        if (ti != null)
                        {
                            // Once a session has a token, a request without the cookie is refused
                            // with an HttpException.
                            if (cookie == null)
                            {
                                Log.Error("No token cookie available, aborting request for session: " + context.Session.SessionID);
                                throw new HttpException("Token cookie not available");
                            }
                            string requestToken = cookie.Value;
                            if (ti.Token != requestToken)
                            {
                                // The previous token is still accepted so requests sent just
                                // before a rotation, carrying the old cookie, are not rejected.
                                ABSessionToken ti_old = EntityBaseCache<ABSessionToken>.GetItem(sessionID + "_OLD");
                                if (ti_old == null || ti_old.Token != requestToken)
                                {
                                    throw new HttpException("request Token is not valid");
                                }

                            }

                            Log.Debug("Token validated");
                            // Expiry is checked only after the token matched; the current token is
                            // moved to the "_OLD" key before SetToken overwrites the session
                            // entry.
                            if (ti.TokenExpirationTime < DateTime.Now)
                            {
                                Log.Debug("Tokenm expired, creating new token");
                                EntityBaseCache<ABSessionToken>.SaveItem(sessionID + "_OLD", ti, 1);
                                SetToken(context);
                            }

                        }
                        else
                        {
                            Log.Debug("Token doesn't exists, creating a new one");
                            SetToken(context);
                        }
                    }
                    Log.Debug("Exiting ValidateToken");
                }
            }

        }

        /// <summary>
        /// Limits requests per key, principal, delegate and document using RequestsLimit as a JSON
        /// pair [minutes, maxCount]; anything else, zero or negative values disable the check.
        /// </summary>
        public void CheckRequestsLimit(HttpContext context)
        {
            string requestsLimit = StaticFields.ServerStaticFields.RequestsLimit;
            if (!string.IsNullOrEmpty(requestsLimit))
            {
                List<int> requestLimitList = null;
                try
                {
                    requestLimitList = JSONHelper.ToObject<List<int>>(requestsLimit);
                }
                catch (Exception ex)
                {
                    Log.Error("requestsLimit: " + requestsLimit + " is not a valid list format", ex);
                }
                if (requestLimitList != null && requestLimitList.Count == 2 && requestLimitList[0] > 0 && requestLimitList[1] > 0)
                {
                    string key = context.GetValue<string>("Key", "");
                    long delegateID = context.GetValue<long>("DelegateID", -1);
                    long docID = context.GetValue<long>("DocID", -1);
                    PrincipalItem principal = PrincipalInfo.GetPrincipal();
                    long principalID = principal != null ? principal.PrincipalID : -1;


                    // Requests lacking a Key or a positive DelegateID are not counted; DocID 0 is
                    // counted, -1 is not. A missing principal counts as principal -1.
                    if (!string.IsNullOrEmpty(key) && delegateID > 0 && docID > -1)
                    {
                        string keyByDocIDAndDelegatedID = key + "_" + principalID + "_" + delegateID + "_" + docID;
                        lock (StaticFields.ServerStaticFields.RequestsLimitDic)
                        {
                            if (!StaticFields.ServerStaticFields.RequestsLimitDic.ContainsKey(keyByDocIDAndDelegatedID))
                            {
                                StaticFields.ServerStaticFields.RequestsLimitDic.Add(keyByDocIDAndDelegatedID, new List<DateTime>());
                            }
                            // Timestamps are only added while under the limit; old entries are
                            // pruned only when the list is full.
                            if (StaticFields.ServerStaticFields.RequestsLimitDic[keyByDocIDAndDelegatedID].Count < requestLimitList[1])
                            {
                                StaticFields.ServerStaticFields.RequestsLimitDic[keyByDocIDAndDelegatedID].Add(DateTime.Now);
                            }
                            else
                            {
                                // Example with [5, 10]: after ten recorded requests, the next one
                                // drops timestamps older than five minutes; if ten remain it
                                // throws, otherwise it is recorded.
                                StaticFields.ServerStaticFields.RequestsLimitDic[keyByDocIDAndDelegatedID] =
                                    StaticFields.ServerStaticFields.RequestsLimitDic[keyByDocIDAndDelegatedID].Where((dt) => dt > DateTime.Now.AddMinutes(-1 * requestLimitList[0])).ToList();
                                if (StaticFields.ServerStaticFields.RequestsLimitDic[keyByDocIDAndDelegatedID].Count < requestLimitList[1])
                                {
                                    StaticFields.ServerStaticFields.RequestsLimitDic[keyByDocIDAndDelegatedID].Add(DateTime.Now);
                                }
                                else {
                                    Log.Error("Request length exceeded for key: " + keyByDocIDAndDelegatedID);
                                    throw new Exception("Request length exceeded");
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Counts a request against the session token and refuses it once the count reaches
        /// MaxConcurrentRequests (default 5); the count is stored both in the database and in the
        /// cache.
        /// </summary>
        public void TokenRequestIncrease(HttpContext context)
        {
            lock (_executeLock)
            {
                if (SettingsModal.Modal.GetServerSettings("UseSessionTokens", false))
                {
                    Log.Debug("Entering TokenRequestIncrease session: " + (context.Session != null ? context.Session.SessionID : "null"));
                    int numberOfConcurrentRequests = SettingsModal.Modal.GetServerSettings("MaxConcurrentRequests", 5);
                    if (numberOfConcurrentRequests > 0)
                    {
                        if (context.Session != null)
                        {
                            string sessionID = context.Session.SessionID;

                            Log.Debug("Fetching token from cache");
                            ABSessionToken ti = EntityBaseCache<ABSessionToken>.GetItem(sessionID);
                            if (ti == null)
                            {
                                Log.Debug("Fetching token from DB");
                                Database db = GetDB();
                                ti = db.SingleOrDefaultById<ABSessionToken>(sessionID);
                                EntityBaseCache<ABSessionToken>.SaveItem(sessionID, ti);
                            }

                            if (ti != null)
                            {
                                // Example: with the default 5, a count of 4 is raised to 5 and the
                                // request passes; the next call sees 5 and throws.
                                if (ti.NumberOfConcurrentRequests >= numberOfConcurrentRequests)
                                {
                                    Log.Error("Max concurrent requests reached, aborting request");
                                    PrincipalItem principal = PrincipalInfo.GetPrincipal();
                                    // The UI culture is set to the principal's language before the
                                    // resource string is read, so the exception message is
                                    // localized.
                                    Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(principal.Lang);
                                    throw new SelraNia.Common.Logging.LogicException(SelraNia.Server.Common.Resources.Strings.MaxNumberOfRequestsExceeded, SelraNia.Common.Logging.ServerErrorCodes.MaxNumberOfRequestExceeded);
                                }

                                ti.NumberOfConcurrentRequests += 1;
                                Database db = GetDB();
                                db.Save(ti);
                                EntityBaseCache<ABSessionToken>.SaveItem(sessionID, ti);

                            }
                            else
                            {
                                // After SetToken creates and caches a token, the recursive call
                                // finds it and increments it; the lock is re-entered by the same
                                // thread.
                                Log.Debug("Token doesn't exists, creating a new one");
                                SetToken(context);
                                //recursive run to increase the token
                                TokenRequestIncrease(context);
                            }
                        }
                    }
                    else
                        Log.Debug("illegal NumberOfConcurrentRequests");
                    Log.Debug("Exiting TokenRequestIncrease");
                }
            }

        }
    }
}
