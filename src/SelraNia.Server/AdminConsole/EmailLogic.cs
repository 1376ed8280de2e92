/*
 * Queues system email alerts and sends notifications when a principal's delegates change. The
 * alert's sender, recipient, subject and body are serialized into a distribution event, and the
 * event is serialized again and stored as a row in the distribution queue table, so sending here
 * means inserting a queue row rather than delivering mail. The delegation methods compare the
 * stored delegates with the edited ones, notify each added or removed delegate through that same
 * alert path, and log feature usage for the changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelraNia.Common.Logging;
using SelraNia.Server.Data;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.Logic;
using SelraNia.Shared.Web.Common.Entities.Admin;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Entities;
using ESRCurrent = SelraNia.Server.Data.Dashboard.DashboardModal;
using SelraNia.Common.Helpers;
using NPoco;
using System.Globalization;
using SelraNia.Common.Types;
using static SelraNia.Server.Data.DitributionCommands;
using System.IO;
using Microsoft.CSharp.RuntimeBinder;
using System.Runtime.CompilerServices;
using ICSharpCode.SharpZipLib.Zip;
using System.Xml.Schema;

namespace SelraNia.Server.AdminConsole
{
    public class EmailLogic : BaseModal
    {
        /// <summary>
        /// Wraps the four strings into alert details and queues them the same way; returns true
        /// once the queue row is inserted.
        /// </summary>
        public bool SendSystemAlert(string from, string to, string subject, string body)
        {
            return this.SendSystemAlert(new AlertDetails(from, to, subject, body));
        }

        public bool SendSystemAlert(AlertDetails details)
        {
            // Stays true unless serializing, opening the database or inserting throws; the
            // exception is logged and the method returns false instead of rethrowing.
            bool res = true;
            try
            {
                DistributionEventArgs args = CreateEmailEventArgs(details);

                byte[] data;
                using (MemoryStream ms = new MemoryStream())
                {
                    // The event already holds the serialized alert details, so the row's Data
                    // column carries two layers: the details inside ExtendedProperties, inside the
                    // encoded event.
                    ArgsFormatter.Serialze<DistributionEventArgs>(args, ms);
                    data = ms.ToArray();
                    ms.Close();
                }

                ABDistributionQueue item = new ABDistributionQueue();
                item.UpdateTime = DateTime.Now;
                item.Data = ArgsFormatter.BytesToString(data);

                var db = GetDB(false);

                db.Insert(item);
            }
            catch (Exception e)
            {
                Log.GetLog().Error("Failed to enqueue system alert.", e);
                res = false;
            }

            return res;
        }

        /// <summary>
        /// Serializes the details into ExtendedProperties and marks the event as a direct create of
        /// a system entity with entity ID 0 and an empty PrincipalsToSend array.
        /// </summary>
        public static DistributionEventArgs CreateEmailEventArgs(AlertDetails details)
        {
            byte[] data;
            using (MemoryStream ms = new MemoryStream())
            {
                ArgsFormatter.Serialze<AlertDetails>(details, ms);
                data = ms.ToArray();
                ms.Close();
            }

            DistributionEventArgs args = new DistributionEventArgs();
            PrincipalItem UserPrincipal = PrincipalInfo.GetPrincipal(false, false);
            // -1 is recorded when no current principal is found; otherwise the current principal's
            // ID goes into the event.
            long pid = -1;

            if (UserPrincipal != null)
            {
                pid = UserPrincipal.PrincipalID;
            }

            args.PrincipalID = pid; 
            args.EntityID = 0;
            args.EventType = DistributionEventTypeEnum.Create;
            args.EntityType = DistributionEntityTypeEnum.system;
            args.Mode = DistributionModeEnum.Direct;
            args.PrincipalsToSend = new long[] { };
            args.ExtendedProperties = ArgsFormatter.BytesToString(data);

            return args;
        }


        #region DelegationOfAuthority
        /// <summary>
        /// Reads the stored delegates once, before any notification, and compares them with the
        /// edited MyDelegates list and, when saveDelegatesOf is true, the DelegatesOf list,
        /// returning the four ID lists through the out parameters. MyDelegates changes are logged
        /// as one feature entry per direction with the IDs joined (added 5 and 7 give "5, 7"),
        /// while each DelegatesOf change gets its own entry. When saveDelegatesOf is false, both
        /// DelegatesOf lists come back empty and nothing is sent for them.
        /// </summary>
        public void SendEmailOnAddOrRemoveDelegate(FullPrincipal fullPrincipal, out List<long> myDelegatesAdded, out List<long> myDelegatesRemoved, out List<long> delegatesOfAdded, out List<long> delegatesOfRemoved, bool saveDelegatesOf = true)
        {
            PrincipalItem ablePrincipal = PrincipalInfo.GetPrincipal(false, false);
            DateTime logDate = DateTime.Now;
            List<DelegateItem> oldDelegates = ESRCurrent.Modal.GetDelegates(fullPrincipal.PrincipalID, true);
            myDelegatesAdded = GetDelegatesAdded(oldDelegates, fullPrincipal.MyDelegates, (int)DelegateUserType.Delegator);
            myDelegatesRemoved = GetDelegatesRemoved(oldDelegates, fullPrincipal.MyDelegates, (int)DelegateUserType.Delegator);
            myDelegatesAdded.ForEach(i => {
                SendDelegateNotification(fullPrincipal.PrincipalID, i, DelegateMessageType.add);
            });
            if (myDelegatesAdded.Count > 0)
            {
                FeatureLogic.Instance.LogFeatureUsage(FeatureCode.AddDelegate, logDate, fullPrincipal.PrincipalID.ToString(), string.Join(", ", myDelegatesAdded), ablePrincipal.PrincipalID);
            }
            myDelegatesRemoved.ForEach(i =>
            {
                SendDelegateNotification(fullPrincipal.PrincipalID, i, DelegateMessageType.remove);
            });
            if (myDelegatesRemoved.Count > 0)
            {
                FeatureLogic.Instance.LogFeatureUsage(FeatureCode.RemoveDelegate, logDate, fullPrincipal.PrincipalID.ToString(), string.Join(", ", myDelegatesRemoved), ablePrincipal.PrincipalID);
            }
            if (saveDelegatesOf)
            {
                delegatesOfAdded = GetDelegatesAdded(oldDelegates, fullPrincipal.DelegatesOf, (int)DelegateUserType.User);
                delegatesOfRemoved = GetDelegatesRemoved(oldDelegates, fullPrincipal.DelegatesOf, (int)DelegateUserType.User);
                delegatesOfAdded.ForEach(i => {
                    // Here the other principal is the user and the edited principal is the
                    // delegate, so the roles are swapped compared with the MyDelegates calls.
                    SendDelegateNotification(i, fullPrincipal.PrincipalID, DelegateMessageType.add);
                    FeatureLogic.Instance.LogFeatureUsage(FeatureCode.AddDelegate, logDate, i.ToString(), fullPrincipal.PrincipalID.ToString(), ablePrincipal.PrincipalID);
                });
                delegatesOfRemoved.ForEach(i =>
                {
                    SendDelegateNotification(i, fullPrincipal.PrincipalID, DelegateMessageType.remove);
                    FeatureLogic.Instance.LogFeatureUsage(FeatureCode.RemoveDelegate, logDate, i.ToString(), fullPrincipal.PrincipalID.ToString(), ablePrincipal.PrincipalID);
                });
            }
            else
            {
                delegatesOfAdded = new List<long>();
                delegatesOfRemoved = new List<long>();
            }
        }

        /// <summary>
        /// Returns the IDs of direct entries in the new list that have no old entry with the same
        /// ID and the given UserType. For example, if the old list holds ID 5 as Delegator and the
        /// new list holds direct entries 5 and 9, type Delegator gives [9].
        /// </summary>
        public List<long> GetDelegatesAdded(List<DelegateItem> oldDelegates, List<DelegateItem> delegates, int type)
        {
            List<long> delegatesAdded = new List<long>();
            delegates.ForEach(i => {
                if (i.IsDirect && !oldDelegates.Exists(o => o.ID == i.ID && o.UserType == type))
                {
                    delegatesAdded.Add(i.ID);
                }
            });
            return delegatesAdded;
        }

        /// <summary>
        /// Returns the IDs of direct old entries of the given UserType whose ID does not appear in
        /// the new list; the new list is matched by ID alone. For example, old direct entries 5 and
        /// 9 with new entries [9] give [5].
        /// </summary>
        public List<long> GetDelegatesRemoved(List<DelegateItem> oldDelegates, List<DelegateItem> delegates, int type)
        {
            List<long> delegatesRemoved = new List<long>();
            oldDelegates.FindAll(i => i.UserType == type).ForEach(o => {
                if (o.IsDirect && !delegates.Exists(i => i.ID == o.ID))
                {
                    delegatesRemoved.Add(o.ID);
                }
            });
            return delegatesRemoved;
        }

        protected bool SendDelegateNotification(long userID, long delegateID, DelegateMessageType messageType)
        {
            // When the ObbedexIntegration server setting is on, nothing is queued and false is
            // returned; the callers above do not use the result.
            bool isObbedex = SettingsModal.Modal.GetServerSettings("ObbedexIntegration", false);
            if (isObbedex)
            {
                return false;
            }

            PrincipalItem user = ESRCurrent.Modal.GetPrincipal(userID, false, false);
            PrincipalItem deleate = ESRCurrent.Modal.GetPrincipal(delegateID, false, false);
            // The subject and body are localized using the delegate's Lang as a culture name, and
            // they name the user whose delegation changed.
            CultureInfo ci = new CultureInfo(deleate.Lang);
            string subject = MessageHelper.CreateDelegateMailSubject(user.PrincipalName, messageType, ci);
            string body = MessageHelper.CreateDelegateMailBody(user.PrincipalName, messageType, ci);

            // The call goes through the shared AdminModal instance, and the alert is addressed
            // from the user's email to the delegate's email.
            bool isSent = AdminModal.EmailLogic.SendSystemAlert(user.Email, deleate.Email, subject, body);

            return isSent;
        }
        #endregion

    }
}
