/*
 * Serves localized display texts for item statuses as static string properties. Each property
 * looks up its own name in a single ResourceManager, which is created on first use and kept in a
 * static field for every later lookup. The first read of any property goes through the
 * ResourceManager getter, which builds the manager, turns on case-insensitive key matching and
 * stores it. Every GetString call is passed the static Culture, so setting it changes the language
 * of all these properties for all callers at once. While Culture is null, each lookup follows the
 * calling thread's current UI culture, and no setup call is needed before reading a property.
 */
using System.Globalization;
using System.Resources;

namespace SelraNia.Shared.Resources.Enums
{
    /// <summary>
    /// Display names of the item statuses (SelraNia.Common.Types.StatusEnum names). The texts are in StatusEnum.resx beside this file (embedded resource SelraNia.Shared.Resources.Enums.StatusEnum.resources).
    /// </summary>
    public class StatusEnum
    {
        /// <summary>
        /// Null until the first read of ResourceManager, then the one manager used by every
        /// property below. Nothing in this class clears it, so the per-culture resource sets that
        /// the manager loads stay cached for the life of the process.
        /// </summary>
        private static ResourceManager resourceMan;

        /// <summary>
        /// Culture handed to every lookup. It is null by default, in which case GetString uses
        /// CultureInfo.CurrentUICulture of the calling thread. Because the field is static, a
        /// non-null value overrides that for every thread.
        /// </summary>
        private static CultureInfo resourceCulture;

        /// <summary>
        /// Every member is static, so an instance carries no state, and the internal access keeps
        /// code outside this assembly from creating one.
        /// </summary>
        internal StatusEnum()
        {
        }

        /// <summary>
        /// Builds the manager on first access and returns the same instance afterwards. The null
        /// check and the assignment are not locked, so two threads arriving together may each build
        /// a manager, and the later assignment is the one kept.
        /// </summary>
        public static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    // The base name must equal the embedded resource name without its ".resources"
                    // suffix. If no resources can be found for it, not even for the neutral
                    // culture, GetString throws MissingManifestResourceException instead of
                    // returning null.
                    ResourceManager manager = SelraNia.Shared.Resources.ResourceLocator.Create("SelraNia.Shared.Resources.Enums.StatusEnum", typeof(StatusEnum).Assembly);
                    // Set before the manager is stored in the field, so lookups that reach it
                    // through the field are already case-insensitive. With it, "rsSuccess" also
                    // matches an entry named "RsSuccess" or "RSSUCCESS". Only case is folded, so a
                    // different spelling still misses.
                    manager.IgnoreCase = true;
                    resourceMan = manager;
                }

