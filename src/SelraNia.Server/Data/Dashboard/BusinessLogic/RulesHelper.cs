/*
 * Decides whether template-defined rules apply to an item for a given user, and turns the result
 * into hidden fields, required-field errors and e-mail alert details. A rule names a field, an
 * operator and values; RuleApplies sends it to a per-field checker held in one of two
 * dictionaries, keyed by system field name or by custom field data type. CheckRuleAffectedUsers
 * and GetPrincipalsEmailByRuleAffectedUsers read the same affected-user tokens: numeric IDs,
 * AffectedUsersEnum names, "CF_" custom field references and group IDs. The dictionaries are
 * static but are filled by the private constructor, so every check must go through Instance first.
 * Hidden-field results are kept in a process-wide ten-minute cache keyed by screen, item and user.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Reflection;
using System.Diagnostics;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Entities.Views;
using SelraNia.Common.Entities;
using Activity = SelraNia.Common.Entities.Activity;
using SelraNia.Common.Types;
using SelraNia.Common.Logging;
using SelraNia.Shared.Web.Common.Entities.Base;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Helpers;
using Field = SelraNia.Shared.Web.Common.Entities.Templates.Field;
using Rule = SelraNia.Shared.Web.Common.Entities.Views.Rule;

namespace SelraNia.Server.Data.Dashboard.BusinessLogic
{
    /// <summary>
    /// Singleton rule engine; all checker methods read the static dictionaries that the private
    /// constructor builds.
    /// </summary>
    public class RulesHelper
    {
        /// <summary>
        /// Process-wide, lock-guarded store of per-key field-name lists, each stamped with the time
        /// it was added so it can expire after minutesToCache minutes.
        /// </summary>
        private static class RuleFieldsCache
        {
            private const int minutesToCache = 10;

            /// <summary>
            /// Shared by every caller in the process; it is read or changed only inside cacheLock.
            /// </summary>
            static Dictionary<string, FieldsCacheValue> fieldsDic = new Dictionary<string, FieldsCacheValue>();
            private static readonly object cacheLock = new object();
            /// <summary>
            /// Gets the fields from the cache
            /// </summary>
            public static List<string> Get(string key)
            {
                // Stays null when the key is missing or expired, which callers read as a cache
                // miss.
                List<string> retVal = null;
                lock (cacheLock)
                {
                    if (fieldsDic.ContainsKey(key))
                    {
                        FieldsCacheValue fieldsCacheValue = fieldsDic[key];
                        // An entry added at time T is served only while T plus ten minutes is
                        // still later than now; after that this call drops it and reports a miss.
                        if (fieldsCacheValue.CacheTime.AddMinutes(minutesToCache) > DateTime.Now)
                            retVal = fieldsCacheValue.Fields;
                        else
                            fieldsDic.Remove(key);
                    }
                }
                return retVal;
            }

            /// <summary>
            /// Adds the fields to cache
            /// </summary>
            public static void Add(string key, List<string> fields)
            {
                lock (cacheLock)
                {
                    // Indexer assignment replaces an existing entry and resets its timestamp
                    // rather than throwing on a duplicate key.
                    fieldsDic[key] = new FieldsCacheValue() { CacheTime = DateTime.Now, Fields = fields };
                }
            }

            /// <summary>
            /// Removes cache values greater than 10 minutes
            /// </summary>
            public static void Flush()
            {

                lock (cacheLock)
                {
                    // The keys are copied first because removing entries from a Dictionary while
                    // enumerating its own Keys throws InvalidOperationException.
                    List<string> keysArr = new List<string>(fieldsDic.Keys);
                    foreach (string key in keysArr)
                    {
                        // Uses a strict less-than, so an entry exactly at its ten-minute mark
                        // survives here and is dropped by the next Get instead.
                        if (fieldsDic[key].CacheTime.AddMinutes(minutesToCache) < DateTime.Now)
                        {
                            fieldsDic.Remove(key);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Cache entry pairing a list of field names with the moment it was stored.
        /// </summary>
        private class FieldsCacheValue
        {
            public List<string> Fields { get; set; }
            public DateTime CacheTime { get; set; }
        }

        private static RulesHelper instance;
        /// <summary>
        /// Maps a system field name, as stored in Rule.Field, to the checker that evaluates the
        /// rule against an item; filled in the constructor.
        /// </summary>
        private static Dictionary<string, Func<long, Item, Rule, bool>> CheckRuleDic = null;
        /// <summary>
        /// Maps a custom field's DataType number to the checker for that kind of value; a DataType
        /// missing here makes RuleApplies return false.
        /// </summary>
        private static Dictionary<int, Func<long, FieldValue, Rule, bool>> CheckRuleCustomFieldDic = null;
        /// <summary>
        /// Maps the period name kept in Rule.Values[0] of date rules to the PeriodEnum that
        /// DateRange expands into concrete start and end dates.
        /// </summary>
        private static Dictionary<string, PeriodEnum> PeriodEnumDic = null;

        private static object syncLock = new object();

        public static RulesHelper Instance
        {
            // Lazily creates the single instance under syncLock, so two threads cannot both run
            // the constructor that resets the static dictionaries.
            get
            {
                lock (syncLock)
                {
                    if (instance == null)
                        instance = new RulesHelper();
                }
                return instance;
            }
        }

        /// <summary>
        /// Fills the three static lookup tables; until this has run, RuleApplies and the date
        /// checkers would find the dictionaries null.
        /// </summary>
        private RulesHelper()
        {
            PeriodEnumDic = new Dictionary<string, PeriodEnum>();
            // The keys must match the period names that date rules carry in Values[0]; an unknown
            // name throws KeyNotFoundException in the date checkers.
            PeriodEnumDic.Add("ThisYear", PeriodEnum.THISYEAR);
            PeriodEnumDic.Add("ThisQuarter", PeriodEnum.THISQUARTER);
            PeriodEnumDic.Add("ThisMonth", PeriodEnum.THISMONTH);
            PeriodEnumDic.Add("ThisWeek", PeriodEnum.THISWEEK);
            PeriodEnumDic.Add("LastXDays", PeriodEnum.LASTXDAYS);
            PeriodEnumDic.Add("NextXDays", PeriodEnum.NEXTXDAYS);
            PeriodEnumDic.Add("BetweenDates", PeriodEnum.BETWEENDATES);

            CheckRuleDic = new Dictionary<string, Func<long, Item, Rule, bool>>();
            // Keys must match Rule.Field exactly (case-sensitive); a field name absent from this
            // table makes RuleApplies return false without error.
            CheckRuleDic.Add("DocID", CheckRuleDocID);
            CheckRuleDic.Add("Subject", CheckRuleSubject);
            CheckRuleDic.Add("Description", CheckRuleDescription);
            CheckRuleDic.Add("FolderName", CheckRuleFolderName);
            CheckRuleDic.Add("Activities", CheckRuleActivities);
            CheckRuleDic.Add("Attachments", CheckRuleAttachments);
            // AttachCount and Attachments share one comparison, and CreatedByDelegate reuses the
            // EnteredBy checker below.
            CheckRuleDic.Add("AttachCount", CheckRuleAttachCount);
            CheckRuleDic.Add("Priority", CheckRulePriority);
            CheckRuleDic.Add("DocType", CheckRuleDocType);
            CheckRuleDic.Add("TemplateName", CheckRuleTemplateName);
            CheckRuleDic.Add("ItemStatus", CheckRuleItemStatus);
            CheckRuleDic.Add("Status", CheckRuleStatus);
            CheckRuleDic.Add("From", CheckRuleFrom);
            CheckRuleDic.Add("TO", CheckRuleTO);
            CheckRuleDic.Add("CC", CheckRuleCC);
            CheckRuleDic.Add("CreatedBy", CheckRuleCreatedBy);
            CheckRuleDic.Add("EnteredBy", CheckRuleEnteredBy);
            CheckRuleDic.Add("CreatedByDelegate", CheckRuleCreatedByDelegate);
            CheckRuleDic.Add("CreatedOn", CheckRuleCreatedOn);
            CheckRuleDic.Add("StartDate", CheckRuleStartDate);
            CheckRuleDic.Add("OriginalDueDate", CheckRuleOriginalDueDate);
            CheckRuleDic.Add("DueDate", CheckRuleDueDate);
            CheckRuleDic.Add("EndDate", CheckRuleEndDate);
            CheckRuleDic.Add("StatusDate", CheckRuleStatusDate);
            CheckRuleDic.Add("PublishedDate", CheckRulePublishedDate);
            CheckRuleDic.Add("ScheduledTo", CheckRuleScheduledTo);
            CheckRuleDic.Add("ModifiedOn", CheckRuleModifiedOn);
            CheckRuleDic.Add("ActualWorkDuration", CheckRuleActualWorkDuration);
            CheckRuleDic.Add("SubItem_Status", CheckRuleSubItem_Status);
            CheckRuleDic.Add("SubItem_None", CheckRuleSubItem_None);
            CheckRuleDic.Add("SubItem_DocType", CheckRuleSubItem_DocType);
            CheckRuleDic.Add("SubItem_TemplateName", CheckRuleSubItem_TemplateName);

            CheckRuleCustomFieldDic = new Dictionary<int, Func<long, FieldValue, Rule, bool>>();
            // Data types 1 to 7 map to bool, date, number, text, lookup, multi-lookup and user
            // checkers respectively.
            CheckRuleCustomFieldDic.Add(1, CheckRuleBool);
            CheckRuleCustomFieldDic.Add(2, CheckRuleDate);
            CheckRuleCustomFieldDic.Add(3, CheckRuleFloat);
            CheckRuleCustomFieldDic.Add(4, CheckRuleText);
            CheckRuleCustomFieldDic.Add(5, CheckRuleLookup);
            CheckRuleCustomFieldDic.Add(6, CheckRuleMultiLookup);
            CheckRuleCustomFieldDic.Add(7, CheckRuleUser);
        }

        /// <summary>
        /// Returns the affected-field names of every HideField rule for this screen that targets
        /// the user and whose condition holds, using the cache for repeat calls within ten minutes.
        /// </summary>
        public List<string> GetHiddenFields(long userID, string screen, Item data, FullTemplate template)
        {
            List<string> hiddenFields = new List<string>();
            // Expired entries for all keys are purged on each call, so the cache does not keep
            // growing with stale item and user combinations.
            RuleFieldsCache.Flush();
            // Key combines screen, DocID and user ID, e.g. screen "Edit", DocID 57 and user 9 give
            // "HideField_Edit_57_9".
            var fields = RuleFieldsCache.Get("HideField_" + screen + "_" + data.DocID + "_" + userID);
            if (fields != null)
                return fields;

            if (template != null && template.Rules != null)
            {
                // Keeps only Rule entries whose RuleID equals the HideField condition type and
                // whose When contains the requested screen.
                List<ConditionBase> rules = template.Rules.Where(r => r is Rule && ((Rule)r).RuleID == (long)ConditionTypeEnum.HideField && ((Rule)r).When.Contains(screen)).ToList();
                if (rules != null && rules.Count > 0)
                {
                    foreach (Rule rule in rules)
                    {
                        // Both the user filter and the rule condition must pass; the user filter
                        // runs first, so RuleApplies and its item loads are skipped for users the
                        // rule does not target.
                        if (CheckRuleAffectedUsers(userID, rule.AffectedUsers, data) && RuleApplies(rule, userID, data, template))
                        {
                            hiddenFields.Add(rule.AffectedField);
                        }
                    }
                }
            }
            if(hiddenFields != null)
               RuleFieldsCache.Add("HideField_" + screen + "_" + data.DocID + "_" + userID, hiddenFields);
            return hiddenFields;
        }
       
        /// <summary>
        /// Builds one e-mail alert for the rule when its condition, inverted by Not, holds and at
        /// least one recipient address is found; otherwise returns null.
        /// </summary>
        public AlertDetails GetNotificationDetails(long userID, Item data, Rule rule, FullTemplate template)
        {
            Log.ServerLog.Debug("GetNotificationDetails userID: " + userID + ", DocID: " + data.DocID + ", RuleID: " + rule.RuleID + ", TemplateID: " + template.TemplateID);
            bool bRuleApplies = RuleApplies(rule, userID, data, template);
            // Any non-empty Not value counts as negation here, not only the word "not".
            bool bNot = string.IsNullOrEmpty(rule.Not) ? false : true;

            // Equivalent to bNot XOR bRuleApplies: with Not set the alert fires when the condition
            // is false, without it when true.
            if ((bNot && !bRuleApplies) || (!bNot && bRuleApplies))
            {
                // Rule.Extra holds JSON that carries the recipient source (FieldType, FieldID) and
                // the message body (MsgContent).
                RuleExtra ruleExtra = JSONHelper.ToObject<RuleExtra>(rule.Extra);

                List<string> toEmails = new List<string>();

                // "System" means recipients come straight from the rule's affected-user tokens
                // resolved against this item.
                if (ruleExtra.FieldType == SendNotificationFieldTypeEnum.System.ToString())
                {
                    toEmails = GetPrincipalsEmailByRuleAffectedUsers(rule.AffectedUsers, data);
                }
                else
                {
                    //Custom field email
                    FieldValue fieldValue = data.FieldsValues.Where(fv => fv.FieldID == ruleExtra.FieldID).FirstOrDefault();
                    if (fieldValue != null)
                    {
                        List<long> principalIDs = new List<long>();
                        string fieldUserMulti = fieldValue.Value;
                        if (!string.IsNullOrEmpty(fieldUserMulti))
                        {
                            // The value is a "||"-separated list of "name|id" pairs, e.g.
                            // "A|12||B|34" gives IDs 12 and 34; pairs without exactly one "|" are
                            // skipped.
                            string[] fieldUsers = fieldUserMulti.Split(new string[]{ "||" }, StringSplitOptions.None);
                            foreach (string user in fieldUsers)
                            {
                                string[] str = user.Split('|');
                                if (str.Length == 2)
                                {
                                     // Convert.ToInt64 throws FormatException on a non-numeric ID,
                                     // which leaves this method without a result.
                                     principalIDs.Add(Convert.ToInt64(str[1]));
                                }
                            }
                            foreach (long fieldPrincipalID in principalIDs)
                            {
                                // Loads each item with an administrator-role principal of ID 1 so
                                // that the current user's access rights don't limit the lookup.
                                PrincipalItem pp = new PrincipalItem() { PrincipalID = 1, Role = UserRoleEnum.ADMIN.ToString() };
                                Item fieldUserItem = WebModal.Modal.GetItem(pp, 1, fieldPrincipalID, false);
                                // Affected-user tokens are resolved against the loaded item
                                // instead of the triggering item, so recipients follow that item's
                                // authors, TO and CC lists.
                                toEmails.AddRange(GetPrincipalsEmailByRuleAffectedUsers(rule.AffectedUsers, fieldUserItem));
                            }
                        }
                    }
                }
                // Removes addresses repeated across the several sources before counting and
                // joining them.
                toEmails = toEmails.Distinct().ToList();

                
                if (toEmails.Count > 0)
                {
                    string fromEmail = SettingsModal.Modal.GetServerSettings("CompanyHelpdeskEmailAddress", "");

                    PrincipalItem principal = DashboardModal.Modal.GetPrincipal(userID, false, false);
                    // Hebrew-language senders get a right-to-left body direction; the comparison
                    // ignores case, so "he-IL" also matches.
                    string mailDirectionStr = principal.Lang.ToLower() == "he-il" ? " dir='rtl'" : "";
                    // MsgContent is HTML-decoded and wrapped unchanged; unlike parent alerts, no
                    // bookmark replacement is done here.
                    string body = string.Format("<html><body{0}>{1}</body></html>", mailDirectionStr, HtmlHelper.DecodeHtml(ruleExtra.MsgContent));
                    Log.ServerLog.Debug("Exiting GetNotificationDetails toEmails: " + string.Join(",", toEmails) + ", body: " + body);
                    string subject = Server.Common.Resources.Strings.EmailNotificationSubject + " " + data.Subject;
                    // Recipients go out as a single comma-separated string.
                    return new AlertDetails(fromEmail, string.Join(",", toEmails), subject, body);
                }
            }
            Log.ServerLog.Debug("Exiting GetNotificationDetails");
            return null;
        }

        /// <summary>
        /// Builds one alert per parent item, sent to the rule's affected users as resolved against
        /// that parent, when the child-to-parent comparison passes and the rule condition holds.
        /// </summary>
        public List<AlertDetails> GetParentNotificationDetails(long userID, Item data, Rule rule, FullTemplate template)
        {
            Log.ServerLog.DebugFormat("GetParentNotificationDetails userID: {0}, DocID: {1}, RuleID: {2}, TemplateID: {3}", userID, data.DocID, rule.RuleID, template.TemplateID);
            List<AlertDetails> alerts = new List<AlertDetails>();
            string fromEmail = SettingsModal.Modal.GetServerSettings("CompanyHelpdeskEmailAddress", "");
            PrincipalItem principal = DashboardModal.Modal.GetPrincipal(userID, false, false);
            // The same RuleExtra JSON as in single alerts, but here FieldType may itself hold JSON
            // naming ChildField, ParentField and Operator.
            RuleExtra ruleExtra = JSONHelper.ToObject<RuleExtra>(rule.Extra);
            foreach (ParentItem parent in data.ParentItems)
            {
                PrincipalItem pp = new PrincipalItem() { PrincipalID = 1, Role = UserRoleEnum.ADMIN.ToString() };
                Item ParentItem = null;
                //first Check if parent item need to updated by
                if (!string.IsNullOrEmpty(ruleExtra.FieldType))
                {
                    // Re-parses FieldType as dynamic JSON; the three keys are then read by indexer
                    // and passed as strings to CompareChildToParentField.
                    dynamic fieldType = JSONHelper.ToObject<dynamic>(ruleExtra.FieldType);
                    if (fieldType != null)
                    {
                        ParentItem = WebModal.Modal.GetItem(pp, 1, parent.DocID, false);
                        // A failed comparison skips this parent only; the loop goes on with the
                        // next one.
                        if (!CompareChildToParentField(userID, fieldType["ChildField"], fieldType["ParentField"], fieldType["Operator"], data, ParentItem))
                            continue;
                    }
                }

                // Evaluated for every parent even though its inputs do not change between
                // iterations; RuleApplies itself picks the first parent when the rule has
                // ParentItem set.
                bool ruleApplies = RuleApplies(rule, userID, data, template);
                // Here negation needs Not to equal "not" ignoring case; any other non-empty value
                // is treated as no negation.
                bool bNot = string.IsNullOrEmpty(rule.Not) ? false : rule.Not.ToLower() == "not";

                if ((!bNot && ruleApplies) || (bNot && !ruleApplies))
                {
                    // The parent may already be loaded by the comparison step; otherwise it is
                    // fetched now with the administrator principal.
                    if (ParentItem == null)
                    {
                        ParentItem = WebModal.Modal.GetItem(pp, 1, parent.DocID, false);
                    }

                    List<string> toEmails = GetPrincipalsEmailByRuleAffectedUsers(rule.AffectedUsers, ParentItem);
                    toEmails = toEmails.Distinct().ToList();
                    if (toEmails.Count > 0)
                    {
                        // Bookmarks in the message are filled from both the child (data) and the
                        // parent item; an empty MsgContent yields an empty body.
                        string msg = string.IsNullOrEmpty(ruleExtra.MsgContent) ? "" : Server.Common.Helpers.ItemNumeratorHelper.Instance.ReplaceBookmarkValues(HtmlHelper.DecodeHtml(ruleExtra.MsgContent), data, ParentItem, true);
                        string mailDirectionStr = principal.Lang.ToLower() == "he-il" ? " dir='rtl'" : "";
                        string body = "<html><body" + mailDirectionStr + ">" + msg + "</body></html>";
                        Log.ServerLog.DebugFormat("Add AlertDetails toEmails: {0}, body: {1}", string.Join(",", toEmails), body);
                        string subject = Server.Common.Resources.Strings.EmailNotificationSubject + " " + data.Subject;
                        alerts.Add(new AlertDetails(fromEmail, string.Join(",", toEmails), subject, body));
                    }
                }
            }
            Log.ServerLog.DebugFormat("Exiting GetParentNotificationDetails count of {0}", alerts.Count);
            return alerts;
        }

        /// <summary>
        /// Reports whether the named field differs between the new and old item by comparing string
        /// forms; a numeric name is treated as a custom field ID.
        /// </summary>
        public bool FieldValueChange(Item data, Item oldData, string affectedField)
        {
            long fieldID;
            if(long.TryParse(affectedField, out fieldID))
            {
                 var fieldValue = data.FieldsValues.Where(fv => fv.FieldID == fieldID).Select(fv => fv.Value).FirstOrDefault();
                var oldFieldValue = oldData.FieldsValues.Where(fv => fv.FieldID == fieldID).Select(fv => fv.Value).FirstOrDefault();
                // A custom field present on one side only counts as changed, since null becomes a
                // null string and differs from any value.
                return fieldValue?.ToString() != oldFieldValue?.ToString();
            }
            if (affectedField == "Description")
            {
                var desc = data.DescriptionText;
                var oldDesc = oldData.DescriptionText;
                return desc?.ToString() != oldDesc?.ToString();
            }
            if (affectedField == "CC")
            {
                // IDs are joined in list order, so the same people in a different order count as a
                // change: [3,7] gives "3,7" and [7,3] gives "7,3".
                var cc = string.Join(",", data.CC.Select(i => i.ID));
                var oldCc = string.Join(",", oldData.CC.Select(i => i.ID));
                return cc?.ToString() != oldCc?.ToString();
            }
            if (affectedField == "TO")
            {
                var to = string.Join(",", data.TO.Select(i => i.ID));
                var oldTo = string.Join(",", oldData.TO.Select(i => i.ID));
                return to?.ToString() != oldTo?.ToString();
            }

            // Any other name is read by reflection as a public property of the item; a name with
            // no matching property makes GetProperty return null and the call throws
            // NullReferenceException.
            var valueToCheck = data.GetType().GetProperty(affectedField).GetValue(data, null);
            var oldValue = oldData.GetType().GetProperty(affectedField).GetValue(oldData, null);
            return valueToCheck?.ToString() != oldValue?.ToString();
        }

        /// <summary>
        /// Throws LogicException naming the first empty required field when a RequiredField rule
        /// targeting this user holds for the item; returns normally otherwise.
        /// </summary>
        public void ApplyRequiredFieldsRules(long userID, Item item, FullTemplate template)
        {
            Log.ServerLog.DebugFormat("ApplyRequiredFieldsRules userID: {0}, DocID: {1}, TemplateID: {2}", userID, item.DocID, template.TemplateID);
            if (template != null && template.Rules != null)
            {
                var itemID = item.DocID;
                // A negative DocID means the item hasn't been saved yet, so rules for the "Create"
                // screen apply; otherwise those for "Edit".
                string screen = itemID < 0 ? "Create" : "Edit";
                List<ConditionBase> rules = template.Rules.Where(r => r is Rule && ((Rule)r).RuleID == (long)ConditionTypeEnum.RequiredField && ((Rule)r).When.Contains(screen)).ToList();
                if (rules != null && rules.Count > 0)
                {
                    Log.ServerLog.DebugFormat("ApplyRequiredFieldsRules rules count:{0}", rules.Count);
                    foreach (Rule rule in rules)
                    {
                        bool ruleApplies = RuleApplies(rule, userID, item, template);
                        // As in single alerts, any non-empty Not value inverts the rule's
                        // condition.
                        bool bNot = string.IsNullOrEmpty(rule.Not) ? false : true;
                        if (CheckRuleAffectedUsers(userID, rule.AffectedUsers, item))
                        {
                            if ((bNot && !ruleApplies) || (!bNot && ruleApplies))
                            {
                                long fieldID;
                                if (long.TryParse(rule.AffectedField, out fieldID))
                                {
                                    // All three of value, field definition and relation must
                                    // exist; a missing one is reported as an empty field, with the
                                    // name shown blank when the definition itself is missing.
                                    FieldValue fieldVal = item.FieldsValues.Find(f => f.FieldID == fieldID);
                                    Field field = template.Fields.Find(f => f.FieldID == fieldID);
                                    FieldsRelation fieldRelation = template.FieldRelations.Find(f => f.FieldID == fieldID);
                                    if (fieldVal != null && field != null && fieldRelation != null)
                                    {
                                        //Lookup - -1 disaplys "", MultiLookup "" empty...
                                        if (fieldRelation.Usage < 3 && (string.IsNullOrEmpty(fieldVal.Value) || (field.DataType == 5 && fieldVal.Key == "-1")))
                                        {
                                            throw new LogicException(Server.Common.Resources.Strings.RuleEngine + ": " + Server.Common.Resources.Strings.Field + " \"" + field.Name + "\" " + Server.Common.Resources.Strings.IsEmpty, ServerErrorCodes.UserDefined);
                                        }
                                    }
                                    else
                                    {
                                        throw new LogicException(Server.Common.Resources.Strings.RuleEngine + ": " + Server.Common.Resources.Strings.Field + " \"" + field?.Name + "\" " + Server.Common.Resources.Strings.IsEmpty, ServerErrorCodes.UserDefined);
                                    }
                                }
                                else
                                {
                                    // Only Description and CC are checked among system fields;
                                    // other non-numeric field names pass without error.
                                    switch (rule.AffectedField.ToUpper())
                                    {
                                        case "DESCRIPTION":
                                            if (template.HasDescription)
                                            {
                                                // Markup is stripped first, so a description made
                                                // only of tags counts as empty.
                                                string desc = HtmlHelper.HtmlStripTags(item.Description, true, false);
                                                if (string.IsNullOrEmpty(desc))
                                                    throw new LogicException(Server.Common.Resources.Strings.RuleEngine + ": " + Server.Common.Resources.Strings.Description + " " + Server.Common.Resources.Strings.IsEmpty, ServerErrorCodes.UserDefined);
                                            }
                                            break;
                                        case "CC":
                                            if (item.CC == null || item.CC.Count == 0)
                                                throw new LogicException(Server.Common.Resources.Strings.RuleEngine + ": " + Server.Common.Resources.Strings.CC + " " + Server.Common.Resources.Strings.IsEmpty, ServerErrorCodes.UserDefined);
                                            break;


                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true as soon as any affected-user token matches the user; the checks run from
        /// cheapest to those needing database lookups.
        /// </summary>
        public bool CheckRuleAffectedUsers(long userID, List<string> affectedUsers, Item item)
        {
            // Direct match on the user's own numeric ID in the token list.
            if (affectedUsers.Contains(userID.ToString()))
                return true;

            //Current User
            if (affectedUsers.Contains(AffectedUsersEnum.CurrentUser.ToString()) && item.Rights != null)
            {
                // Authors are the Rights entries with the AUTHORS access right; the user matches
                // CurrentUser only by being one of them.
                List<IDNameItemWithAccessRight> currentUserItems = item.Rights.Where(x => x.AccessRight == (int)AccessRuleEnum.AUTHORS).ToList();
                if (currentUserItems.Count > 0)
                {
                    foreach (IDNameItemWithAccessRight currentUserItem in currentUserItems)
                    {
                        if (currentUserItem.ID == userID)
                            return true;
                    }
                }
            }

            //ToPrincipals
            if (affectedUsers.Contains(AffectedUsersEnum.ToPrincipals.ToString()) && item.TO != null && item.TO.Count > 0)
            {
                foreach (IDNameItemWithStatus toItem in item.TO)
                {
                    if (toItem.ID == userID)
                        return true;
                }
            }

            //CCPrincipals
            if (affectedUsers.Contains(AffectedUsersEnum.CCPrincipals.ToString()) && item.CC != null && item.CC.Count > 0)
            {
                foreach (IDNameItem ccItem in item.CC)
                {
                    if (ccItem.ID == userID)
                        return true;
                }
            }

            if (affectedUsers.Contains(AffectedUsersEnum.CurrentUserManagers.ToString()) ||
                affectedUsers.Contains(AffectedUsersEnum.ToPrincipalManagers.ToString()))
            {
                //Employees the current User is part of
                List<EmployeeItem> userEmployees = DashboardModal.Modal.GetEmployees(userID, false);

                if (affectedUsers.Contains(AffectedUsersEnum.CurrentUserManagers.ToString()) && item.Rights != null)
                {
                    List<IDNameItemWithAccessRight> currentUserItems = item.Rights.Where(x => x.AccessRight == (int)AccessRuleEnum.AUTHORS).ToList();
                    if (currentUserItems.Count > 0)
                    {
                        // ToDictionary throws ArgumentException on a duplicate key, so author IDs
                        // must be distinct here.
                        var rightUserIDs = currentUserItems.ToDictionary(x => x.ID, x => x);
                        foreach (EmployeeItem userEmployee in userEmployees)
                        {
                            // True when any employee returned for the user is an author of the
                            // item.
                            if (rightUserIDs.ContainsKey(userEmployee.ID))
                                return true;
                        }
                    }
                }

                if (affectedUsers.Contains(AffectedUsersEnum.ToPrincipalManagers.ToString()) && item.TO != null && item.TO.Count > 0)
                {
                    // Same lookup against TO recipients; a repeated TO ID would likewise throw
                    // from ToDictionary.
                    var toUserIDs = item.TO.ToDictionary(x => x.ID, x => x);
                    foreach (EmployeeItem userEmployee in userEmployees)
                    {
                        if (toUserIDs.ContainsKey(userEmployee.ID))
                            return true;
                    }
                }
            }
            
            //CustomFields
            IEnumerable<string> customFieldUsers = affectedUsers.Where(user => user.IndexOf("CF_") == 0);
            if (customFieldUsers != null && customFieldUsers.Count() > 0)
            {
                SelraNia.Common.Entities.Principal currentUser = SelraNia.Common.Entities.PrincipalCache.GetPrincipal(userID);
                //Go over all the custom fields that are tagged to be included
                foreach (string user in customFieldUsers)
                {
                    // "CF_42" gives field ID 42; a non-numeric tail leaves longID at 0 after
                    // TryParse fails.
                    string userIDStr = user.Substring("CF_".Length);
                    long longID = -1;
                    long.TryParse(userIDStr, out longID);
                    // The value is rendered with the "he-IL" culture, and names are matched
                    // against the user's PrincipalName.
                    string fieldVal = item.GetCustomFieldValue(longID, userID, false, null, "he-IL");
                    // Names are separated by comma plus space, e.g. "A, B" gives ["A","B"];
                    // matching is exact and case-sensitive.
                    List<string> responsibles = fieldVal.Split(new string[] { ", " }, StringSplitOptions.None).ToList();
                    if (responsibles.Contains(currentUser.PrincipalName))
                        return true;
                }
            }

            //Now check if I am part of a group that might be contained in the Affected users...
            List<Members> userGroups = DashboardModal.Modal.GetGroupMembers(userID, false);
            foreach (Members principalMember in userGroups)
            {
                if (affectedUsers.Contains(principalMember.ID.ToString()))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Evaluates the rule's condition for the user against the item, or its first parent when
        /// the rule asks for it; any exception is logged and yields false.
        /// </summary>
        public bool RuleApplies(Rule rule, long userID, Item data, FullTemplate template)
        {
            bool applies = false;

            try
            {
                Log.GetLog().Debug("Entering RuleApplies parameters are: userID: " + userID + " DocID: " + data.DocID + " TemplateID: " + template.TemplateID);
                Item relevantItem = data;

                // Parent rules look only at ParentItems[0]; an item with no parents never matches
                // such a rule.
                if (rule.ParentItem)
                {
                    long parentID = -1;
                    if (data.ParentItems != null && data.ParentItems.Count > 0)
                    {
                        parentID = data.ParentItems[0].DocID;
                    }
                    if (parentID == -1)
                    {
                        Log.GetLog().Debug("Item has no parent item");
                        return false;
                    }

                    Log.GetLog().Debug(string.Format("Rule.ParentItem Is true, parentID: {0}", parentID));
                    // The parent is loaded with the current user's ID, so a parent the user cannot
                    // fetch makes the rule fail.
                    Item relevantItemTemplate = WebModal.Modal.GetItem(userID, parentID, true);
                    if (relevantItemTemplate != null)
                    {
                        relevantItem = relevantItemTemplate;
                        // Custom field IDs must be resolved against the parent's own template,
                        // loaded with the administrator principal when it differs.
                        if (template.TemplateID != relevantItem.Template.ID)
                        {
                            PrincipalItem pp = new PrincipalItem() { PrincipalID = 1, Role = UserRoleEnum.ADMIN.ToString() };
                            template = TemplateModal.Modal.GetTemplate(pp, 1, relevantItem.Template.ID, false);
                        }
                    }
                    else
                    {
                        Log.GetLog().Debug(string.Format("Failed to get parent item parentID = {0} userID = {1}", parentID, userID));
                        return false;
                    }
                }

                long fieldID;
                // A numeric Field is a custom field ID; anything else is looked up by name among
                // the system field checkers.
                if (long.TryParse(rule.Field, out fieldID))
                {
                    Log.GetLog().Debug(string.Format("CustomFieldID : {0} ", fieldID));
                    Field field = template.Fields.Find(f => f.FieldID == fieldID);
                    if (field != null && CheckRuleCustomFieldDic.ContainsKey(field.DataType))
                    {
                        // Takes the first value that is shared (PrincipalID 0) or belongs to this
                        // user; a missing value reaches the checker as null, and each checker
                        // treats null as empty.
                        FieldValue fieldValue = relevantItem.FieldsValues.Find(fv => (fv.PrincipalID == 0 || fv.PrincipalID == userID) && fv.FieldID == fieldID);
                        applies = CheckRuleCustomFieldDic[field.DataType].Invoke(userID, fieldValue, rule);
                    }
                }
                else
                {
                    Log.GetLog().Debug(string.Format("SystemField : {0} ", rule.Field));
                    // Unknown system field names leave applies false instead of throwing.
                    if (CheckRuleDic.ContainsKey(rule.Field))
                    {
                        applies = CheckRuleDic[rule.Field].Invoke(userID, relevantItem, rule);
                    }
                }
            }
            catch(Exception e)
            {
                // Covers failures such as an unknown period name or a missing Values[0]; the rule
                // then simply doesn't apply.
                Log.GetLog().Error("Error checking rule for " + rule.AffectedField, e);
                applies = false;
            }


            Log.GetLog().Debug(string.Format("Exiting RuleApplies result: {0} ", applies));
            return applies;
        }

        #region Private Methods
        //get Notification mail send addresses
        private List<string> GetPrincipalsEmailByRuleAffectedUsers(List<string> affectedUsers, Item item)
        {
            List<long> principalsID = new List<long>();
            long temp;

            // Plain numeric tokens are taken as principal IDs directly; all other tokens are read
            // as the keywords below.
            foreach (string str in affectedUsers)
            {
                if (long.TryParse(str, out temp))
                    principalsID.Add(temp);
            }

            if (affectedUsers.Contains(AffectedUsersEnum.CurrentUser.ToString()) && item.Rights != null)
            {
                IEnumerable<IDNameItemWithAccessRight> currentPrincipals = item.Rights.Where(x => x.AccessRight == (int)AccessRuleEnum.AUTHORS);
                principalsID.AddRange(currentPrincipals.Select(x => x.ID));
            }

            if (affectedUsers.Contains(AffectedUsersEnum.ToPrincipals.ToString()) && item.TO != null)
            {
                principalsID.AddRange(item.TO.Select(x => x.ID));
            }

            if (affectedUsers.Contains(AffectedUsersEnum.CCPrincipals.ToString()) && item.CC != null)
            {
                principalsID.AddRange(item.CC.Select(x => x.ID));
            }

            if (affectedUsers.Contains(AffectedUsersEnum.CurrentUserManagers.ToString()) && item.Rights != null)
            {
                IEnumerable<IDNameItemWithAccessRight> currentPrincipals = item.Rights.Where(x => x.AccessRight == (int)AccessRuleEnum.AUTHORS);

                // Every author contributes all of its managers, as returned by the users logic.
                foreach (IDNameItemWithAccessRight currentPrincipal in currentPrincipals)
                {
                    principalsID.AddRange(AdminConsole.AdminModal.UsersLogic.GetManagers(currentPrincipal.ID));
                }
            }

            // Despite the token name, managers of both TO and CC recipients are added.
            if (affectedUsers.Contains(AffectedUsersEnum.ToPrincipalManagers.ToString()))
            {
                List<long> toUsersChecks = new List<long>();
                if (item.TO != null)
                    toUsersChecks.AddRange(item.TO.Select(x => x.ID));
                if (item.CC != null)
                    toUsersChecks.AddRange(item.CC.Select(x => x.ID));

                foreach (long userID in toUsersChecks)
                {
                    principalsID.AddRange(AdminConsole.AdminModal.UsersLogic.GetManagers(userID));
                }
            }

            //Now try check for any custom fields
            IEnumerable<string> customFieldUsers = affectedUsers.Where(user => user.IndexOf("CF_") == 0);
            if (customFieldUsers != null && customFieldUsers.Count() > 0)
            {
                //Go over all the custom fields that are tagged to be included
                foreach (string user in customFieldUsers)
                {
                    string userIDStr = user.Substring("CF_".Length);
                    long longID = -1;
                    long.TryParse(userIDStr, out longID);
                    // Unlike the matching branch in CheckRuleAffectedUsers, principal 0 is passed
                    // here, and the names are mapped back to IDs before e-mails are looked up.
                    string fieldVal = item.GetCustomFieldValue(longID, 0, false, null, "he-IL");
                    List<string> responsibles = fieldVal.Split(new string[] { ", " }, StringSplitOptions.None).ToList();
                    principalsID.AddRange(Server.AdminConsole.AdminModal.UsersLogic.UsersIdsByStrNames(string.Join(",", responsibles.ToArray())));
                }
            }

            // De-duplicates before the e-mail lookup so that a person reached several ways is
            // queried once.
            principalsID = principalsID.Distinct().ToList();
            List<string> emails = SelraNia.Server.AdminConsole.AdminModal.UsersLogic.GetEmailsByPrincipalsID(principalsID);
            return emails;
        }

        /// <summary>
        /// Compares one child field with one parent field numerically when both parse as float,
        /// otherwise as trimmed strings; only "=" and "&lt;&gt;" are supported.
        /// </summary>
        private bool CompareChildToParentField(long userID, string childField, string ParentField, string Operator, Item childItem, Item parentItem)
        {
            bool retVal = false;

            string childFieldValue = GetFieldsValue(userID, childField, childItem);
            string parentFieldValue = GetFieldsValue(userID, ParentField, parentItem);

            float iChild = 0, iParent = 0;
            bool floatComparison = false;
            // Both sides must parse: "5" and "5.0" compare equal as numbers, while "5" and "five"
            // fall back to a string comparison and differ.
            if (float.TryParse(childFieldValue, out iChild) && float.TryParse(parentFieldValue, out iParent))
            {
                floatComparison = true;
            }

            switch (Operator)
            {
                case "=":
                    if (floatComparison)
                        retVal = iChild.CompareTo(iParent) == 0;
                    else
                        retVal = childFieldValue.ToString().Trim() == parentFieldValue.ToString().Trim();
                    break;
                case "<>":
                    if (floatComparison)
                        retVal = iChild.CompareTo(iParent) != 0;
                    else
                        retVal = childFieldValue.ToString().Trim() != parentFieldValue.ToString().Trim();
                    break;
            }

            return retVal;
        }

        /// <summary>
        /// Reads a field as text for child-to-parent comparison; unknown or unsupported fields and
        /// missing values give an empty string, never null.
        /// </summary>
        private static string GetFieldsValue(long userID, string field, Item item)
        {
            long fieldID;
            string fieldValue = "";
            if (long.TryParse(field, out fieldID))
            {
                Log.GetLog().Debug(string.Format("ChildField CustomFieldID : {0} ", field));
                FieldValue fieldValueObj = item.FieldsValues.Find(fv => (fv.PrincipalID == 0 || fv.PrincipalID == userID) && fv.FieldID == fieldID);
                if (fieldValueObj != null)
                {
                    fieldValue = fieldValueObj.Value;
                }
            }
            else
            {
                Log.GetLog().Debug(string.Format("SystemField : {0} ", field));
                switch (field)
                {
                    // Date and duration fields are deliberately left empty, so comparing them
                    // always compares "" with "".
                    case "StartDate":
                    case "DueDate":
                    case "Duration":
                        break;
                    case "DocID":
                        fieldValue = item.DocID.ToString();
                        break;
                    case "Subject":
                        fieldValue = item.Subject;
                        break;
                    case "Description":
                        fieldValue = item.DescriptionText;
                        break;
                    case "TO":
                        // TO compares by display names joined with commas, not by IDs.
                        fieldValue = string.Join(",", item.TO.ConvertAll<string>(i => i.Name).ToArray());
                        break;
                    case "CC":
                        if (item.CC != null && item.CC.Count > 0)
                            fieldValue = string.Join(",", item.CC.ConvertAll<string>(i => i.Name).ToArray());
                        break;
                    default:
                        break;
                }
            }
            if (!string.IsNullOrEmpty(fieldValue))
                return fieldValue;
            return "";
        }

        /// <summary>
        /// Case-insensitive text checks against Values[0]; an unknown operator yields false.
        /// </summary>
        private bool CheckSystemFieldText(string value, Rule rule)
        {
            bool applies = false;
            switch (rule.Operator)
            {
                case "=":
                    if (value != null)
                        applies = value.ToLower() == rule.Values[0].ToLower();
                    break;
                case "Contains":
                    if (value != null)
                        applies = value.ToLower().Contains(rule.Values[0].ToLower());
                    break;
                case "IsEmpty":
                    // A null value counts as empty; IsNotEmpty mirrors this by returning false for
                    // null.
                    if (value != null)
                        applies = value == "";
                    else
                        applies = true;
                    break;
                case "IsNotEmpty":
                    if (value != null)
                        applies = value != "";
                    else
                        applies = false;
                    break;
            }
            
            return applies;
        }

        /// <summary>
        /// Membership check of a numeric system value among the rule's values, compared as strings.
        /// </summary>
        private bool CheckSystemFieldLookup(long value, Rule rule)
        {
            bool applies = false;
            switch (rule.Operator)
            {
                case "IN":
                    applies = rule.Values.Contains(value.ToString());
                    break;
                case "IsEmpty":
                    applies = string.IsNullOrEmpty(value.ToString());
                    break;
                case "IsNotEmpty":
                    applies = !string.IsNullOrEmpty(value.ToString());
                    break;
            }
            return applies;
        }

        /// <summary>
        /// Checks a list of user IDs (as strings) against the rule; every caller in this class
        /// passes a non-null list, empty when the item has no such users.
        /// </summary>
        private bool CheckSystemFieldUser(long userID, List<string> users, Rule rule)
        {
            bool applies = false;

            Log.GetLog().Debug("Entering CheckSystemFieldUser parameters are: usersArr: " + string.Join(",", users.ToArray()));

            switch (rule.Operator)
            {
                case "IN":
                    List<string> ruleUserIds = new List<string>();
                    for (int i = 0; i < rule.Values.Count; i++)
                    {
                        // Rule values look like "id|name"; only the part before the first "|" is
                        // compared, e.g. "15|Name" yields "15".
                        ruleUserIds.Add(rule.Values[i].Split(new string[]{"|"}, StringSplitOptions.RemoveEmptyEntries)[0]);
                    }
                    if (users != null)
                    {
                        for (int i = 0; i < users.Count; i++)
                        {
                            if (ruleUserIds.Contains(users[i]))
                                {
                                    applies = true;
                                    break;
                                }
                        }
                    }
                    break;
                case "CurrentUser":
                    // True when the current user's ID is in the list.
                    for (int i = 0; i < users.Count; i++)
                    {
                        if (users[i] == userID.ToString())
                        {
                            applies = true;
                            break;
                        }
                    }
                    break;
                case "IsEmpty":
                    applies = users == null ? true : users.Count == 0;
                    break;
                case "IsNotEmpty":
                    applies = users == null ? false : users.Count > 0;
                    break;
            }



            return applies;
        }

        /// <summary>
        /// True when the date lies within the rule's period, both ends included; a null date never
        /// matches.
        /// </summary>
        private bool CheckSystemFieldDate(DateTime? date, Rule rule)
        {
            bool applies = false;

            // Values[0] names the period; rule.StartDate, rule.EndDate and Days (0 when unset)
            // only matter for periods that use them, such as BetweenDates or LastXDays.
            DateRange range = new DateRange(PeriodEnumDic[rule.Values[0]], rule.StartDate, rule.EndDate, rule.Days.HasValue ? rule.Days.Value : 0, "");
            // Turns the period into concrete dates at call time, so relative periods like ThisWeek
            // move with the current date.
            range.RecalcDates();
            if (date.HasValue && range.StartDate <= date && date <= range.EndDate)
            {
                applies = true;
            }

            return applies;
        }

        /// <summary>
        /// "=" compares the DocID string with Values[0]; "IN" reads Values[0] as one
        /// comma-separated list, e.g. "12,15" matches DocID 15.
        /// </summary>
        private bool CheckRuleDocID(long userID, Item data, Rule rule)
        {
            bool applies = false;
            switch (rule.Operator)
            {
                case "=":
                    applies = data.DocID.ToString() == rule.Values[0];
                    break;
                case "IN":
                    List<string> docIDs = rule.Values[0].Split(new string[] {","}, StringSplitOptions.RemoveEmptyEntries).ToList();
                    applies = docIDs.Contains(data.DocID.ToString());
                    break;
            }
            return applies;
        }

        private bool CheckRuleSubject(long userID, Item data, Rule rule)
        {
            return CheckSystemFieldText(data.Subject, rule);
        }

        private bool CheckRuleDescription(long userID, Item data, Rule rule)
        {
            return CheckSystemFieldText(data.DescriptionText, rule);
        }

        /// <summary>
        /// "IN" compares the folder ID against all rule values; the empty checks treat folder ID
        /// 100 as the empty state.
        /// </summary>
        private bool CheckRuleFolderName(long userID, Item data, Rule rule)
        {
            bool applies = false;
            switch (rule.Operator)
            {
                case "IN":
                    applies = rule.Values.Contains(data.Folder.ID.ToString());
                    break;
                case "IsEmpty":
                    applies = data.Folder.ID == 100;
                    break;
                case "IsNotEmpty":
                    applies = data.Folder.ID != 100;

                    break;
            }
            return applies;
        }

        /// <summary>
        /// Text checks over activity rich descriptions; a single matching activity is enough, and
        /// null or empty activity lists count as empty.
        /// </summary>
        private bool CheckRuleActivities(long userID, Item data, Rule rule)
        {
            bool applies = false;
            switch (rule.Operator)
            {
                case "=":
                    if (data.Activities != null)
                    {
                        for (int i = 0; i < data.Activities.Count; i++)
                        {
                            Activity activity = data.Activities[i];
                            if (activity.RichDescription.ToLower() == rule.Values[0].ToLower())
                            {
                                applies = true;
                                break;
                            }
                        }
                    }
                    break;
                case "Contains":
                    if (data.Activities != null)
                    {
                        for (int i = 0; i < data.Activities.Count; i++)
                        {
                            Activity activity = data.Activities[i];
                            if (activity.RichDescription.ToLower().Contains(rule.Values[0].ToLower()))
                            {
                                applies = true;
                                break;
                            }
                        }
                    }
                    break;
                case "IsEmpty":
                    if (data.Activities == null)
                        applies = true;
                    else if (data.Activities.Count == 0)
                        applies = true;
                    break;
                case "IsNotEmpty":
                    if (data.Activities != null && data.Activities.Count > 0)
                        applies = true;
                    break;
            }
            return applies;
        }

        /// <summary>
        /// Builds an expression from the attachment count, the operator and Values[0] and evaluates
        /// it with DataTable.Compute, e.g. count 3, "&gt;" and "2" give "3&gt;2", which is true.
        /// </summary>
        private bool CheckRuleAttachments(long userID, Item data, Rule rule)
        {
            bool applies = false;
            try
            {
                int attachmentsCount = data.Attachments != null ? data.Attachments.Count : 0;

                System.Data.DataTable dt = new System.Data.DataTable() ;
                // A non-boolean result or a malformed expression throws, which the catch below
                // turns into false.
                applies = (bool) dt.Compute(attachmentsCount + rule.Operator + rule.Values[0], null);
            }
            catch (Exception e)
            {
                applies = false;
                Log.GetLog().Error("Error calculating Attachments formula", e);
            }
            return applies;
        }

        private bool CheckRuleAttachCount(long userID, Item data, Rule rule)
        {
            return CheckRuleAttachments(userID, data, rule);
        }

        private bool CheckRulePriority(long userID, Item data, Rule rule)
        {
            return CheckSystemFieldLookup(data.Priority, rule);
        }

        private bool CheckRuleDocType(long userID, Item data, Rule rule)
        {
            return CheckSystemFieldLookup(data.DocType, rule);
        }

        private bool CheckRuleTemplateName(long userID, Item data, Rule rule)
        {
            return CheckSystemFieldLookup(data.Template.ID, rule);
        }

        private bool CheckRuleItemStatus(long userID, Item data, Rule rule)
        {
            return CheckSystemFieldLookup(data.Status, rule);
        }

        private bool CheckRuleStatus(long userID, Item data, Rule rule)
        {
            return CheckSystemFieldLookup(data.Status, rule);
        }

        private bool CheckRuleFrom(long userID, Item data, Rule rule)
        {
            List<string> responsible = new List<string>();
            if (data.Rights != null)
            {
                responsible = data.Rights.Where(x => x.AccessRight == (int)AccessRuleEnum.AUTHORS).Select(x => x.ID.ToString()).ToList();
            }
            return CheckSystemFieldUser(userID, responsible, rule);
        }

        private bool CheckRuleTO(long userID, Item data, Rule rule)
        {
            List<string> responsible = new List<string>();
            if (data.TO != null)
            {
                responsible = data.TO.Select(x => x.ID.ToString()).ToList();
            }
            return CheckSystemFieldUser(userID, responsible, rule);
        }

        private bool CheckRuleCC(long userID, Item data, Rule rule)
        {
            List<string> responsible = new List<string>();
            if (data.CC != null)
            {
                responsible = data.CC.Select(x => x.ID.ToString()).ToList();
            }
            return CheckSystemFieldUser(userID, responsible, rule);
        }

        private bool CheckRuleCreatedBy(long userID, Item data, Rule rule)
        {
            List<string> responsible = new List<string>();
            if (data.CreatedBy != null)
            {
                responsible.Add(data.CreatedBy.ID.ToString());
            }
            return CheckSystemFieldUser(userID, responsible, rule);
        }

        private bool CheckRuleEnteredBy(long userID, Item data, Rule rule)
        {
            List<string> responsible = new List<string>();
            if (data.CreatedByDelegate != null)
            {
                responsible.Add(data.CreatedByDelegate.ID.ToString());
            }
            return CheckSystemFieldUser(userID, responsible, rule);
        }

        private bool CheckRuleCreatedByDelegate(long userID, Item data, Rule rule)
        {
            return CheckRuleEnteredBy(userID, data, rule);
        }

        private bool CheckRuleCreatedOn(long userID, Item data, Rule rule)
        {
            return CheckSystemFieldDate(data.CreatedOn, rule);
        }

        private bool CheckRuleStartDate(long userID, Item data, Rule rule)
        {
            return CheckSystemFieldDate(data.StartDate, rule);
        }

        private bool CheckRuleOriginalDueDate(long userID, Item data, Rule rule)
        {
            return CheckSystemFieldDate(data.OriginalDueDate, rule);
        }

        private bool CheckRuleDueDate(long userID, Item data, Rule rule)
        {
            return CheckSystemFieldDate(data.DueDate, rule);
        }

        private bool CheckRuleEndDate(long userID, Item data, Rule rule)
        {
            return CheckSystemFieldDate(data.EndDate, rule);
        }

        private bool CheckRuleStatusDate(long userID, Item data, Rule rule)
        {
            return CheckSystemFieldDate(data.StatusDate, rule);
        }

        private bool CheckRulePublishedDate(long userID, Item data, Rule rule)
        {
            return CheckSystemFieldDate(data.PublishedDate, rule);
        }

        private bool CheckRuleScheduledTo(long userID, Item data, Rule rule)
        {
            return CheckSystemFieldDate(data.ScheduledTo, rule);
        }

        private bool CheckRuleModifiedOn(long userID, Item data, Rule rule)
        {
            return CheckSystemFieldDate(data.ModifiedOn, rule);
        }

        /// <summary>
        /// Empty checks test the duration for null; every other operator is evaluated as a
        /// DataTable expression, as for attachments.
        /// </summary>
        private bool CheckRuleActualWorkDuration(long userID, Item data, Rule rule)
        {
            bool applies = false;
            switch (rule.Operator)
            {
                case "IsEmpty":
                    applies = data.ActualWorkDuration == null;
                    break;
                case "IsNotEmpty":
                    applies = data.ActualWorkDuration != null;
                    break;
                default:
                    if (data.ActualWorkDuration != null)
                    {
                        try
                        {
                            System.Data.DataTable dt = new System.Data.DataTable();
                            // The duration is concatenated in its default string form, so the
                            // expression only parses when that form is a literal Compute accepts.
                            applies = (bool)dt.Compute(data.ActualWorkDuration + rule.Operator + rule.Values[0], null);
                        }
                        catch (Exception e)
                        {
                            Log.GetLog().Error("Error computing Actual work duration formula", e);
                            applies = false;
                        }
                    }
                        break;
            }

            return applies;
        }

        /// <summary>
        /// True when any sub-item's status is among the rule's values; null or empty sub-item lists
        /// never match.
        /// </summary>
        private bool CheckRuleSubItem_Status(long userID, Item data, Rule rule)
        {
            bool applies = false;
            if (data.SubItems != null)
            {
                for (int i = 0; i < data.SubItems.Count; i++)
                {
                    if (rule.Values.Contains(data.SubItems[i].Status.ToString()))
                    {
                        applies = true;
                        break;
                    }
                }
            }
            return applies;
        }

        /// <summary>
        /// True only when the item has no sub-items; the rule's operator and values are not read.
        /// </summary>
        private bool CheckRuleSubItem_None(long userID, Item data, Rule rule)
        {
            bool applies = false;
            if (data.SubItems == null)
            {
                applies = true;
            }
            else if(data.SubItems.Count == 0)
            {
                applies = true;
            }

            return applies;
        }

        private bool CheckRuleSubItem_DocType(long userID, Item data, Rule rule)
        {
            bool applies = false;
            if (data.SubItems != null)
            {
                for (int i = 0; i < data.SubItems.Count; i++)
                {
                    if (rule.Values.Contains(data.SubItems[i].DocType.ToString()))
                    {
                        applies = true;
                        break;
                    }
                }
            }
            return applies;
        }

        private bool CheckRuleSubItem_TemplateName(long userID, Item data, Rule rule)
        {
            bool applies = false;
            if (data.SubItems != null)
            {
                for (int i = 0; i < data.SubItems.Count; i++)
                {
                    if (rule.Values.Contains(data.SubItems[i].Template.ID.ToString()))
                    {
                        applies = true;
                        break;
                    }
                }
            }
            return applies;
        }

        /// <summary>
        /// Exact, case-sensitive string equality between the stored value and Values[0]; a missing
        /// value is false.
        /// </summary>
        private bool CheckRuleBool(long userID, FieldValue field, Rule rule)
        {
            bool applies = false;
            if (field != null)
            {
                applies = field.Value == rule.Values[0];
            }
            return applies;
        }

        /// <summary>
        /// The stored value must match JSONHelper.JSONDate exactly; an unparsable value is treated
        /// as outside the range.
        /// </summary>
        private bool CheckRuleDate(long userID, FieldValue field, Rule rule)
        {
            bool applies = false;
            DateRange range = new DateRange(PeriodEnumDic[rule.Values[0]], rule.StartDate, rule.EndDate, rule.Days.HasValue ? rule.Days.Value : 0, "");
            range.RecalcDates();
            DateTime fieldDate;
            if (field != null && DateTime.TryParseExact(field.Value, JSONHelper.JSONDate, null, System.Globalization.DateTimeStyles.None, out fieldDate) && range.StartDate <= fieldDate && fieldDate <= range.EndDate)
            {
                applies = true;
            }

            return applies;
        }

        /// <summary>
        /// Number checks via DataTable.Compute on "&lt;value&gt;&lt;operator&gt;&lt;Values[0]&gt;";
        /// parse or evaluation failures are logged and return false.
        /// </summary>
        private bool CheckRuleFloat(long userID, FieldValue field, Rule rule)
        {
            bool applies = false;
            if (field != null)
            {
                string op = rule.Operator;
                try
                {
                    // The stored value is parsed with the invariant culture, so "2.5" reads as two
                    // and a half whatever the server culture is.
                    double fieldNumber = double.Parse(field.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
                    // The "R" round-trip format with the invariant culture writes the number back
                    // with a "." decimal separator that the expression parser accepts, e.g. "2.5"
                    // with ">=" and "2" gives "2.5>=2".
                    string fieldLiteral = fieldNumber.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
                    System.Data.DataTable dt = new System.Data.DataTable();
                    applies = (bool)dt.Compute(fieldLiteral + op + rule.Values[0], null);

                }
                catch (Exception e)
                {
                    Log.GetLog().Error("Error calculating formula for field " + field.FieldID, e);
                    applies = false;
                }
            }
            return applies;
        }

        /// <summary>
        /// Case-insensitive text checks on a custom field; a missing field or value is empty and
        /// never equal to or containing anything.
        /// </summary>
        private bool CheckRuleText(long userID, FieldValue field, Rule rule)
        {
            bool applies = false;
            switch (rule.Operator)
            {
                case "=":
                    if (field != null && field.Value != null)
                        applies = field.Value.ToLower() == rule.Values[0].ToLower();
                    break;
                case "Contains":
                    if (field != null && field.Value != null)
                        applies = field.Value.ToLower().Contains(rule.Values[0].ToLower());
                    break;
                case "IsEmpty":
                    if (field == null)
                        applies = true;
                    else if (string.IsNullOrEmpty(field.Value))
                        applies = true;
                    break;
                case "IsNotEmpty":
                    if (field != null)
                        applies = !string.IsNullOrEmpty(field.Value);
                    break;
            }
            return applies;
        }

        /// <summary>
        /// Lookup checks compare the stored key, not the display value; unknown operators yield
        /// false.
        /// </summary>
        private bool CheckRuleLookup(long userID, FieldValue field, Rule rule)
        {
            bool applies = false;
            switch (rule.Operator)
            {
                case "IN":
                    if (field != null)
                        applies = rule.Values.Contains(field.Key);
                    break;
                case "IsEmpty":
                    if (field == null)
                        applies = true;
                    else
                    {
                        long longKey;
                        // A numeric key of 0 or below, such as "-1", counts as empty; a
                        // non-numeric key counts as not empty for IsEmpty.
                        if (long.TryParse(field.Key, out longKey) && longKey <= 0)
                            applies = true;
                    }
                    break;
                case "IsNotEmpty":
                    long longKey2;
                    // IsNotEmpty needs a numeric key above zero, so a non-numeric key is neither
                    // empty nor not empty.
                    if (field != null && !string.IsNullOrEmpty(field.Key) && long.TryParse(field.Key, out longKey2) && longKey2 > 0)
                        applies = true;
                    break;
            }         
            return applies;
        }
        
        private bool CheckRuleMultiLookup(long userID, FieldValue field, Rule rule)
        {
            bool applies = false;
            switch (rule.Operator)
            {
                case "IN":
                    if (field != null && !string.IsNullOrEmpty(field.Key))
                    {
                        // Keys are comma-separated, e.g. "4,9" matches a rule whose values include
                        // "9".
                        string[] multiLookup = field.Key.Split(new string[] {","}, StringSplitOptions.RemoveEmptyEntries);
                        for (int i=0; i< multiLookup.Length;i++)
                        {
                            if (rule.Values.Contains(multiLookup[i]))
                            {
                                applies = true;
                                break;
                            }
                        }
                    }
                    break;
                case "IsEmpty":
                    if (field == null)
                        applies = true;
                    else if (string.IsNullOrEmpty(field.Key))
                        applies = true;
                    break;
                case "IsNotEmpty":
                    if (field != null)
                        applies = !string.IsNullOrEmpty(field.Key);
                    break;
            }
            return applies;
        }

        /// <summary>
        /// User custom field checks; the stored key holds comma-separated user IDs, or e-mail
        /// addresses converted to IDs first.
        /// </summary>
        private bool CheckRuleUser(long userID, FieldValue field, Rule rule)
        {
            bool applies = false;

            string[] users = null;
            long longID;
            if (field != null && field.Key != null)
            {
                users = field.Key.Split(new string[] {","}, StringSplitOptions.RemoveEmptyEntries);
                // Only the first entry is tested: if it isn't numeric, the whole list is treated
                // as e-mail addresses.
                if (users.Length > 0 && !long.TryParse(users[0], out longID))
                {
                    //users is a list of user emails...convert it to a list of user IDs...
                    users = AdminConsole.AdminModal.UsersLogic.UsersIdsByStrEmails(string.Join(",",users)).ConvertAll<string>(x => x.ToString()).ToArray();
                }
            }

            switch (rule.Operator)
            {
                case "IN":
                    if (field != null && field.Key != null)
                    {
                        // Rule values take the "id|name" form, reduced to the ID part as in
                        // CheckSystemFieldUser.
                        List<string> ruleUsersIDs = rule.Values.ConvertAll(x => x.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries)[0]);
                        if (field.Key != null)
                        {
                            for(int i = 0; i < users.Length; i++)
                            {
                                if (ruleUsersIDs.Contains(users[i]))
                                {
                                    applies = true;
                                    break;
                                }
                            }
                        }
                    }
                    break;
                case "CurrentUser":
                    // True when the current user's ID appears among the field's users.
                    if (field != null && field.Key != null)
                    {
                        for (int i = 0; i < users.Length; i++)
                        {
                            if (users[i] == userID.ToString())
                            {
                                applies = true;
                                break;
                            }
                        }
                    }
                    break;
                // Emptiness is judged on the raw key, before any e-mail conversion.
                case "IsEmpty":
                    if (field == null)
                        applies = true;
                    else if (string.IsNullOrEmpty(field.Key))
                        applies = true;
                    break;
                case "IsNotEmpty":
                    if (field != null)
                        applies = !string.IsNullOrEmpty(field.Key);
                    break;
            }
            return applies;
        }
        #endregion

    }
}