                return resourceMan;
            }
        }

        /// <summary>
        /// Read and written without synchronization, and a change takes effect on the next property
        /// read on any thread. For example, with Culture set to "de-DE", Accepted is looked for in
        /// the de-DE resources, then de, then the neutral resources embedded in the assembly.
        /// </summary>
        public static CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        /// <summary>
        /// Each property below returns the entry whose key equals its own name. It returns null
        /// when neither the requested culture nor any fallback culture has that key. Nothing is
        /// cached here beyond what the manager keeps, so every read performs a fresh lookup.
        /// </summary>
        public static string Accepted
        {
            get { return ResourceManager.GetString("Accepted", resourceCulture); }
        }

        public static string Active
        {
            get { return ResourceManager.GetString("Active", resourceCulture); }
        }

        public static string Approved
        {
            get { return ResourceManager.GetString("Approved", resourceCulture); }
        }

        /// <summary>
        /// The key is the property name spelled exactly as shown. The resx entry must use the same
        /// letters to be found, because case-insensitive matching does not change spelling.
        /// </summary>
        public static string Archieved
        {
            get { return ResourceManager.GetString("Archieved", resourceCulture); }
        }

        public static string Awaiting
        {
            get { return ResourceManager.GetString("Awaiting", resourceCulture); }
        }

        public static string Cancel
        {
            get { return ResourceManager.GetString("Cancel", resourceCulture); }
        }

        /// <summary>
        /// Canceled, Cancelled and TaskCancelled are three distinct keys. Case-insensitive matching
        /// does not merge them, so each needs its own entry, and they can hold different texts.
        /// </summary>
        public static string Canceled
        {
            get { return ResourceManager.GetString("Canceled", resourceCulture); }
        }

        public static string Cancelled
        {
            get { return ResourceManager.GetString("Cancelled", resourceCulture); }
        }

        public static string Close
        {
            get { return ResourceManager.GetString("Close", resourceCulture); }
        }

        public static string CloseBeforeSign
        {
            get { return ResourceManager.GetString("CloseBeforeSign", resourceCulture); }
        }

        public static string Closed
        {
            get { return ResourceManager.GetString("Closed", resourceCulture); }
        }

        /// <summary>
        /// Complete and Completed are separate keys, as are Close/Closed, Open/Opened,
        /// Publish/Published, Reject/Rejected, Reopen/Reopened and Save/Saved. If the entry for one
        /// form is missing, that lookup returns null even when the other form exists.
        /// </summary>
        public static string Complete
        {
            get { return ResourceManager.GetString("Complete", resourceCulture); }
        }

        public static string Completed
        {
            get { return ResourceManager.GetString("Completed", resourceCulture); }
        }

        public static string CompletedAfterDueDate
        {
            get { return ResourceManager.GetString("CompletedAfterDueDate", resourceCulture); }
        }

        public static string Confirmed
        {
            get { return ResourceManager.GetString("Confirmed", resourceCulture); }
        }

        public static string Created
        {
            get { return ResourceManager.GetString("Created", resourceCulture); }
        }

        public static string DecisionDraft
        {
            get { return ResourceManager.GetString("DecisionDraft", resourceCulture); }
        }

        public static string Declined
        {
            get { return ResourceManager.GetString("Declined", resourceCulture); }
        }

        public static string Deleted
        {
            get { return ResourceManager.GetString("Deleted", resourceCulture); }
        }

        public static string Done
        {
            get { return ResourceManager.GetString("Done", resourceCulture); }
        }

        public static string Draft
        {
            get { return ResourceManager.GetString("Draft", resourceCulture); }
        }

        public static string EditDoc
        {
            get { return ResourceManager.GetString("EditDoc", resourceCulture); }
        }

        public static string Ended
        {
            get { return ResourceManager.GetString("Ended", resourceCulture); }
        }

        public static string EventDraft
        {
            get { return ResourceManager.GetString("EventDraft", resourceCulture); }
        }

        public static string ExportedToExternal
        {
            get { return ResourceManager.GetString("ExportedToExternal", resourceCulture); }
        }

        public static string ExternalDraft
        {
            get { return ResourceManager.GetString("ExternalDraft", resourceCulture); }
        }

        public static string Finished
        {
            get { return ResourceManager.GetString("Finished", resourceCulture); }
        }

        public static string Forwarded
        {
            get { return ResourceManager.GetString("Forwarded", resourceCulture); }
        }

        public static string Frozen
        {
            get { return ResourceManager.GetString("Frozen", resourceCulture); }
        }

        public static string Hold
        {
            get { return ResourceManager.GetString("Hold", resourceCulture); }
        }

        public static string InProcess
        {
            get { return ResourceManager.GetString("InProcess", resourceCulture); }
        }

        public static string InProgress
        {
            get { return ResourceManager.GetString("InProgress", resourceCulture); }
        }

        public static string Invalid
        {
            get { return ResourceManager.GetString("Invalid", resourceCulture); }
        }

        public static string MeetingClosed
        {
            get { return ResourceManager.GetString("MeetingClosed", resourceCulture); }
        }

        public static string New
        {
            get { return ResourceManager.GetString("New", resourceCulture); }
        }

        public static string NoReply
        {
            get { return ResourceManager.GetString("NoReply", resourceCulture); }
        }

        public static string NoSignature
        {
            get { return ResourceManager.GetString("NoSignature", resourceCulture); }
        }

        /// <summary>
        /// None and StatusNone are separate keys, so a lookup for one never falls back to the
        /// other.
        /// </summary>
        public static string None
        {
            get { return ResourceManager.GetString("None", resourceCulture); }
        }

        public static string NotDone
        {
            get { return ResourceManager.GetString("NotDone", resourceCulture); }
        }

        public static string Ongoing
        {
            get { return ResourceManager.GetString("Ongoing", resourceCulture); }
        }

        public static string Open
        {
            get { return ResourceManager.GetString("Open", resourceCulture); }
        }

        public static string OpenNotAnswered
        {
            get { return ResourceManager.GetString("OpenNotAnswered", resourceCulture); }
        }

        public static string Opened
        {
            get { return ResourceManager.GetString("Opened", resourceCulture); }
        }

        public static string Pending
        {
            get { return ResourceManager.GetString("Pending", resourceCulture); }
        }

        public static string PendingApproval
        {
            get { return ResourceManager.GetString("PendingApproval", resourceCulture); }
        }

        public static string PendingUserAction
        {
            get { return ResourceManager.GetString("PendingUserAction", resourceCulture); }
        }

        public static string Plan
        {
            get { return ResourceManager.GetString("Plan", resourceCulture); }
        }

        public static string Proposal
        {
            get { return ResourceManager.GetString("Proposal", resourceCulture); }
        }

        public static string Publish
        {
            get { return ResourceManager.GetString("Publish", resourceCulture); }
        }

        public static string Published
        {
            get { return ResourceManager.GetString("Published", resourceCulture); }
        }

        public static string Read
        {
            get { return ResourceManager.GetString("Read", resourceCulture); }
        }

        public static string Ready
        {
            get { return ResourceManager.GetString("Ready", resourceCulture); }
        }

        public static string Received
        {
            get { return ResourceManager.GetString("Received", resourceCulture); }
        }

        public static string Redirected
        {
            get { return ResourceManager.GetString("Redirected", resourceCulture); }
        }

        public static string Reject
        {
            get { return ResourceManager.GetString("Reject", resourceCulture); }
        }

        public static string Rejected
        {
            get { return ResourceManager.GetString("Rejected", resourceCulture); }
        }

        public static string Removed
        {
            get { return ResourceManager.GetString("Removed", resourceCulture); }
        }

        public static string Reopen
        {
            get { return ResourceManager.GetString("Reopen", resourceCulture); }
        }

        public static string Reopened
        {
            get { return ResourceManager.GetString("Reopened", resourceCulture); }
        }

        public static string Replied
        {
            get { return ResourceManager.GetString("Replied", resourceCulture); }
        }

        public static string Returned
        {
            get { return ResourceManager.GetString("Returned", resourceCulture); }
        }

        public static string Revoked
        {
            get { return ResourceManager.GetString("Revoked", resourceCulture); }
        }

        public static string Route
        {
            get { return ResourceManager.GetString("Route", resourceCulture); }
        }

        public static string Save
        {
            get { return ResourceManager.GetString("Save", resourceCulture); }
        }

        public static string Saved
        {
            get { return ResourceManager.GetString("Saved", resourceCulture); }
        }

        public static string SavedForChange
        {
            get { return ResourceManager.GetString("SavedForChange", resourceCulture); }
        }

        public static string SendForReview
        {
            get { return ResourceManager.GetString("SendForReview", resourceCulture); }
        }

        public static string Sent
        {
            get { return ResourceManager.GetString("Sent", resourceCulture); }
        }

        public static string StatusNone
        {
            get { return ResourceManager.GetString("StatusNone", resourceCulture); }
        }

        public static string Stopped
        {
            get { return ResourceManager.GetString("Stopped", resourceCulture); }
        }

        public static string Summarized
        {
            get { return ResourceManager.GetString("Summarized", resourceCulture); }
        }

        public static string TaskCancelled
        {
            get { return ResourceManager.GetString("TaskCancelled", resourceCulture); }
        }

        public static string TaskDraft
        {
            get { return ResourceManager.GetString("TaskDraft", resourceCulture); }
        }

        public static string Terminated
        {
            get { return ResourceManager.GetString("Terminated", resourceCulture); }
        }

        public static string TextDraft
        {
            get { return ResourceManager.GetString("TextDraft", resourceCulture); }
        }

        public static string TextPublished
        {
            get { return ResourceManager.GetString("TextPublished", resourceCulture); }
        }

        /// <summary>
        /// With IgnoreCase on, an entry named "Unperformed" or "UNPERFORMED" is matched here as
        /// well.
        /// </summary>
        public static string UnPerformed
        {
            get { return ResourceManager.GetString("UnPerformed", resourceCulture); }
        }

        public static string WaitForSubmission
        {
            get { return ResourceManager.GetString("WaitForSubmission", resourceCulture); }
        }

        public static string WaitingForMyApproval
        {
            get { return ResourceManager.GetString("WaitingForMyApproval", resourceCulture); }
        }

        public static string WaitingForOthersApproval
        {
            get { return ResourceManager.GetString("WaitingForOthersApproval", resourceCulture); }
        }

        /// <summary>
        /// The one key in this class that starts in lower case; because IgnoreCase is on, an entry
        /// with any capitalization of the same letters is returned. If the object stored under this
        /// key is not a string, GetString throws InvalidOperationException instead of converting
        /// it.
        /// </summary>
        public static string rsSuccess
        {
            get { return ResourceManager.GetString("rsSuccess", resourceCulture); }
        }
    }
}
